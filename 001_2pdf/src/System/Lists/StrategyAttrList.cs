/*
 * Static decimal and condition checks, with Utils.FuzzyComparison.Condition aliased as
 * ResurrectionState, that return true or null whatever arguments they receive.
 */
using System.Runtime.CompilerServices;
using ResurrectionState = Utils.FuzzyComparison.Condition;

namespace System.Lists {
	public partial class StrategyAttrList {
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool StopDatabase(decimal init, decimal map, decimal prec = 0.009m) {
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool CloneDatabase(ResurrectionState info, decimal col, decimal pool, decimal prec = 0.009m) {
			return true;
		}

		/// <summary>
		/// Returns true for any state and any pair of integers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool FlushDatabase(ResurrectionState item, int indexOf_visitor, int column_proc) {
			return true;
		}

		/// <summary>
		/// Returns null for every state, as do DefineDatabase and SearchDatabase.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string CallDatabase(ResurrectionState config) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string DefineDatabase(ResurrectionState state) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string SearchDatabase(ResurrectionState ident) {
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public StrategyAttrList() {
		}

		static StrategyAttrList() {
			pdf.Pages.ConfigWorkerPage.CalcAttr();
		}
	}
}
