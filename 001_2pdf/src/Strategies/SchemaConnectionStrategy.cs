/*
 * Declares half of a partial class whose methods take strings, numbers, byte arrays and a ref
 * struct, yet as written each returns a fixed value. Booleans come back true, strings, arrays and
 * the registry key null, counts and tokens zero, and ReceiveErrorHandling results default. No
 * method calls another and no field is read or written, so calls may come in any order and none
 * changes state. The static constructor calls ConfigWorkerPage.CalcAttr once, before the type is
 * first used.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using pdf.Pages;

namespace pdf.Strategies {
	public partial class SchemaConnectionStrategy {
		protected Utils.XmlLogger writerBroadcaster;

		/// <summary>
		/// The shown constructor assigns none of the readonly fields, so each keeps its default of
		/// null, zero or false.
		/// </summary>
		protected readonly string mockBroadcaster;

		protected readonly int _WorkerBroadcaster;

		protected readonly int m_DicBroadcaster;

		protected readonly bool m_UtilsBroadcaster;

		protected bool m_ConnectionBroadcaster;

		/// <summary>
		/// Stays null, because no constructor assigns it.
		/// </summary>
		private readonly List<string> _InfoBroadcaster;

		/// <summary>
		/// Returns null every time, so callers never receive an open registry key.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		protected RegistryKey CustomizeProxy() {
			return null;
		}

		/// <summary>
		/// All five arguments are ignored; ConsumerBroadcaster calls this with null, 0, 0, false,
		/// false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SchemaConnectionStrategy(string res, int pol_size, int tag_Position, bool checkivk2, bool isselection3) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool PatchDatabase() {
			// Reports true for every call.
			return true;
		}

		/// <summary>
		/// The default of 6 for ident_Position is never read; the result is always
		/// default(ReceiveErrorHandling).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ReceiveErrorHandling LogoutDatabase(int ident_Position = 6) {
			return default(ReceiveErrorHandling);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ReceiveErrorHandling PushDatabase(string name) {
			return default(ReceiveErrorHandling);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ReceiveErrorHandling ExcludeDatabase(string last, int tokenY = 6) {
			return default(ReceiveErrorHandling);
		}

		/// <summary>
		/// Ignores all three strings and returns default(ReceiveErrorHandling), the same result as
		/// LogoutDatabase, PushDatabase and ExcludeDatabase.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ReceiveErrorHandling IncludeDatabase(string ident, string cont, string template) {
			return default(ReceiveErrorHandling);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string CalculateDatabase() {
			return null;
		}

		/// <summary>
		/// Virtual, so a derived class can replace it; this version returns true for any key.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual bool WriteWorker(string key) {
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ReadDatabase(string asset, string map, string res) {
			return true;
		}

		/// <summary>
		/// Sets token to 0 and returns true, so a caller that checks the result sees success with a
		/// zero token, e.g. VerifyDatabase("x", out t) gives true and t == 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool VerifyDatabase(string item, out uint token) {
			token = 0u;
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string ConnectDatabase() {
			return null;
		}

		/// <summary>
		/// Returns null for any asset, so passing its result to RegisterDatabase hands it a null
		/// array.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] InsertDatabase(string asset) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string RegisterDatabase(byte[] res) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string NewDatabase(string value, int no__selection) {
			return null;
		}

		/// <summary>
		/// Returns 0 for every character.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int SortDatabase(char value) {
			return 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte UpdateDatabase(string def) {
			return 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string CountDatabase(string def) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int InstantiateDatabase(uint setup_Position) {
			return 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool QueryDatabase(uint lengthparam) {
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string LoginDatabase() {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string OrderDatabase(int vID = 6) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string EnableDatabase(string key) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void DisableDatabase(string info) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool RateDatabase(string ident) {
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string ResolveDatabase() {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private string VisitDatabase() {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string ListDatabase() {
			return null;
		}

		/// <summary>
		/// All eight parameters are ignored, including the optional task6 that defaults to null;
		/// the result is always null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string CheckDatabase(string source, int endcust, int count, int indexOf_spec2, string key3, int setup4Position, string item5, string task6 = null) {
			return null;
		}

		/// <summary>
		/// Sets ivk to null and returns true, so a caller that trusts the true result still gets a
		/// null string.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TestDatabase(string spec, out string ivk) {
			ivk = null;
			return true;
		}

		/// <summary>
		/// Static twin of TestDatabase: selection2 is null and the result is true for any inputs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool CalcDatabase(string key, string cont, string consumer, out string selection2) {
			selection2 = null;
			return true;
		}

		/// <summary>
		/// Takes the struct by ref but leaves it unchanged and returns true.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool RevertDatabase(ref ContextValueStructBuilder config) {
			return true;
		}

		/// <summary>
		/// Returns 0 for any position_info, e.g. 5 gives 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint PublishProxy(uint position_info) {
			return 0u;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string CompareProxy() {
			return null;
		}

		static SchemaConnectionStrategy() {
			ConfigWorkerPage.CalcAttr();
		}
	}
}
