using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Utils
{
	#region RCDescriptionAttribute
	/// <summary>
	/// Defines a description for each RC value.
	/// </summary>
    public class RCDescriptionAttribute : DescriptionAttribute
    {
		#region Properties
		/// <summary>
		/// Returns enumerated flags for the RC enumeration.
		/// </summary>
		public RCFlags		Flags { get; private set; }
		#endregion /* Properties */

		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public RCDescriptionAttribute()
		{ }
		/// <summary>
		/// Parameterized constructor.
		/// </summary>
		/// <param name="description">The description.</param>
		/// <param name="flags">The flags.</param>
		public RCDescriptionAttribute(String description, RCFlags flags)
			: base(description)
		{
			// The parameterless constructor leaves Flags at its default value.
			this.Flags = flags;
		}
		#endregion /* Constructors */
	}

	/// <summary>
	/// Extensions to the RC enumeration.
	/// </summary>
	public static class RCExtensions
	{
		#region Public Methods
		/// <summary>
		/// Returns description of the current enumeration value.
		/// </summary>
		/// <param name="rc">The rc code.</param>
		/// <returns>
		/// Returns the description for the specified code, if found,
		/// or returns 'Unknown error code: 0x' with hexadecimal code.
		/// </returns>
		public static string GetDescription(this RC rc)
		{
			RCDescriptionAttribute description = rc.GetRCD();

			// Values with no named member, or with no attribute, fall back to hex text; code 16
			// gives "Unknown error code: 0x00000010".
			if (description == null)
				return String.Format("Unknown error code: 0x{0:X8}", (uint)rc);

			return description.Description;
		}
		/// <summary>
		/// Returns the RCFlags for the current enumeration value.
		/// </summary>
		/// <param name="rc">The current RC code.</param>
		/// <returns>
		/// Returns the flags that correspond to the selected code,
		/// if found, otherwise returns RCFlags.Unknown.
		/// </returns>
		public static RCFlags GetFlags(this RC rc)
		{
			RCDescriptionAttribute description = rc.GetRCD();

			if (description == null)
				return RCFlags.Unknown;

			return description.Flags;
        }
		/// <summary>
		/// Returns true if the code means success.
		/// </summary>
		public static bool IsOK(this RC rc) => rc == RC.Ok;
		/// <summary>
		/// Translates a failed code into the code of the failed step: result is Ok if rc is Ok, else rcIfFailed.
		/// </summary>
		/// <returns>Returns true if rc is Ok.</returns>
		public static bool TR(RC rc, RC rcIfFailed, out RC result)
		{
			// The original failure code is dropped; result holds rcIfFailed, which names the
			// failed step rather than the underlying cause.
			result = rc == RC.Ok ? RC.Ok : rcIfFailed;
			return rc == RC.Ok;
		}
		#endregion /* Public Methods */
		#region Private Methods
		/// <summary>
		/// Helper method for retrieving an RCDescriptionAttribute for the current enumeration value.
		/// </summary>
		/// <param name="rc">The current RC code.</param>
		/// <returns>Returns the attribute, if found, otherwise null.</returns>
		private static RCDescriptionAttribute GetRCD(this RC rc)
		{
			// Reflection errors are swallowed, so GetDescription and GetFlags never throw from
			// here; null covers every miss.
			try
			{
				Type type = rc.GetType();
				// Enum.GetName returns null for a value that has no named member, such as an
				// out-of-range code.
				string name = Enum.GetName(type, rc);

				if (name != null)
				{
					System.Reflection.FieldInfo field = type.GetField(name);
					
					if (field	!= null)
					{
						if (System.Attribute.GetCustomAttribute(field,
							typeof(RCDescriptionAttribute)) is RCDescriptionAttribute attr)
							return attr;
					}
				}
			}
			catch { }
			return null;
		}
		#endregion /* Private Methods */
	}
	#endregion /* RCDescriptionAttribute */

	/// <summary>
	/// Works with the OS Error.
	/// </summary>
	public static class OsError
	{
		/// <summary>
		/// Returns the message for the OS error with the specified error code.
		/// </summary>
		/// <param name="errorCode">The specific OS error code</param>
		/// <returns>
		/// Returns the message for the OS error with the specified error code.
		/// </returns>
		public static string GetErrorMessage(int errorCode)
		{
			// Win32Exception looks up the system message text for the given code.
			Win32Exception exc = new Win32Exception(errorCode);

			return exc.Message;
		}
		/// <summary>
		/// Returns the message for the last OS error.
		/// </summary>
		/// <returns>
		/// Returns the message for the last OS error.
		/// </returns>
		public static string GetErrorMessage()
		{
			// This must run before any other interop call on this thread, or the last-error value
			// may already be overwritten.
			return OsError.GetErrorMessage(GetLastError());
		}
		/// <summary>
		/// Invokes the GetLastError function.
		/// </summary>
		/// <remarks>
		/// Retrieves the calling thread's last-error code value. The last-error code is maintained on
		/// a per-thread basis.  Multiple threads do not overwrite each other's last-error code.
		/// </remarks>
		/// <returns>
		/// The return value is the calling thread's last-error code.
		/// </returns>
		public static int GetLastError()
		{
			// Marshal.GetLastWin32Error only reflects P/Invoke calls declared with SetLastError =
			// true.
			return Marshal.GetLastWin32Error();
		}
	}
}
