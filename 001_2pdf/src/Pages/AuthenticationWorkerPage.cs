using pdf.Resolver;
using Utils;
namespace pdf.Pages {
	public class AuthenticationWorkerPage: System.Filter.FactoryMapFilter {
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
		public AuthenticationWorkerPage(PolicyWriterResolver config)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int row, IniFile col)
		{
			return ((RC)(object)null);
		}
		static AuthenticationWorkerPage()
		{
			ConfigWorkerPage.CalcAttr();
		}
	}
}
