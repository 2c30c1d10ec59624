using pdf.Resolver;
using Utils;
namespace System.Dictionaries {
	public class ParserObserverDic: Filter.FactoryMapFilter {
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
		public ParserObserverDic(PolicyWriterResolver param)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int row_config, IniFile attr)
		{
			return ((RC)(object)null);
		}
		static ParserObserverDic()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
