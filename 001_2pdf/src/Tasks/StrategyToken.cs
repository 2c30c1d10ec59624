using System;

namespace pdf.Tasks {
	internal static class StrategyToken {
		// The token is the original build's; its only caller takes the module from the handle: this module.
		internal static RuntimeTypeHandle CloneManager(int token) {
			// Every token gives this class's own handle.
			return typeof(StrategyToken).TypeHandle;
		}
	}
}
