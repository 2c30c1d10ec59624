/*
 * Edits a Tp_Font held in data; the public properties forward straight into it, and TpObj exposes
 * the same instance. The constructor registers a callback for when the parent is loaded. It
 * rebuilds the parent's toggle-button grid to add a color swatch cloned from this control's
 * resources, and FillColorRectInTitle then keeps the swatch filled with TextColor. Deserialize
 * reads the font from the ini and takes a Tp_Font from userData as the default. UpdateData
 * snapshots into _s_data on Save, copies it back on Restore, and refreshes the swatch in each of
 * these cases and on GetFromControls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Drawing.Text;

using TaskProcessor.Communicator;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for Font_PickerControl.xaml
    /// </summary>
    public partial class Font_PickerControl : CustomDialogPickerBase
    {
        #region Dependency Properties

        public string Family
        {
            set { Data.family = value; }
            get { return Data.family; }
        }

        public int Size
        {
            get { return (int)Data.size; }
            set { Data.size = value; }
        }

        public bool Bold { get { return Data.IsBold; } set { Data.SetBold(value); } }
        public bool Italic { get { return Data.italic; } set { Data.italic = value; } }
        public bool Underline { get { return Data.underline; } set { Data.underline = value; } }

        public System.Windows.Media.Color TextColor
        {
            // The font stores color as a uint; Func converts between that and a WPF Color.
            get { return Func.ToColor(Data.color); }
            set { Data.color = Func.ToUint(value); }
        }

        public CharacterSet Charset { get { return Data.charSet; } set { Data.charSet = value; } }

        readonly Tp_Font data = new Tp_Font();
        readonly Tp_Font _s_data = new Tp_Font();
        Tp_Font defaultData = null;

        /// <summary>
        /// data is readonly, so the setter copies values into it and never replaces the instance
        /// TpObj returns.
        /// </summary>
        public Tp_Font Data
        {
            get { return data; }
            set { data.Assign(value); }
        }

        #endregion Dependency Properties

        public override Tp_Base TpObj { get { return data; } }

        Rectangle ColorRectInTitle_rct;

        public Font_PickerControl()
        {
            // Registered before InitializeComponent and run once the parent has loaded. A grid
            // with one column has not been rebuilt yet, so this check stops a second run from
            // adding another swatch.
            OnParentLoaded = p =>
            {
                var g = parent.FindVisualChild(x => x is FrameworkElement fx ? fx.Name == "ToggleButtonDataGrid_grd" : false) as Grid;
                if (g != null)
                {
                    if (g.ColumnDefinitions.Count == 1)
                    {
                        var grd = CreateColorBoxGrid();
                        if (grd != null)
                        {
                            // The original content is kept before clearing, then placed in the
                            // star column to the right of the swatch and a 5-pixel gap.
                            var cp_el = g.Children[0];
                            g.ColumnDefinitions.Clear();
                            g.Children.Clear();
                            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
                            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1,GridUnitType.Star) });

                            Grid.SetColumn(grd, 0);
                            g.Children.Add(grd);
                            Grid.SetColumn(cp_el, 2);
                            g.Children.Add(cp_el);

                            // The swatch is found by its Tag rather than by name.
                            ColorRectInTitle_rct = grd.FindVisualChild(
                                x => x is Rectangle r ? r.Tag is string s ?
                                s == "ColorRectInTitle" : false : false) as Rectangle;

                            FillColorRectInTitle();
                        }
                    }
                    
                }
            };

            InitializeComponent();

            // One item per CharacterSet value, with the enum value kept in Tag.
            foreach (var val in Enum.GetValues(typeof(CharacterSet)))
            {
                Charset_cbx.Items.Add(new ComboBoxItem() { Content = val.ToString(), Tag = val });
            }
        }

        public override void Deserialize(IniFile ini, string section, string name)
        {
            if (ini != null)
                Data.Get(ini, section, name);

            Tp_Font dFont = userData as Tp_Font;
            if (dFont != null)
            {
                defaultData = dFont;
            }
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
            Data.Set(ini, section, name);
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    _s_data.Assign(data);
                    RefreshTitle();
                    OnPropertyChanged(null);
                    break;
                case ActualData.Restore:
                    data.Assign(_s_data);
                    RefreshTitle();
                    break;
                case ActualData.GetFromControls:
                    RefreshTitle();
                    break;
                case ActualData.UpdateDataGridView:
                    break;
            }
        }

        /// <summary>
        /// For example, family Arial, size 12, bold and italic give "\"Arial\" 12 Bold Italic";
        /// color and charset are not shown.
        /// </summary>
        public override string Title { get { return string.Format("\"{0}\" {1}", Family, Size) +
                    (Bold ? " Bold" : "") + (Italic ? " Italic" : "") + (Underline ? " Underline" : ""); } }

        /// <summary>
        /// True when no default was given.
        /// </summary>
        public override bool IsDefault => defaultData?.Equals(data) ?? true;

        public void RefreshTitle()
        {
            FillColorRectInTitle();
        }

        void FillColorRectInTitle()
        {
            // Stays null until the parent callback has built the swatch, so earlier refreshes do
            // nothing.
            if (ColorRectInTitle_rct != null)
                ColorRectInTitle_rct.Fill = new SolidColorBrush(TextColor);
        }
        
        /// <summary>
        /// The title is bold when the font is bold or differs from the default.
        /// </summary>
        public override FontWeight TitleFontWeight => Bold || !IsDefault ? FontWeights.Bold : FontWeights.Normal;

        Grid CreateColorBoxGrid()
        {
            var r = Resources["ColorBox_grd"] as Grid;
            if (r != null)
            {
                // A WPF element can have only one parent, so the resource grid is copied by saving
                // and re-parsing its XAML instead of being inserted directly.
                var grd = XamlReader.Parse(XamlWriter.Save(r)) as Grid;
                if (grd == null)
                    return null;
                return grd;
            }
            return null;
        }
    }
}
