using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Utils
{
	public static class ArrayExtensions
	{
		public static bool ByteArrayEquals(this byte[] a, byte[] b)
		{
			// Reference equality is checked first, so two nulls, or the same array, compare equal.
			if (a == b) return true;
			if (a == null || b == null || a.Length != b.Length) return false;
			return ByteArrayEquals(a, 0, b, 0, a.Length);
		}

		public static bool ByteArrayEquals(this byte[] a, int offsetA, byte[] b, int offsetB, int length)
		{
			// A range that runs past the end of either array yields false instead of throwing.
			if (a == null || b == null || offsetA + length > a.Length || offsetB + length > b.Length) return false;
			for (int i = 0; i < length; i++)
				if (a[offsetA + i] != b[offsetB + i]) return false;
			return true;
		}

		public static bool MemEquals(IntPtr a, IntPtr b, int length) => MemEquals(a, b, 0, length);

		public static bool MemEquals(IntPtr a, IntPtr b, int offset, int length)
		{
			// The same offset is applied to both pointers; a length of 0 returns true.
			for (int i = offset; i < offset + length; i++)
				if (Marshal.ReadByte(a, i) != Marshal.ReadByte(b, i)) return false;
			return true;
		}

		public static bool IsEquals<T>(this T[] a, T[] b) => a == b || (a != null && b != null && a.SequenceEqual(b));

		public static T[] Concat<T>(T[] a, T[] b)
		{
			var r = new T[a.Length + b.Length];
			a.CopyTo(r, 0);
			b.CopyTo(r, a.Length);
			return r;
		}

		public static void Swap<T>(this IList<T> list, int i, int j)
		{
			T t = list[i];
			list[i] = list[j];
			list[j] = t;
		}

		public static void MemSet(this byte[] array, int offset, int length, byte value)
		{
			for (int i = offset; i < offset + length; i++)
				array[i] = value;
		}
	}

	public static class MarshalExtensions
	{
		public static int SizeOf<T>() => Marshal.SizeOf(typeof(T));
		public static T PtrToStructure<T>(this IntPtr ptr) => (T)Marshal.PtrToStructure(ptr, typeof(T));
	}

	/// <summary>Base64 with '-' and '_' instead of '+' and '/', no padding</summary>
	public static class Base64
	{
		/// <summary>
		/// Padding is stripped, e.g. the 8 bytes of a long give 12 Base64 characters ending in one
		/// '=', so 11 characters remain.
		/// </summary>
		private static string ToBase64StringUrlSafe(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		/// <summary>
		/// BitConverter uses the machine byte order, so the string decodes back to the same value
		/// only on a machine with the same endianness.
		/// </summary>
		public static string ToBase64StringUrlSafe(long value) => ToBase64StringUrlSafe(BitConverter.GetBytes(value));

		private static byte[] FromBase64StringUrlSafe(string s)
		{
			s = s.Replace('-', '+').Replace('_', '/');
			// Padding is restored from the length, e.g. 11 characters get (4 - 3) % 4 = 1 '=', and
			// a multiple of 4 gets none.
			return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
		}

		/// <summary>
		/// ToInt64 needs at least 8 decoded bytes.
		/// </summary>
		public static long FromBase64StringUrlSafeToLong(string s) => BitConverter.ToInt64(FromBase64StringUrlSafe(s), 0);
	}
}
