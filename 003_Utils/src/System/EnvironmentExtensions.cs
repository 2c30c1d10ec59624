/*
 * Reads the running process's executable path, or null when it has no main module.
 */
using System.Diagnostics;

namespace System
{
	public static class EnvironmentExtensions
	{
		public static string? ProcessPath
		{
			get
			{
				using var process = Process.GetCurrentProcess();
				return process.MainModule?.FileName;
			}
		}
	}
}
