/*
 * Derives from SchemaConnectionStrategy through a primary constructor that passes null, 0, 0,
 * false and false to the base. Its added methods return fixed results and read none of their
 * inputs.
 */
using System.Runtime.CompilerServices;
using pdf.Pages;
using pdf.Strategies;

namespace System.Shared {
	internal class ConsumerBroadcaster() : pdf.Strategies.SchemaConnectionStrategy(null, 0, 0, false, false) {
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool PopProxy(out Utils.UserResourceShareMode ident, out Utils.UserResourceShareMode secondary, out bool serv, Utils.UserResourceShareMode reg2, Utils.UserResourceShareMode selection3, out string visitor4) {
			ident = default(Utils.UserResourceShareMode);
			secondary = default(Utils.UserResourceShareMode);
			serv = false;
			visitor4 = null;
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal bool PrintProxy(string reference, string ord) {
			return true;
		}

		/// <summary>
		/// Takes a TableInterpolationValues and does nothing with it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void FindProxy(TableInterpolationValues value) {
		}

		/// <summary>
		/// Returns true for any value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ManageProxy(Utils.UserResourceShareMode value) {
			return true;
		}

		static ConsumerBroadcaster() {
			ConfigWorkerPage.CalcAttr();
		}
	}
}
