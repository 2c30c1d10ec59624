/*
 * Edits a date range made of an end date, either a picked date or today, and a period reaching
 * back from it; all values live in the shared Tp_DateWithin held in date. Deserialize and
 * Serialize hand the ini section to date with an empty key, so the name argument is not used. A
 * Tp_DateWithin passed as userData becomes the default that IsDefault compares against. UpdateData
 * copies date into _s_date on Save, copies it back on Restore, and on GetFromControls reads the
 * combo box, date picker and radio button into date through the three properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for DateWithin_PickerControl.xaml
    /// </summary>
    public partial class DateWithin_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Exposes the same instance this control edits, so the base class works on the live
        /// values.
        /// </summary>
        public override Tp_Base TpObj { get { return date; } }

        #region Dependency Properties

        /// <summary>
        /// Stays null unless userData is a Tp_DateWithin, and IsDefault reports true while it is
        /// null.
        /// </summary>
        Tp_DateWithin defaultDate = null;
        public Tp_DateWithin date = new Tp_DateWithin();
        /// <summary>
        /// Snapshot written on Save and copied back into date on Restore.
        /// </summary>
        readonly Tp_DateWithin _s_date = new Tp_DateWithin();

        #endregion Dependency Properties

        public TimeSpan TimeSpanValue
        {
            get { return date.Period(); }
            set { date.SetPeriod(value); }
        }

        public DateTime BeforeDateValue { get { return date.Before(); } set { date.SetBefore(value); } }

        public bool BeforeToday { get { return date.IsToday(); }
            set
            {
                // True passes null as the end date; false takes the picked date and falls back to
                // the current time when nothing is picked.
                if (value)
                    date.SetBefore(null);
                else
                    date.SetBefore(DateTime_picker.SelectedDate ?? DateTime.Now);
            }
        }

        public DateWithin_PickerControl()
        {
            InitializeComponent();

            // Each Tag holds the TimeSpan that GetFromControls reads back; months and years are
            // fixed day counts (30, 61, 183, 365), not calendar months.
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("1 day"), Tag = TimeSpan.FromDays(1) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("3 days"), Tag = TimeSpan.FromDays(3) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("1 week"), Tag = TimeSpan.FromDays(7) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("2 weeks"), Tag = TimeSpan.FromDays(14) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("1 month"), Tag = TimeSpan.FromDays(30) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("2 months"), Tag = TimeSpan.FromDays(61) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("6 months"), Tag = TimeSpan.FromDays(183) });
            TimeSpan_cbx.Items.Add(new ComboBoxItem() { Content = T._("1 year"), Tag = TimeSpan.FromDays(365) });
        }

        private void CustomDialogPickerBase_Loaded(object sender, RoutedEventArgs e)
        {
            CustomizeDatePicker();
        }

        private void CustomizeDatePicker()
        {
            // Reaches into the DatePicker template, which exists only after loading, to round the
            // border and set the watermark text; if the template has a different shape it returns
            // and changes nothing.
            if (VisualTreeHelper.GetChildrenCount(DateTime_picker) == 1)
            {
                var childA = VisualTreeHelper.GetChild(DateTime_picker, 0);
                if (childA == null)
                    return;
                Border border = childA as Border;
                if (border != null)
                {
                    border.CornerRadius = new CornerRadius(3);
                }

                var childB = VisualTreeHelper.GetChild(childA, 0);
                if (childB == null)
                    return;
                var x = VisualTreeHelper.GetChild(childB, 1) as DatePickerTextBox;
                if (x != null)
                {
                    x.Text = T._("Select a date");
                    x.VerticalContentAlignment = VerticalAlignment.Center;
                }
            }
        }

        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
            {
                date.Set(ini, section, "");
            }

            Tp_DateWithin ddt = userData as Tp_DateWithin;
            if (ddt != null)
            {
                defaultDate = ddt;
            }
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
            date.Get(ini, section, "");
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_date.Assign(date);
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    date.Assign(_s_date);
                    break;
                case ActualData.GetFromControls:
                    // SelectedValue may be the ComboBoxItem itself, so it is unwrapped to its Tag;
                    // when nothing is selected the period is left unchanged.
                    object val = TimeSpan_cbx.SelectedValue;
                    if (val is ComboBoxItem ci)
                        val = ci.Tag;
                    if (val is TimeSpan ts)
                        TimeSpanValue = ts;
                    if (DateTime_picker.SelectedDate != null)
                        BeforeDateValue = (DateTime)DateTime_picker.SelectedDate;

                    // Runs after the picked date is stored, so a checked Today button overrides
                    // it: picking 10 May with Today checked still sets the end date to null.
                    BeforeToday = Today_rbt.IsChecked == true;
                    break;
                case ActualData.UpdateDataGridView:
                    break;
            }
        }

        public override string Title
        {
            get
            {
                try
                {
                    // Start is end minus period, e.g. end 15 March with 7 days gives After 8
                    // March; a subtraction below DateTime.MinValue throws and the catch shows "?".
                    return string.Format(T._("After: {0} Before: {1}"), (BeforeDateValue - TimeSpanValue).ToShortDateString(),
                    Today_rbt.IsChecked == true ? T._("Today") : BeforeDateValue.ToShortDateString());
                }
                catch
                {
                    return "?";
                }
            }
        }

        public override bool IsDefault => defaultDate?.Equals(date) ?? true;
    }
}
