using pdf.Resolver;
using Utils;
namespace System.Containers {
	public class ItemProxyContainer: Filter.FactoryMapFilter {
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
		public ItemProxyContainer(PolicyWriterResolver task)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int idxparam, IniFile ord)
		{
			return ((RC)(object)null);
		}
		static ItemProxyContainer()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
