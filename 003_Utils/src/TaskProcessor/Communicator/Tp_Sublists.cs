/*
 * Holds two lists of name/object pairs, available and selected, and saves only the selected names
 * to an INI section. Get fills selected from the file and Set writes it back. The Assign overloads
 * and the copy constructor replace both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_Sublist : Tp_Base
    {
        // Either left or Right list - The selected one contains the current setting
        public readonly List<Tuple<string, object>> available = new List<Tuple<string, object>>();
        public readonly List<Tuple<string, object>> selected  = new List<Tuple<string, object>>();

        /// <summary>
        /// Key for the selected names. Get and Set use this field and ignore their name argument.
        /// </summary>
        public string entryName = "SelectedList";

        public Tp_Sublist() : base() { }

        public Tp_Sublist(Tp_Sublist rhs) 
        {
            Assign(rhs);
        }

        public Tp_Sublist(List<Tuple<string, object>> avail, List<Tuple<string, object>> select) 
        {
            Assign(avail, select);
        }

        public void Clear()
        {
            available.Clear();
            selected.Clear();
        }

        #region Public methods

        /// <summary>
        /// Get the data from a INI file section.
        /// </summary>
        public override void Get(IniFile ini, string section, string name)
        {
            // Only selected is replaced. Available keeps its contents, and loaded pairs get a null
            // object, so only the strings survive a Set/Get round trip.
            selected.Clear();
            var lst = ini.GetStringList(section, entryName);
            if (!lst.IsNullOrEmpty())
            {
                foreach (var item in lst)
                {
                    selected.Add(Tuple.Create(item, (object)null));
                }
            }
        }

        public override void Set(IniFile ini, string section, string name)
        {
            ini.RemoveEntry(section, entryName);
            // Writes each name at indexes 0 to Count-1 and drops the object part.
            for (int i = 0; i < selected.Count; i++)
                ini.SetString(section, entryName, selected[i].Item1, i);
        }


        public void Assign(Tp_Sublist rhs)
        {
            // Clearing first means the lists are replaced, not appended to. The tuples are shared
            // by reference with rhs.
            Clear();

            if (!rhs.available.IsNullOrEmpty())
            {
                this.available.AddRange(rhs.available);
            }

            if (!rhs.selected.IsNullOrEmpty())
            {
                this.selected.AddRange(rhs.selected);
            }
        }

        public void Assign(IEnumerable<Tuple<string, object>> avail, IEnumerable<Tuple<string, object>> select)
        {
            Clear();

            // An empty source leaves that list empty after the Clear.
            if (!avail.IsNullOrEmpty())
            {
                available.AddRange(avail);
            }

            if (!select.IsNullOrEmpty())
            {
                selected.AddRange(select);
            }
        }

        #endregion
        } // class

} // namespace
