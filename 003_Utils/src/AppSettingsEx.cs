using System;
using static System.String;
using System.Diagnostics.CodeAnalysis;

namespace Utils
{
    /// <summary>Basis class, manages config files (ini)
    /// Optionally create a ...Log class from XmlLogger</summary>
    public class AppSettingsEx : IniFileEx
    {
        #region Constructor - Destructor
        /// <summary>
        /// By default the ini file lives under CommonApplicationData.
        /// </summary>
        public AppSettingsEx() : base()
        {
            FileExt = "ini";
            Fid = Environment.SpecialFolder.CommonApplicationData;
        }
        #endregion

        #region Setup
        public string FolderPath { get; protected set; }
        public string FilePath { get; protected set; }

        public string? SubFolderName { get; set; }
        public string FileName { get; set; }
        public string FileExt { get; set; }
        public string FileNameWithExt {get => FileName + "." + FileExt;    }
        /// <summary>Where to create the settings file</summary>
        public Environment.SpecialFolder Fid { get; set; }

        /// <summary>Basic setup options for config file folder: Fid (Special Folder ID: "CommonApplicationData"), SubFolderName (subfolder name)
        /// and FileName and FileExt form the path of the ini file.</summary>
        public virtual void Setup()
        {
            // FileName, FileExt and SubFolderName must be set before this. OnInstall and
            // ClearFolder depend on FolderPath, which only Setup assigns.
            FolderPath      = CreateFolderPath();
            FilePath        = FolderPath + "\\" + FileNameWithExt;
            FSExtensions.CreateFolder(FolderPath);
        }


        /// <summary>Create config file named "customIniPath", requires propper path with filename</summary>
        public virtual void Setup(string customIniPath)
        {
            FolderPath          = LongPath.GetDirectoryName(customIniPath);
            FilePath            = customIniPath;            // Filename + extension
            SubFolderName       = "";                       // There is no subfolder
            FileName            = LongPath.GetFileNameWithoutExtension(customIniPath);
            FileExt             = LongPath.GetExtension(customIniPath);
            // -1 is no SpecialFolder member. It marks a custom path and keeps OnInstall out of the
            // access-grant branch, so only CreateFolder is tried.
            Fid                 = (Environment.SpecialFolder)(-1);

            FSExtensions.CreateFolder(FolderPath);
        }




        /// <summary>Create home folder and grants rights, settings file will be created later</summary>
        public RC OnInstall(out string? errorDetails)
        {
            errorDetails = "";

            // An empty FolderPath means Setup has not run.
            if (IsNullOrEmpty(FolderPath))
                return RC.InvalidParameter;
            // This branch grants access instead of calling CreateFolder, yet its message also
            // mentions creating.
            if (Fid == Environment.SpecialFolder.CommonApplicationData)     // required for Win10 and updated systems
            {                       // by default only some selected accounts have write rights
                if (!FSExtensions.Folder_GrantAccess(FolderPath))
                {
                    errorDetails = "Couldn't create folder \"" + FolderPath + "\"\nor set full access rights to it!";
                    return RC.FileAccessDenied;
                }
            }
            else if (!FSExtensions.CreateFolder(FolderPath))
            {
                errorDetails = "Couldn't create folder \"" + FolderPath + "\"\nor set full access rights to it!";
                return RC.FileAccessDenied;
            }


            // Writability is checked after either branch succeeds.
            if (!FSExtensions.IsFolderWritable(FolderPath))
            {
                errorDetails = "Couldn't write to folder \"" + FolderPath + "\"\nor set full access rights to that folder!";
                return RC.FileAccessDenied;
            }

            return RC.Ok;
        }
        #endregion

        #region Updateable data
        /// <summary>
        /// No-op defaults that always report success; derived classes supply the real work.
        /// </summary>
        public virtual bool Load()
        {
            return true;
        }

        public virtual bool Save()
        {
            return true;
        }
        #endregion

        /// <summary>Deletes all files of config folder and the folder itself</summary>
        public bool ClearFolder()
        {
            return FSExtensions.DeleteFolder(FolderPath);
        }
        /// <summary>Deletes all files of config folder and the folder itself</summary>
        public bool ClearFolder_Logged(XmlLogger log)
        {
            return FSExtensions.DeleteFolder_Logged(FolderPath, log: log);
        }

        /// <summary>Default behaviour; if a version using App2 was derived from this class, we would overwrite this method and change the special folder to the roaming one!</summary>
        protected virtual string CreateFolderPath()
        {
            return Environment.GetFolderPath(Fid) + "\\" + SubFolderName;
        }
    }
}
