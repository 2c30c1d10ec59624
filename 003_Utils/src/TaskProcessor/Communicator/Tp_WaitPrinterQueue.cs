/*
 * Holds an on switch and a job number, stored as indexed values 0 and 1 of the fixed ini entry
 * WaitUntilPrinterQueueIsEmpty. The name argument of Get and Set is not used. Clear resets both
 * fields to false and 0, and Assign and the copy constructor call it before copying.
 */
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_WaitPrinterQueue : Tp_Base
    {
        public bool enabled = false;
        public int jobNumber;

        #region ctors

        public Tp_WaitPrinterQueue() : base() { }

        /// <summary>
        /// Assign dereferences rhs, so a null argument throws NullReferenceException.
        /// </summary>
        public Tp_WaitPrinterQueue(Tp_WaitPrinterQueue rhs) => Assign(rhs);

        public virtual void Clear()
        {
            enabled   = false;
            jobNumber = 0;
        }

        public void Assign(Tp_WaitPrinterQueue rhs)
        {
            Clear();
            enabled   = rhs.enabled;
            jobNumber = rhs.jobNumber;
        }

        #endregion

        #region Static methods

        public static Tp_WaitPrinterQueue FromIni(IniFile ini, string section)
        {
            Tp_WaitPrinterQueue rec = new Tp_WaitPrinterQueue();
            rec.Get(ini, section);
            return rec;
        }

        #endregion

        #region Ini file access

        public override void Get(IniFile ini, string section, string name = "")
        {
            this.enabled   = ini.GetBool(section, "WaitUntilPrinterQueueIsEmpty", false, 0);
            // A missing value reads as 0, the same as after Clear.
            this.jobNumber = ini.GetInt (section, "WaitUntilPrinterQueueIsEmpty", 0, 1);
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetBool(section, "WaitUntilPrinterQueueIsEmpty", this.enabled,   0);
            ini.SetInt (section, "WaitUntilPrinterQueueIsEmpty", this.jobNumber, 1);
        }

        #endregion

    } // class

} // namespace
