using System;

namespace Utils
{
	public static partial class Gen
	{
		public static void Swap<T>(ref T a, ref T b)
		{
			T t = a;
			a = b;
			b = t;
		}

		/// true if the value does not fit in 32 bits
		public static bool Is64Bit(ulong v) => (v >> 32) != 0;

		public static bool IsLittleEndian() => BitConverter.IsLittleEndian;
	}
}
