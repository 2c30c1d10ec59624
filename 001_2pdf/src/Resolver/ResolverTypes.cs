using System.Runtime.CompilerServices;
using Utils;

namespace pdf.Authentication {
	public class IssuerUtilsAuth {
	}
}

namespace pdf.Structs {
	public class InstanceValueStructBuilder {
	}
}

namespace pdf.Resolver {
	public class UtilsValueObject {
		public bool RequiresResponse;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool RequiresResult() {
			return true;
		}
	}

	public class Wrapper {
		public FileType FileType;
	}

	public static class WrapperExtensions {
		/// <summary>
		/// Plain enum equality. A null file throws NullReferenceException.
		/// </summary>
		public static bool Is(this FileType fileType, Wrapper file) {
			return file.FileType == fileType;
		}
	}
}
