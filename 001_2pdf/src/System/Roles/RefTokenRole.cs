using pdf.Resolver;
using Utils;
namespace System.Roles {
	public class RefTokenRole: Filter.FactoryMapFilter {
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
		public RefTokenRole(PolicyWriterResolver setup)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int rowi, IniFile vis)
		{
			return ((RC)(object)null);
		}
		static RefTokenRole()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
