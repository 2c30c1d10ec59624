/*
 * Describes a time window that ends at a stored cutoff and reaches back a whole number of days.
 * When no cutoff is stored, the window ends at the current time. Get and Set keep both values as
 * indexed parts 0 and 1 of one ini entry, and After, Before and Period turn them into concrete
 * bounds.
 */
using System;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_DateWithin : Tp_Base
    {
        public DateTime? before;
        public int days = 1; // Number of days into the past
        public string entryName = "DateWithin";

        #region Public methods

        public override void Get(IniFile ini, string section, string name = "")
        {
            before = ini.GetDateTime(section, entryName, DateTime.MinValue, 0);
            // Set writes DateTime.MinValue for a missing cutoff, so this maps it back to null and
            // a round trip keeps "no cutoff".
            if (before == DateTime.MinValue) before = null;
            
            days = ini.GetInt(section, entryName, 1, 1);
        }


        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetDateTime(section, entryName, before??DateTime.MinValue, 0);
            ini.SetInt     (section, entryName, days, 1);
        }

        public void SetPeriod(TimeSpan period)
        {
            // Only the whole-day part is kept, so a span of 36 hours gives 1.
            days = period.Days;
        }

        public void SetBefore(DateTime? before)
        {
            this.before = before;
        }

        public DateTime After()
        {
            try { 
                // With no cutoff and days = 7, this returns the current time minus seven days. A
                // subtraction that would fall below DateTime.MinValue throws and ends at the
                // fallback below.
                return Before() - Period();
            }
            catch {
            }
            return DateTime.Now;
        }

        public DateTime Before()
        {
            return this.before ?? DateTime.Now;
        }

        public TimeSpan Period()
        {
            try {
                // TimeSpan.FromDays throws for day counts outside the TimeSpan range, and one day
                // is used instead.
                return TimeSpan.FromDays(days);
            }
            catch {
            }
            return TimeSpan.FromDays(1);
        }

        public bool IsToday()
        {
            return before == null;
        }

        public Tp_DateWithin Clone()
        {
            return new Tp_DateWithin() {
                days = this.days,
                before = this.before
            };
        }

        public void Assign(in Tp_DateWithin rhs)
        {
            if (rhs != null)
            {
                this.days = rhs.days;
                this.before = rhs.before;
            }
        }

        #endregion

    }

} // namespace
