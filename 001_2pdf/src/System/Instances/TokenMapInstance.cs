/*
 * Holds one Module reference that the static constructor fills once, after running three setup
 * calls in a fixed order. The instance constructor and SortManager do nothing.
 */
using pdf.Pages;
using pdf.Resolver;
using pdf.Tasks;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Instances {
	internal class TokenMapInstance {
		internal static Module serviceToken;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SortManager(int typemdt) {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public TokenMapInstance() {
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static TokenMapInstance() {
			ConfigWorkerPage.CalcAttr();
			ConfigWorkerPage.DisableAttr();
			SpecificationToken.VerifyManager();
			// Turns the handle from StrategyToken.CloneManager into a Type and keeps the manifest
			// module of that type's assembly.
			serviceToken = Type.GetTypeFromHandle(StrategyToken.CloneManager(33554538)).Assembly.ManifestModule;
		}
	}
}
