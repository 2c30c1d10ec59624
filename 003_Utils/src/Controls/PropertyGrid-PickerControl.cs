/*
 * Hosts a property grid, Pg_pg, inside a picker. Deserialize fills the grid either from a Data
 * object in userData, which can also supply a title builder, or from an ini file. Serialize stores
 * the grid's own ini text as a blob. UpdateData keeps one snapshot of the grid's items on Save and
 * applies it once on Restore.
 */
using System;
using Utils.Localization;

namespace Utils.Controls
{
    public partial class PropertyGrid_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Held as object because it only round-trips between Pg_pg.ToList and Pg_pg.FromListObj.
        /// </summary>
        object _s_itemList;
        /// <summary>
        /// Null unless a Data payload supplied one; while it is null, Title falls back to a fixed
        /// text.
        /// </summary>
        Func<IniFile, string> makeTitle;
        public PropertyGrid_PickerControl()
        {
            parentMargin = new System.Windows.Thickness(); // 0,0,0,0
            InitializeComponent();
        }

        void PropertyGrid_PickerControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            parent.ShowResizeGrip();
        }
        public override void Deserialize(IniFile ini, string section, string name)
        {
            // A Data payload takes priority: the ini argument is then ignored, and a null or empty
            // item list clears the grid.
            Data data = userData as Data;

            if (data != null)
            {
                if (data.itemList.IsNullOrEmpty() == false)
                    Pg_pg.FromList(data.itemList);
                else
                    Pg_pg.Clear();
                makeTitle = data.makeTitle;
                return;
            }

            if (ini != null)
                Pg_pg.FromIni(ini);
        }
        public override void Serialize(IniFile ini, string section, string name)
        {
            // An empty grid writes nothing, so the entry keeps whatever value it already had.
            if (Pg_pg.IsEmpty == false)
            {
                var ini1 = Pg_pg.ToIni();
                // The ini text is stored as UTF-16 bytes (Encoding.Unicode) under section and
                // name.
                if (ini1.IsNullOrEmpty() == false)
                    ini.SetBlob(section, name, System.Text.Encoding.Unicode.GetBytes(ini1.ToString()));
            }
        }
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    // An empty grid leaves any earlier snapshot in place.
                    if (Pg_pg.IsEmpty == false)
                        _s_itemList = Pg_pg.ToList();

                    // Scale content horizontally
                    if (ActualWidth > 0 && parent != null && parent.toggle != null)
                    {
                        // The grid is pinned to the toggle's width for one layout pass. Its Width
                        // is cleared at ContextIdle priority, after pending layout work, so it
                        // returns to automatic sizing.
                        Pg_pg.Width = parent.toggle.ActualWidth;
                        Dispatcher.BeginInvoke((Action)delegate
                        {
                            Pg_pg.ClearValue(System.Windows.FrameworkElement.WidthProperty);
                        }, System.Windows.Threading.DispatcherPriority.ContextIdle, null);
                    }
                    break;
                case ActualData.Restore:
                    // The snapshot is dropped after use, so a second Restore without a new Save
                    // does nothing.
                    if (_s_itemList != null)
                    {
                        Pg_pg.FromListObj(_s_itemList);
                        _s_itemList = null;
                    }
                    break;
            }
        }
        public override string Title
        {
            get
            {
                // The builder is skipped when the grid's ini is empty.
                if (this.makeTitle != null)
                {
                    IniFile ini = Pg_pg.ToIni();
                    if (ini.IsNullOrEmpty() == false)
                        return makeTitle(ini);
                }

                return T._("Property grid");
            }
        }

        public class Data
        {
            public PropertyItemList itemList;
            public Func<IniFile, string> makeTitle;
        }
    }
}
