using pdf.Resolver;
using Utils;
namespace pdf.Strategies {
	public class Descriptor: System.Filter.FactoryMapFilter {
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
		private int RemoveSerializer()
		{
			return 0;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private int InvokeSerializer()
		{
			return 0;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private bool ForgotSerializer()
		{
			return true;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public Descriptor(PolicyWriterResolver ident)
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override RC AddOperSettings(int mean_task, IniFile cfg)
		{
			return ((RC)(object)null);
		}
		static Descriptor()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
