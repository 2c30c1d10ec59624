/*
 * Holds an on switch, an all-formats flag and an optional list of file types, kept as three
 * indexed values of the ini entry PrintServicePagesOnly. Assign and the copy constructor make an
 * independent copy of the list. Clear restores the defaults, which leave the list null.
 */
using System.Collections.Generic;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_PrintServicePagesOnly: Tp_Base
    {
        public bool enabled = false;
        public bool allFormats = true; 
        public List<FileType> selectedFormats;


        #region ctors

        public Tp_PrintServicePagesOnly() : base() { }

        /// <summary>
        /// Assign dereferences rhs, so passing null throws NullReferenceException.
        /// </summary>
        public Tp_PrintServicePagesOnly(Tp_PrintServicePagesOnly rhs) => Assign(rhs);

        public virtual void Clear()
        {
            enabled     = false;
            allFormats  = true;
            selectedFormats = null;
        }

        public void Assign(Tp_PrintServicePagesOnly rhs)
        {
            Clear();
            enabled         = rhs.enabled;
            allFormats      = rhs.allFormats;
            // A new list is built so that later changes to one object's formats do not show in the
            // other, and a null list stays null.
            selectedFormats = rhs.selectedFormats == null 
                                    ? null 
                                    : new List<FileType>(rhs.selectedFormats);
        }

        #endregion
        #region Static methods

        public static Tp_PrintServicePagesOnly FromIni(IniFile ini, string section)
        {
            Tp_PrintServicePagesOnly rec = new Tp_PrintServicePagesOnly();
            rec.Get(ini, section);
            return rec;
        }

        #endregion

        #region Ini file access

        public override void Get(IniFile ini, string section, string name = "")
        {
            enabled    = ini.GetBool    (section, "PrintServicePagesOnly", false, 0);
            allFormats = ini.GetBool    (section, "PrintServicePagesOnly", true, 1);
            // Null is the fallback, so selectedFormats is null when the ini file has no third
            // value.
            selectedFormats = ini.GetEnumList<FileType>(section, "PrintServicePagesOnly", null, 2);
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetBool    (section, "PrintServicePagesOnly", enabled, 0);
            ini.SetBool    (section, "PrintServicePagesOnly", allFormats, 1);
            ini.SetEnumList<FileType>(section, "PrintServicePagesOnly", selectedFormats, 2);
        }

        #endregion

    } // class

} // namespace
