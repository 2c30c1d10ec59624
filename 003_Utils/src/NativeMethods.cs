/*
 * Reads printer DEVMODE structures from INI-file blobs, byte arrays or native pointers, turns a
 * few of their fields into text, and extracts regex capture groups from a string. The byte-array
 * and INI paths pin the managed buffer only while Marshal.PtrToStructure copies it into a DEVMODE
 * value, then free the pin. The string helpers work on any DEVMODE obtained this way.
 * RegexpWrapper keeps its own sample patterns beside the extraction method.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Text;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;

using static Utils.NativeMethods;


namespace Utils {
  public static class DevmodeHelper {

    /// <summary>
    /// Returns null when the INI file cannot be loaded or the section has no blob under that name.
    /// Exceptions from loading or marshaling are not caught here; only the pin is released by the
    /// finally block.
    /// </summary>
    public static DEVMODE? ReadDevmodeFromIniFile(string file, string section, string name) {
      DEVMODE? dm = null;
      GCHandle handle = new GCHandle();
      try {
        IniFile ini = IniFile.FromFile(file);
        if (ini == null)
          return null;
        byte[] devmode = ini.GetBlobVal(section, name);
        if (devmode != null) {
          // The array is pinned so the garbage collector cannot move it while its raw address is
          // handed to PtrToStructure.
          handle = GCHandle.Alloc(devmode, GCHandleType.Pinned);
          dm = (DEVMODE?)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(DEVMODE));
        }
      } finally {
        if (handle.IsAllocated)
          handle.Free();
      }
      return dm;
    }

    /// <summary>
    /// Same marshaling as ReadDevmodeFromIniFile, but every exception is swallowed and reported as
    /// a null result.
    /// </summary>
    public static DEVMODE? DevmodeFromByteArray(byte[] devmode) {
      DEVMODE? dm = null;
      GCHandle handle = new GCHandle();
      try {
        handle = GCHandle.Alloc(devmode, GCHandleType.Pinned);
        dm = (DEVMODE?)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(DEVMODE));
      } catch {
      } finally {
        if (handle.IsAllocated)
          handle.Free();
      }
      return dm;
    }

    /// <summary>
    /// The caller keeps ownership of the native memory; the structure is copied out and the pointer
    /// is neither freed nor kept.
    /// </summary>
    public static DEVMODE? DevmodeFromPtr(IntPtr devmode) {
      DEVMODE? dm = null;
      try {
        dm = (DEVMODE?)Marshal.PtrToStructure(devmode, typeof(DEVMODE));
      } catch {
      }
      return dm;
    }

    /// <summary>
    /// Only the two orientation constants are named; any other stored value, including zero, is
    /// reported as "Invalid value".
    /// </summary>
    public static string OrientationToString(DEVMODE dm) {
      switch (dm.dmOrientation) {
        case DMORIENT_PORTRAIT:  return "Portrait";
        case DMORIENT_LANDSCAPE: return "Landscape";
        default:                 return "Invalid value";
      }
    }

    public static string DuplexToString(DEVMODE dm) {
      switch (dm.dmDuplex) {
        case DMDUP_SIMPLEX:    return "Simplex";
        case DMDUP_VERTICAL:   return "Vertical";
        case DMDUP_HORIZONTAL: return "Horizontal";
        default:               return "Invalid value";
      }
    }

    /// <summary>
    /// Produces one "field: value" line per DEVMODE member, in struct order, with no trailing
    /// newline after the last line.
    /// </summary>
    public static unsafe string DevModeToString(DEVMODE dm) {
      StringBuilder sb = new StringBuilder();
      // Takes the fixed 32-character name field and keeps only the text before the first NUL, so
      // padding after the name is dropped.
      string deviceName = String.Copy(new string(dm.dmDeviceName, 0, 32)).Split(new char[] { '\0' })[0];
      string formName = String.Copy(new string(dm.dmFormName, 0, 32)).Split(new char[] { '\0' })[0];
      sb.Append("dmDeviceName: " + deviceName + "\n");
      sb.Append(String.Format("dmSpecVersion: {0}\n", dm.dmSpecVersion));
      sb.Append(String.Format("dmDriverVersion: {0}\n", dm.dmDriverVersion));
      sb.Append(String.Format("dmSize: {0}\n", dm.dmSize));
      sb.Append(String.Format("dmDriverExtra: {0}\n", dm.dmDriverExtra));
      // dmFields is a bit mask, so it is shown in hex rather than decimal.
      sb.Append(String.Format("dmFields: 0x{0:X}\n", dm.dmFields));
      sb.Append(String.Format("dmOrientation: {0}\n", dm.dmOrientation));
      sb.Append(String.Format("dmPaperSize: {0}\n", dm.dmPaperSize));
      sb.Append(String.Format("dmPaperLength: {0}\n", dm.dmPaperLength));
      sb.Append(String.Format("dmPaperWidth: {0}\n", dm.dmPaperWidth));
      sb.Append(String.Format("dmScale: {0}\n", dm.dmScale));
      sb.Append(String.Format("dmCopies: {0}\n", dm.dmCopies));
      sb.Append(String.Format("dmDefaultSource: {0}\n", dm.dmDefaultSource));
      sb.Append(String.Format("dmPrintQuality: {0}\n", dm.dmPrintQuality));
      sb.Append(String.Format("dmColor: {0}\n", dm.dmColor));
      sb.Append(String.Format("dmDuplex: {0}\n", dm.dmDuplex));
      sb.Append(String.Format("dmYResolution: {0}\n", dm.dmYResolution));
      sb.Append(String.Format("dmTTOption: {0}\n", dm.dmTTOption));
      sb.Append(String.Format("dmCollate: {0}\n", dm.dmCollate));
      sb.Append("dmFormName: " + formName + "\n");
      sb.Append(String.Format("dmLogPixels: {0}\n", dm.dmLogPixels));
      sb.Append(String.Format("dmBitsPerPel: {0}\n", dm.dmBitsPerPel));
      sb.Append(String.Format("dmPelsWidth: {0}\n", dm.dmPelsWidth));
      sb.Append(String.Format("dmPelsHeight: {0}\n", dm.dmPelsHeight));
      sb.Append(String.Format("dmNup: {0}\n", dm.dmNup));
      sb.Append(String.Format("dmDisplayFrequency: {0}\n", dm.dmDisplayFrequency));
      sb.Append(String.Format("dmICMMethod: {0}\n", dm.dmICMMethod));
      sb.Append(String.Format("dmICMIntent: {0}\n", dm.dmICMIntent));
      sb.Append(String.Format("dmMediaType: {0}\n", dm.dmMediaType));
      sb.Append(String.Format("dmDitherType: {0}\n", dm.dmDitherType));
      sb.Append(String.Format("dmReserved1: {0}\n", dm.dmReserved1));
      sb.Append(String.Format("dmReserved2: {0}\n", dm.dmReserved2));
      sb.Append(String.Format("dmPanningWidth: {0}\n", dm.dmPanningWidth));
      sb.Append(String.Format("dmPanningHeight: {0}", dm.dmPanningHeight));
      return sb.ToString();
    }
  }

  public static class RegexpWrapper {
    public const string digitsFromBeg = @"^(\d+)";
    public const string digitsFromEnd = @"(\d+)$";
    public const string anyFirst10Chars = @"^(.{1,10})";
    public const string anyCharsAfterDash = @"-(.*)";
    public const string cutBrownFox = @"(.*?)quick brown fox|(.*?)$";
    public const string cutOneChar = @"^.{1}(.*?)$";
    public const string cutAllApos = @"(.*?)\'|(.*?)$";

    // Combines all matched groups: ##_ is #  (TWO groups: ##, #)
    //                             #_##_ is ##
    public static bool TryApplyRegexp_FlagG(ref string input, string pattern, string delim) {
      try {
        if (input.IsNullOrEmpty() || pattern.IsNullOrEmpty())
          return false;
        MatchCollection matches = Regex.Matches(input, pattern, RegexOptions.IgnoreCase);
        string output = null;
        foreach (Match match in matches) {
          // group zero is any match
          for (int ig = 1;  ig < match.Groups.Count;  ++ig) {
            if (!match.Groups[ig].Value.IsNullOrEmpty()) {
              // The delimiter goes only between pieces, never before the first one.
              if (!output.IsNullOrEmpty() && !delim.IsNullOrEmpty())
                output += delim;
              output += match.Groups[ig].Value;
            }
          }
        }
        if (output.IsNullOrEmpty())
          return false;
        input = output;
        return true;
      } catch {
      }
      return false;
    }
  }
}
