/*
 * Builds a fuller message for a disk-full I/O failure. When the exception is exactly IOException
 * and its HResult matches the platform's disk-full codes, it returns the exception text followed
 * by the total and free size of the drive holding filepath, or of the temp folder when filepath is
 * null. Any other exception, or any error while gathering the details, gives null.
 */
using System;
using System.IO;

namespace Utils
{
	public static class ExceptionExtensions
	{
		public static string GetSpecialExceptionDetails(this Exception e, string filepath)
		{
			bool IsDiskFull()
			{
				if( e is System.IO.IOException )
				{
					if( Os.IsWindows() )
					{
						// Windows: The disk is full || There is not enough space on the disk.
						return e.HResult == -2147024857 || e.HResult == -2147024784;
					}
					else
					{
						// Unix: No space left on device
						if( e.HResult == -2147024868 )
							return true;
					}
				}
				return false;
			}

			string ret = null;
			try{
				if( e is System.IO.IOException iOException )
				{
					// The exact type test leaves out subclasses such as FileNotFoundException.
					if( e.GetType() == typeof(System.IO.IOException) && IsDiskFull() )
					{
						ret = iOException.Message;
						if( filepath == null )
							filepath = Path.GetTempPath();
						if( filepath.TryGetDriveCapacity(out ulong total, out ulong free) )
						{
							// cut filename
							string shortpath = Path.GetPathRoot(filepath).TrimEnd('\\');
							ret +=
								"Disk \"" + shortpath + "\" "
								+ "Total size: " + total.ByteSize2ShortString()
								+ ", Free: " + free.ByteSize2ShortString()
								;
						}
						else
						{
							// cut filename
							string shortpath = Path.GetPathRoot(filepath).TrimEnd('\\');
							ret += "Get disk \"" + shortpath + "\" capacity failed";
						}
					}
				}
			}catch{}
			return ret;
		}
	}
}
