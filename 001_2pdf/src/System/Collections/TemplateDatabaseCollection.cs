using pdf.Resolver;
using Utils;
namespace System.Collections {
	public class TemplateDatabaseCollection: Filter.FactoryMapFilter {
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
		public decimal RestartSerializer()
		{
			return default(decimal);
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool DeleteSerializer()
		{
			return true;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ulong SetupSerializer()
		{
			return 0uL;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public TemplateDatabaseCollection(PolicyWriterResolver task)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int param_max, IniFile map)
		{
			return ((RC)(object)null);
		}
		static TemplateDatabaseCollection()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
