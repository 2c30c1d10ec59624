/*
 * Holds an action with a target folder, a condition that picks between a page-count and a
 * file-size limit, and both limits, and moves them between an IniFile section and memory.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_PostProcessCombinedFile : Tp_Base
    {
        /// <summary>
        /// MoveToSpecifiedFolder is 0 and None is -1, so the -1 fallback in Get yields None.
        /// </summary>
        public enum Action
        {
            MoveToSpecifiedFolder,
            None = -1
        }
        public enum Condition
        {
            PagesNumberExceeded,
            FileSizeExceeded
        }

        #region ====== implementation ======
        public Action action = Action.None;
        public string folder;
        /// <summary>
        /// The field default is PagesNumberExceeded (0), while Get falls back to FileSizeExceeded,
        /// so a new object and one loaded from an empty section differ here.
        /// </summary>
        public Condition condition;

        #region ### local constants ###
        public const int defMaxPages = 1000;
        public const int defMaxFileSize = 100;
        #endregion
        public int maxPages = defMaxPages;
        /// <summary>
        /// Kept as long and saved with SetLong, so values beyond the int range are not cut down by
        /// this class.
        /// </summary>
        public long maxFileSize = defMaxFileSize;
        #endregion


        /// <summary>
        /// Copies only this class's five fields; a null rhs leaves the object unchanged.
        /// </summary>
        public void Assign(in Tp_PostProcessCombinedFile rhs)
        {
            if (rhs != null)
            {
                this.action = rhs.action;
                this.folder = rhs.folder;
                this.condition = rhs.condition;
                this.maxPages = rhs.maxPages;
                this.maxFileSize = rhs.maxFileSize;
            }
        }
        public static Tp_PostProcessCombinedFile FromIni(IniFile ini, string section)
        {
            Tp_PostProcessCombinedFile _rslt = new Tp_PostProcessCombinedFile();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public override void Get(IniFile ini, string section, string name = null)
        {
            action = (Action)ini.GetInt(section, "Action", -1);
            folder = ini.GetString(section, "OutFolder");
            condition = (Condition)ini.GetInt(section, "Condition", (int)Condition.FileSizeExceeded);
            maxPages = ini.GetInt(section, "MaxPages", defMaxPages);
            maxFileSize = ini.GetLong(section, "MaxFileSize", defMaxFileSize);
        }

        public override void Set(IniFile ini, string section, string name = null)
        {
            ini.SetInt(section, "Action", (int)action);
            ini.SetString(section, "OutFolder", folder);
            ini.SetInt(section, "Condition", (int)condition);
            ini.SetInt(section, "MaxPages", maxPages);
            ini.SetLong(section, "MaxFileSize", maxFileSize);
        }
    }
}
