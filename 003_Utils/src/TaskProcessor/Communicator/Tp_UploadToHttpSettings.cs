/*
 * Holds the settings for an HTTP upload (target URL, optional basic-authentication credentials,
 * files to send and extra name/value pairs) and moves them to and from an IniFile section. Get and
 * Set mirror each other: scalar values sit in the section itself, files are stored as a count plus
 * indexed F_i entries, and the pairs go into a companion section named after the main one with
 * ".Headers" appended. Clone and Assign copy the lists, so a copy can be extended without touching
 * the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_UploadToHttpSettings : Tp_Base
    {
        #region ====== implementation ======
        public string url;
        public bool basicAuthentication = false;
        public string userName;
        public string password;
        /// <summary>
        /// Each tuple is (entry name, MIME type, file path); null means no files, which is what Get
        /// leaves when the Files count is zero or less.
        /// </summary>
        public List<Tuple<string/*entryName*/, string/*mimeType*/, string/*filepath*/>> filesToUpload = null;
        /// <summary>
        /// Null when there are no pairs; Get fills it from the entry names and values of the
        /// ".Headers" section, so names come out in the order EnumNames returns them.
        /// </summary>
        public List<Tuple<string/*name*/, string/*value*/>> nameValuePairs = null;
        #endregion

        #region ====== public members ======
        public static Tp_UploadToHttpSettings FromIni(IniFile ini, string section)
        {
            Tp_UploadToHttpSettings _rslt = new Tp_UploadToHttpSettings();
            _rslt.Get(ini, section);
            return _rslt;
        }

        /// <summary>
        /// Only the URL decides this; credentials, files and pairs may all still be empty.
        /// </summary>
        public bool IsDataFilled => !url.IsNullOrEmpty();

        public Tp_UploadToHttpSettings Clone()
        {
            Tp_UploadToHttpSettings _rslt = new Tp_UploadToHttpSettings();
            _rslt.Assign(this);
            return _rslt;
        }

        /// <summary>
        /// New lists are built so later AddFile or AddPair calls on one object don't change the
        /// other; the tuples themselves are shared, which is harmless because Tuple is immutable.
        /// </summary>
        public void Assign(Tp_UploadToHttpSettings rhs)
        {
            url = rhs.url;
            basicAuthentication = rhs.basicAuthentication;
            userName = rhs.userName;
            password = rhs.password;
            filesToUpload = (rhs.filesToUpload == null) ? null : new List<Tuple<string, string, string>>(rhs.filesToUpload);
            nameValuePairs = (rhs.nameValuePairs == null) ? null : new List<Tuple<string, string>>(rhs.nameValuePairs);
        }

        public override void Get(IniFile ini, string section, string name0 = "")
        {
            url = ini.GetString(section, "Url", "");
            basicAuthentication = ini.GetBool(section, "Authentication");
            userName = ini.GetString(section, "UserName", "");
            password = ini.GetEncryptedString(section, "Password", "");
            // Files tells how many indexed entries follow; for example Files=2 reads F_0 and F_1.
            int n = ini.GetInt(section, "Files");
            
            if (n > 0)
            {
                filesToUpload = new List<Tuple<string, string, string>>();
                // Each F_i entry holds three values: the first GetString reads the entry's first
                // value, the next two ask for items 1 and 2, matching the three-element array Set
                // writes with SetStrings.
                for (int i = 0; i < n; ++i)
                    filesToUpload.Add(new Tuple<string, string, string>(
                        ini.GetString(section, String.Format("F_{0}", i)),
                        ini.GetString(section, String.Format("F_{0}", i), "", 1),
                        ini.GetString(section, String.Format("F_{0}", i), "", 2))
                    );
            }
            else filesToUpload = null;

            // The local section name is reused for the companion section, so nothing after this
            // line reads the main section.
            section += ".Headers";
            List<string> entryNames = ini.EnumNames(section);
            if (!entryNames.IsNullOrEmpty())
            {
                nameValuePairs = new List<Tuple<string, string>>();
                foreach (string ename in entryNames)
                    nameValuePairs.Add(new Tuple<string, string>(ename, ini.GetString(section, ename)));
            }
            else nameValuePairs = null;
        }


        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetString(section, "Url", url);
            ini.SetBool(section, "Authentication", basicAuthentication);
            ini.SetString(section, "UserName", userName);
            ini.SetEncryptedString(section, "Password", password);
            if (!filesToUpload.IsNullOrEmpty())
            {
                // The count is written before the entries because Get uses it as the loop bound.
                ini.SetInt(section, "Files", filesToUpload.Count);
                for (int i = 0; i < filesToUpload.Count; ++i)
                    ini.SetStrings(section, String.Format("F_{0}", i), new string[] { filesToUpload[i].Item1, filesToUpload[i].Item2, filesToUpload[i].Item3 });
            }
            else ini.SetInt(section, "Files", 0);

            // The whole ".Headers" section is dropped before writing, so pairs removed from
            // nameValuePairs do not linger from an earlier save; with no pairs the section simply
            // stays absent.
            ini.RemoveSection(section + ".Headers");
            if (!nameValuePairs.IsNullOrEmpty())
            {
                section += ".Headers";

                foreach (var item in nameValuePairs)
                    ini.SetString(section, item.Item1, item.Item2);
            }
        }

        /// <summary>
        /// An overload taking the settings by readonly reference, not an override of Object.Equals;
        /// a null rhs gives false, and both lists are compared through ListsEqual2.
        /// </summary>
        public virtual bool Equals(in Tp_UploadToHttpSettings rhs)
        {
            return rhs != null && (
                url == rhs.url &&
                basicAuthentication == rhs.basicAuthentication &&
                userName == rhs.userName &&
                password == rhs.password &&
                filesToUpload.ListsEqual2(rhs.filesToUpload) &&
                nameValuePairs.ListsEqual2(rhs.nameValuePairs)
            );
        }

        /// <summary>
        /// Creates the list on first use, so a null filesToUpload only means nothing has been added
        /// or loaded yet.
        /// </summary>
        public void AddFile(string name, string mimeType, string  filepath)
        {
            if (filesToUpload == null) filesToUpload = new List<Tuple<string, string, string>>();
            filesToUpload.Add(new Tuple<string, string, string>(name, mimeType, filepath));
        }

        public void AddPair(string name, string value)
        {
            if (nameValuePairs == null) nameValuePairs = new List<Tuple<string,string>>();
            nameValuePairs.Add(new Tuple<string, string>(name, value));
        }
        #endregion
    }
}
