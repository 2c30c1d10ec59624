using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Utils
{
	// shell32/shlwapi/ole32 declarations and the COM file dialog interfaces (IFileDialog & Co)
	public static partial class NativeMethods
	{
		/// <summary>
		/// Only the sign bit marks failure, so S_FALSE (1) counts as success.
		/// </summary>
		public static bool SUCCEEDED(int hr) => hr >= 0;
		public static bool FAILED(int hr) => hr < 0;

		public enum OsType
		{
			OS_ANYSERVER = 29,
		}

		[Flags]
		public enum FOS : uint
		{
			FOS_OVERWRITEPROMPT = 0x00000002,
			FOS_PICKFOLDERS = 0x00000020,
			FOS_ALLOWMULTISELECT = 0x00000200,
			FOS_PATHMUSTEXIST = 0x00000800,
			FOS_FILEMUSTEXIST = 0x00001000,
		}

		public enum SIGDN : uint
		{
			/// <summary>
			/// GetDisplayName with this value fails for items that have no file system path, such
			/// as virtual folders. Because that method is not PreserveSig, the failure surfaces as
			/// a COMException.
			/// </summary>
			SIGDN_FILESYSPATH = 0x80058000,
		}

		public enum FDESVR
		{
			DEFAULT = 0,
			ACCEPT = 1,
			REFUSE = 2,
		}

		public enum FDEOR
		{
			DEFAULT = 0,
			ACCEPT = 1,
			REFUSE = 2,
		}

		[Flags]
		public enum CDCONTROLSTATE
		{
			CDCS_INACTIVE = 0x00000000,
			CDCS_ENABLED = 0x00000001,
			CDCS_VISIBLE = 0x00000002,
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct COMDLG_FILTERSPEC
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pszName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pszSpec;
		}

		/// <summary>
		/// new FileOpenDialog() creates the COM object. Cast it to IFileOpenDialog, or to
		/// IFileDialogCustomize for extra controls.
		/// </summary>
		[ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
		public class FileOpenDialog { }

		[ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
		public class FileSaveDialog { }

		[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellItem
		{
			void BindToHandler(IntPtr pbc, [In] ref Guid bhid, [In] ref Guid riid, out IntPtr ppv);
			void GetParent(out IShellItem ppsi);
			void GetDisplayName(SIGDN sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
			void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
			void Compare(IShellItem psi, uint hint, out int piOrder);
		}

		[ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellItemArray
		{
			void BindToHandler(IntPtr pbc, [In] ref Guid bhid, [In] ref Guid riid, out IntPtr ppvOut);
			void GetPropertyStore(int flags, [In] ref Guid riid, out IntPtr ppv);
			void GetPropertyDescriptionList(IntPtr keyType, [In] ref Guid riid, out IntPtr ppv);
			void GetAttributes(int attribFlags, uint sfgaoMask, out uint psfgaoAttribs);
			/// <summary>
			/// These two return the HRESULT directly, so failures have to be checked by the caller.
			/// </summary>
			[PreserveSig] int GetCount(out uint pdwNumItems);
			[PreserveSig] int GetItemAt(uint dwIndex, out IShellItem ppsi);
			void EnumItems(out IntPtr ppenumShellItems);
		}

		/// <summary>
		/// Interfaces declared as InterfaceIsIUnknown do not inherit vtable slots. That is why Show
		/// from IModalWindow comes first here and all base methods are repeated in IFileOpenDialog
		/// and IFileSaveDialog. Adding, removing or reordering a member shifts every later slot.
		/// </summary>
		[ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IFileDialog
		{
			/// <summary>
			/// Show is PreserveSig, so a user cancel comes back as the HRESULT 0x800704C7 instead
			/// of an exception. Check it with SUCCEEDED.
			/// </summary>
			[PreserveSig] int Show(IntPtr parent);
			void SetFileTypes(uint cFileTypes, [In, MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
			void SetFileTypeIndex(uint iFileType);
			uint GetFileTypeIndex();
			/// <summary>
			/// Pass the returned cookie to Unadvise. The events object must stay referenced until
			/// then.
			/// </summary>
			uint Advise(IFileDialogEvents pfde);
			void Unadvise(uint dwCookie);
			void SetOptions(FOS fos);
			FOS GetOptions();
			void SetDefaultFolder(IShellItem psi);
			void SetFolder(IShellItem psi);
			IShellItem GetFolder();
			IShellItem GetCurrentSelection();
			void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
			[return: MarshalAs(UnmanagedType.LPWStr)] string GetFileName();
			void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
			void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			/// <summary>
			/// GetResult throws when the dialog has no result, for example after a cancel.
			/// </summary>
			IShellItem GetResult();
			void AddPlace(IShellItem psi, int fdap);
			void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
			void Close(int hr);
			void SetClientGuid([In] ref Guid guid);
			void ClearClientData();
			void SetFilter(IntPtr pFilter);
		}

		[ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IFileOpenDialog
		{
			[PreserveSig] int Show(IntPtr parent);
			void SetFileTypes(uint cFileTypes, [In, MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
			void SetFileTypeIndex(uint iFileType);
			uint GetFileTypeIndex();
			uint Advise(IFileDialogEvents pfde);
			void Unadvise(uint dwCookie);
			void SetOptions(FOS fos);
			FOS GetOptions();
			void SetDefaultFolder(IShellItem psi);
			void SetFolder(IShellItem psi);
			IShellItem GetFolder();
			IShellItem GetCurrentSelection();
			void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
			[return: MarshalAs(UnmanagedType.LPWStr)] string GetFileName();
			void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
			void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			IShellItem GetResult();
			void AddPlace(IShellItem psi, int fdap);
			void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
			void Close(int hr);
			void SetClientGuid([In] ref Guid guid);
			void ClearClientData();
			void SetFilter(IntPtr pFilter);
			// IFileOpenDialog
			IShellItemArray GetResults();
			IShellItemArray GetSelectedItems();
		}

		[ComImport, Guid("84BCCD23-5FDE-4CDB-AEA4-AF64B83D78AB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IFileSaveDialog
		{
			[PreserveSig] int Show(IntPtr parent);
			void SetFileTypes(uint cFileTypes, [In, MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
			void SetFileTypeIndex(uint iFileType);
			uint GetFileTypeIndex();
			uint Advise(IFileDialogEvents pfde);
			void Unadvise(uint dwCookie);
			void SetOptions(FOS fos);
			FOS GetOptions();
			void SetDefaultFolder(IShellItem psi);
			void SetFolder(IShellItem psi);
			IShellItem GetFolder();
			IShellItem GetCurrentSelection();
			void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
			[return: MarshalAs(UnmanagedType.LPWStr)] string GetFileName();
			void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
			void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			IShellItem GetResult();
			void AddPlace(IShellItem psi, int fdap);
			void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
			void Close(int hr);
			void SetClientGuid([In] ref Guid guid);
			void ClearClientData();
			void SetFilter(IntPtr pFilter);
			// IFileSaveDialog
			void SetSaveAsItem(IShellItem psi);
			void SetProperties(IntPtr pStore);
			void SetCollectedProperties(IntPtr pList, [MarshalAs(UnmanagedType.Bool)] bool fAppendDefault);
			IntPtr GetProperties();
			void ApplyProperties(IShellItem psi, IntPtr pStore, IntPtr hwnd, IntPtr pSink);
		}

		[ComImport, Guid("E6FDD21A-163F-4975-9C8C-A69F1BA37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IFileDialogCustomize
		{
			void EnableOpenDropDown(int dwIDCtl);
			void AddMenu(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			void AddPushButton(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			void AddComboBox(int dwIDCtl);
			void AddRadioButtonList(int dwIDCtl);
			void AddCheckButton(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel, [MarshalAs(UnmanagedType.Bool)] bool bChecked);
			void AddEditBox(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void AddSeparator(int dwIDCtl);
			void AddText(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void SetControlLabel(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			void GetControlState(int dwIDCtl, out CDCONTROLSTATE pdwState);
			void SetControlState(int dwIDCtl, CDCONTROLSTATE dwState);
			void GetEditBoxText(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] out string ppszText);
			void SetEditBoxText(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void GetCheckButtonState(int dwIDCtl, [MarshalAs(UnmanagedType.Bool)] out bool pbChecked);
			void SetCheckButtonState(int dwIDCtl, [MarshalAs(UnmanagedType.Bool)] bool bChecked);
			void AddControlItem(int dwIDCtl, int dwIDItem, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			void RemoveControlItem(int dwIDCtl, int dwIDItem);
			void RemoveAllControlItems(int dwIDCtl);
			void GetControlItemState(int dwIDCtl, int dwIDItem, out CDCONTROLSTATE pdwState);
			void SetControlItemState(int dwIDCtl, int dwIDItem, CDCONTROLSTATE dwState);
			void GetSelectedControlItem(int dwIDCtl, out int pdwIDItem);
			void SetSelectedControlItem(int dwIDCtl, int dwIDItem);
			void StartVisualGroup(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			void EndVisualGroup();
			void MakeProminent(int dwIDCtl);
			void SetControlItemText(int dwIDCtl, int dwIDItem, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
		}

		[ComImport, Guid("973510DB-7D7F-452B-8975-74A85828D354"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IFileDialogEvents
		{
			/// <summary>
			/// These return HRESULTs. S_OK from OnFileOk lets the dialog close, while a failure
			/// code keeps it open. Unhandled events usually return E_NOTIMPL.
			/// </summary>
			[PreserveSig] int OnFileOk(IFileDialog pfd);
			[PreserveSig] int OnFolderChanging(IFileDialog pfd, IShellItem psiFolder);
			[PreserveSig] int OnFolderChange(IFileDialog pfd);
			[PreserveSig] int OnSelectionChange(IFileDialog pfd);
			[PreserveSig] int OnShareViolation(IFileDialog pfd, IShellItem psi, out FDESVR pResponse);
			[PreserveSig] int OnTypeChange(IFileDialog pfd);
			[PreserveSig] int OnOverwrite(IFileDialog pfd, IShellItem psi, out FDEOR pResponse);
		}

		[ComImport, Guid("36116642-D713-4B97-9B83-7484A9D00433"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IFileDialogControlEvents
		{
			void OnItemSelected(IFileDialogCustomize pfdc, int dwIDCtl, int dwIDItem);
			void OnButtonClicked(IFileDialogCustomize pfdc, int dwIDCtl);
			void OnCheckButtonToggled(IFileDialogCustomize pfdc, int dwIDCtl, [MarshalAs(UnmanagedType.Bool)] bool bChecked);
			void OnControlActivating(IFileDialogCustomize pfdc, int dwIDCtl);
		}

		/// <summary>
		/// The result is not a real handle. Values above 32 mean success, and smaller values are
		/// error codes.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ShellExecuteW", SetLastError = true)]
		public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetFolderPathW")]
		public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr ILCreateFromPathW(string pszPath);

		/// <summary>
		/// This frees PIDLs returned by ILCreateFromPathW and SHILCreateFromPath. Each PIDL must be
		/// freed exactly once.
		/// </summary>
		[DllImport("shell32.dll")]
		public static extern void ILFree(IntPtr pidl);

		/// <summary>
		/// With cidl = 0 and apidl zero, a PIDL for a file opens its parent folder with that file
		/// selected.
		/// </summary>
		[DllImport("shell32.dll")]
		public static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr apidl, uint dwFlags);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		public static extern int SHILCreateFromPath(string pszPath, out IntPtr ppIdl, ref uint rgflnOut);

		[DllImport("shell32.dll")]
		public static extern int SHCreateShellItem(IntPtr pidlParent, IntPtr psfParent, IntPtr pidl, out IShellItem ppsi);

		/// <summary>
		/// LPStruct marshals the Guid by pointer. Pass the IShellItem IID so the returned object
		/// matches ppv.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		public static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem ppv);

		/// <summary>
		/// This compares digit runs as numbers, so "file2" sorts before "file10". The result is
		/// negative, zero or positive.
		/// </summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		public static extern int StrCmpLogicalW(string psz1, string psz2);

		/// <summary>
		/// The import binds by ordinal 437, so the managed name has no effect on which export is
		/// found.
		/// </summary>
		[DllImport("shlwapi.dll", EntryPoint = "#437")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool IsOS(int os);

		/// <summary>
		/// ole32 allocates the string with CoTaskMemAlloc. The marshaler copies it into a managed
		/// string and frees the native copy.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int StringFromCLSID([In] ref Guid rclsid, [MarshalAs(UnmanagedType.LPWStr)] ref string lplpsz);

		[DllImport("ole32.dll", CharSet = CharSet.Unicode)]
		public static extern int CLSIDFromProgID(string lpszProgID, out Guid lpclsid);

		[DllImport("ole32.dll", CharSet = CharSet.Unicode)]
		public static extern int CLSIDFromString(string lpsz, out Guid pclsid);
	}
}
