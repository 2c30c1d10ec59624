// Start-up hooks that the obfuscator put in every static constructor: they have nothing to do.
namespace pdf.Pages {
	internal static class ConfigWorkerPage {
		internal static void CalcAttr() {
		}

		internal static void DisableAttr() {
		}
	}

	internal static class SpecificationToken {
		internal static void VerifyManager() {
		}
	}

	public class StructWorkerPage {
	}
}
