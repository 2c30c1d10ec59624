using pdf.Resolver;
using Utils;
namespace System.Objects {
	public class ConnectionValueObject: Filter.FactoryMapFilter {
		public override string Name {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get {
				return null;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			protected set {
				;
			}
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public decimal ResetSerializer()
		{
			return default(decimal);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public decimal SetSerializer()
		{
			return default(decimal);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ConnectionValueObject(PolicyWriterResolver config)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int reference_High, IniFile selection)
		{
			return ((RC)(object)null);
		}
		static ConnectionValueObject()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
