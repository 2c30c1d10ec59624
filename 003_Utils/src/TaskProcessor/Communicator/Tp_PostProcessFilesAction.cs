/*
 * Holds a copy, move or delete action for files together with a target folder, a filename template
 * and a flag for empty subfolders, and moves them between an IniFile section and memory.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_PostProcessFilesAction : Tp_Base
    {
        /// <summary>
        /// The first three values are 0, 1 and 2; None is -1, so Get's fallback for a missing
        /// Action entry is None.
        /// </summary>
        public enum Action
        {
            CopyToSpecifiedFolder,
            MoveToSpecifiedFolder,
            Delete,
            None = -1
        }

        #region ====== implementation ======
        public Action action = Action.None;
        public string folder;
        /// <summary>
        /// Null on a new object; Get fills in "{*SrcFileName}.{*SrcFileExt}" when the entry is
        /// missing.
        /// </summary>
        public string template;
        public bool deleteEmptySubfolders = false;
        #endregion



        /// <summary>
        /// A null rhs leaves all four fields as they are.
        /// </summary>
        public void Assign(in Tp_PostProcessFilesAction rhs)
        {
            if (rhs != null)
            {
                this.action = rhs.action;
                this.folder = rhs.folder;
                this.template = rhs.template;
                this.deleteEmptySubfolders = rhs.deleteEmptySubfolders;
            }
        }
        public static Tp_PostProcessFilesAction FromIni(IniFile ini, string section)
        {
            Tp_PostProcessFilesAction _rslt = new Tp_PostProcessFilesAction();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            action = (Action)ini.GetInt(section, "Action", -1);
            folder = ini.GetString(section, "OutFolder");
            template = ini.GetString(section, "Template", "{*SrcFileName}.{*SrcFileExt}");
            deleteEmptySubfolders = ini.GetBool(section, "DeleteEmptySubfolders");
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetInt(section, "Action", (int)action);
            ini.SetString(section, "OutFolder", folder);
            ini.SetString(section, "Template", template);
            ini.SetBool(section, "DeleteEmptySubfolders", deleteEmptySubfolders);
        }
    }
}
