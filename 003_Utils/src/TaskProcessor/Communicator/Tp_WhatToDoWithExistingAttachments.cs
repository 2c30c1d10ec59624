/*
 * Records what to do with attachments that already exist (ignore them, keep all, delete all, or
 * delete those listed by full path) and stores the choice in an IniFile section as an integer
 * action plus a string list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_WhatToDoWithExistingAttachments : Tp_Base
    {
        public enum Action
        {
            /// <summary>
            /// Ignore is the first member, so it matches a stored value of 0.
            /// </summary>
            Ignore,

            Keep,          // keep all existing files
            DeleteAll,     // delete all existing files
            DeleteByList   // delete stated files
        }

        #region ====== implementation ======
        public Action action = Action.Ignore;
        public List<string> listForDeleting = null;  // full file path

        static public string ActionEntryName => "Att_Action";
        #endregion

        public static Tp_WhatToDoWithExistingAttachments FromIni(IniFile ini, string section)
        {
            Tp_WhatToDoWithExistingAttachments _rslt = new Tp_WhatToDoWithExistingAttachments();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            // The enum is stored as its integer value, so reordering the members changes how
            // existing sections are read.
            action = (Action)ini.GetInt(section, ActionEntryName);
            listForDeleting = ini.GetStringList(section, "Att_ListForDeleting");
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetInt(section, ActionEntryName, (int)action);
            // The old entry is removed first so no part of a previous list stays behind next to
            // the new one.
            ini.RemoveEntry(section, "Att_ListForDeleting");
            ini.SetStringList(section, "Att_ListForDeleting", listForDeleting);
        }

        public void Assign(Tp_WhatToDoWithExistingAttachments rhs)
        {
            if (rhs != null && this != rhs)
            {
                this.action = rhs.action;
                // Null and self-assignment are skipped; an empty source list becomes null, and a
                // non-empty one is copied with ToList so the two objects never share one list.
                this.listForDeleting = rhs.listForDeleting.IsNullOrEmpty() ? null : rhs.listForDeleting.ToList();
            }
        }
    }
}
