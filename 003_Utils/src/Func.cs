using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Utils
{
	public static partial class Func
	{
		/// <summary>Returned by number parsers for a text that is not a number</summary>
		public const long _INVALID_NUMBER = long.MinValue;

		/// <summary>Copies the bytes into a struct (the array must be at least of the struct size)</summary>
		public static T BytesToStruct<T>(byte[] bytes) where T : struct
		{
			// Pinning stops the GC from moving the array while its address is in use.
			var gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try
			{
				// Reads Marshal.SizeOf(T) bytes. A shorter array reads past its end, so callers
				// must check the length, as BytesToStructPtr does.
				return (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
			}
			finally { gch.Free(); }
		}

		/// <summary>As BytesToStruct, but null when the array is too short for the struct</summary>
		public static T? BytesToStructPtr<T>(byte[] bytes) where T : struct
		{
			if (bytes == null || bytes.Length < Marshal.SizeOf(typeof(T)))
				return null;
			return BytesToStruct<T>(bytes);
		}

		/// <summary>Build time (the time the assembly file was written) of the assembly, the entry one if null</summary>
		public static string GetBuildTimeAsString(Assembly? assembly)
		{
			// The executing assembly is the fallback when there is no entry assembly, for example
			// under a host that is not managed.
			assembly ??= Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			try
			{
				// An empty Location makes the call throw, and the catch then returns an empty
				// string. Invariant culture keeps the format the same on every machine.
				return File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			}
			catch
			{
				return "";
			}
		}
	}
}
