using System;
using System.Runtime.InteropServices;

namespace Utils
{
	public static class Os
	{
		/// <summary>
		/// Win32Windows is tested as well, so older Windows platforms also count.
		/// </summary>
		public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.OSVersion.Platform == PlatformID.Win32Windows;
		public static bool IsOSX() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
		public static bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
	}

	public static class Gen
	{
		public static bool IsLittleEndian() => BitConverter.IsLittleEndian;

		/// <summary>True when the value does not fit into 32 bits</summary>
		public static bool Is64Bit(UInt64 value) => (value >> 32) != 0;

		public static void Swap<T>(ref T a, ref T b)
		{
			T t = a;
			a = b;
			b = t;
		}
	}

	/// <summary>
	/// A mutable reference type. Unlike a value tuple, copies share and see the same items.
	/// </summary>
	public class Pair<T1, T2>
	{
		public T1 Item1 { get; set; }
		public T2 Item2 { get; set; }

		public Pair(T1 item1, T2 item2)
		{
			Item1 = item1;
			Item2 = item2;
		}
	}

	/// <summary>
	/// A mutable reference type with three items, with the same sharing as Pair.
	/// </summary>
	public class Triplet<T1, T2, T3>
	{
		public T1 Item1 { get; set; }
		public T2 Item2 { get; set; }
		public T3 Item3 { get; set; }

		public Triplet(T1 item1, T2 item2, T3 item3)
		{
			Item1 = item1;
			Item2 = item2;
			Item3 = item3;
		}
	}
}
