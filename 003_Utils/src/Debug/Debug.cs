using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Utils.Debug
{
	public static class BlittableHelper
	{
		//
		// Summary:
		//     Determines whether the given type T is blittable. Returns true if the type is
		//     blittable, false otherwise.
		//     https://en.wikipedia.org/wiki/Blittable_types
		//
		// Remarks:
		//     A type is blittable if it does not require conversion when marshaling between
		//     managed and native code. For example, the types sbyte, short, int, long and their
		//     unsigned counterparts are blittable. Other types, like bool, are not blittable
		//     because they can be represented in different ways, meaning conversion is required
		//     when marshaling them.
		public static bool IsBlittable<T>()
		{
			return IsBlittableCache<T>.Value;
		}

		//
		// Summary:
		//     Determines whether the given type is blittable. Returns true if the type is blittable,
		//     false otherwise.
		//     https://en.wikipedia.org/wiki/Blittable_types
		//
		// Remarks:
		//     A type is blittable if it does not require conversion when marshaling between
		//     managed and native code. For example, the types sbyte, short, int, long and their
		//     unsigned counterparts are blittable. Other types, like bool, are not blittable
		//     because they can be represented in different ways, meaning conversion is required
		//     when marshaling them.
		public static bool IsBlittable(this Type type)
		{
			if(type == typeof(decimal)) {
				return false;
			}
			if(type.IsArray) {
				Type elementType = type.GetElementType();
				return elementType.IsValueType && elementType.IsBlittable();
			}
			try {
				System.Runtime.InteropServices.GCHandle.Alloc(FormatterServices.GetUninitializedObject(type), System.Runtime.InteropServices.GCHandleType.Pinned).Free();
				return true;
			}
			catch {
				return false;
			}
		}

		//
		// Summary:
		//     Determines whether the given type T is blittable. Returns true if the type is
		//     blittable, false otherwise.
		//     https://en.wikipedia.org/wiki/Blittable_types
		//
		// Remarks:
		//     A type is blittable if it does not require conversion when marshaling between
		//     managed and native code. For example, the types sbyte, short, int, long and their
		//     unsigned counterparts are blittable. Other types, like bool, are not blittable
		//     because they can be represented in different ways, meaning conversion is required
		//     when marshaling them.
		private static class IsBlittableCache<T>
		{
			public static readonly bool Value = IsBlittable(typeof(T));
		}
	}

	//----

	public static class DebugLockFile
	{
		private static List<FileStream> hideFromGC;

		public static bool Add(string filepath)
		{
			FileStream st = null;
			try {
				st = new FileStream(filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch {
				return false;
			}
			if(hideFromGC == null) {
				hideFromGC = new List<FileStream>();
			}
			hideFromGC.Add(st);
			return true;
		}

		public static bool Delete(string filepath)
		{
			if(hideFromGC == null) {
				return false;
			}
			for(int i = 0; i < hideFromGC.Count; i++) {
				if(filepath.IsPathEquals(hideFromGC[i].Name)) {
					hideFromGC[i].Dispose();
					hideFromGC.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		public static void Clear()
		{
			hideFromGC?.ForEach(st => st.Dispose());
			hideFromGC?.Clear();
		}

		//----

		private static List<System.Diagnostics.Process> hideProcessFromGC;

		public static void StartProcess(string filepath)
		{
			var exepath = "c:\\devuser\\GP\\v82\\utils\\PowerShell\\FileLocker.ps1";
			var arg = (filepath ?? "").Replace("\"", "");
			arg += new string('\\', arg.Length - arg.TrimEnd('\\').Length);
			var proc = System.Diagnostics.Process.Start("Powershell", $"-File \"{exepath}\" \"{arg}\"");
			if(hideProcessFromGC == null) {
				hideProcessFromGC = new List<System.Diagnostics.Process>();
			}
			hideProcessFromGC.Add(proc);
		}
	}

	//----

	public static class DebugExtensions
	{
		public static void fdbg(string filepath, string text)
		{
			if(!filepath.FileExists()) {
				using(File.CreateText(filepath)) { }
			}
			using(StreamWriter sw = File.AppendText(filepath)) {
				sw.WriteLine(text);
			}
		}
	}
}
