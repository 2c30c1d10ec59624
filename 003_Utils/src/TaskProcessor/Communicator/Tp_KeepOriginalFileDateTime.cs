/*
 * Stores whether a file keeps an original date and time, and which source that time comes from.
 * Both are indexed values 0 and 1 of the fixed ini entry KeepOriginalDateTime, and the name
 * argument of Get and Set is not used.
 */
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_KeepOriginalFileDateTime : Tp_Base
    {
        /// <summary>
        /// These values are stored as integers, so the explicit numbers must stay as they are for
        /// existing ini files to read back the same source.
        /// </summary>
        public enum DateTimeSource
        {
            File              = 0,
            EMailDeliveredTime = 1
        }
        public bool enabled = false;
        public DateTimeSource dateTimeSource = DateTimeSource.File;

        #region Public methods

        public override void Get(IniFile ini, string section, string name = "")
        {
            enabled = ini.GetBool(section, "KeepOriginalDateTime", false, 0);
            dateTimeSource = (DateTimeSource)ini.GetInt(section, "KeepOriginalDateTime", (int)DateTimeSource.File, 1);
        }


        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetBool(section, "KeepOriginalDateTime", enabled, 0);
            ini.SetInt(section, "KeepOriginalDateTime", (int)dateTimeSource, 1);
        }

        #endregion

        public static Tp_KeepOriginalFileDateTime FromIni(IniFile ini, string section)
        {
            var rec = new Tp_KeepOriginalFileDateTime();
            rec.Get(ini, section);
            return rec;
        }

        public void Assign(in Tp_KeepOriginalFileDateTime rhs)
        {
            // A null source leaves both fields unchanged.
            if (rhs != null)
            {
                enabled = rhs.enabled;
                dateTimeSource = rhs.dateTimeSource;
            }
        }
    }

} // namespace
