using Utils;
namespace System.Filter {
	public abstract class FactoryMapFilter: Scriptable {
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected uint ListSerializer(string ident)
		{
			return 0u;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		protected ulong CheckSerializer(string asset)
		{
			return 0uL;
		}
		/// <summary>
		/// Getter always returns null, so callers must handle a missing range.
		/// </summary>
		public string PageRange {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get {
				return null;
			}
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public FactoryMapFilter()
		{
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static ushort TestSerializer(ushort positionvalue)
		{
			return 0;
		}
		/// <summary>
		/// Single member Reponse = 0, so a newly created filter's Action is Reponse.
		/// </summary>
		public enum Type {
			Reponse
		}
		public Type Action;
		/// <summary>
		/// Every concrete filter must implement this; the base gives no default.
		/// </summary>
		public abstract RC AddOperSettings(int operId, IniFile ini);
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool Accepted()
		{
			return true;
		}
		static FactoryMapFilter()
		{
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
