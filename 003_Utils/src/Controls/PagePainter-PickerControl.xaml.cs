/*
 * Edits a Tp_PagePainter rectangle: its position, size, corner radius, pen width, pen and brush
 * colours, units, and whether it is drawn in front or behind. The properties pass straight through
 * to the live data object, converting colours between packed integers and WPF Color. Deserialize
 * loads data from an INI section and takes a default Tp_PagePainter from userData, which IsDefault
 * compares against. UpdateData keeps a snapshot in _s_data for Save and Restore.
 */
using System;
using Utils.Localization;
using System.Windows.Controls;
using System.Windows.Media;
using Action = System.Action;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for PagePainter-PickerControl.xaml
    /// </summary>
    public partial class PagePainter_PickerControl : CustomDialogPickerBase
    {
        #region Fields
            /// <summary>
            /// The live object that bindings edit, TpObj returns and Serialize writes.
            /// </summary>
            public Tp_PagePainter data = new Tp_PagePainter();
            private readonly Tp_PagePainter _s_data = new Tp_PagePainter();
            /// <summary>
            /// Stays null until Deserialize receives a Tp_PagePainter in userData; while it is null
            /// the control counts as default.
            /// </summary>
            private Tp_PagePainter defaultData;
        #endregion
        #region Properties
            #region Public
                public decimal X     { get { return data.x ; }      set { data.x = value ; } }
                public decimal Y     { get { return data.y ; }      set { data.y = value ; } }
                public decimal W     { get { return data.width ; }  set { data.width = value ; } }
                public decimal H     { get { return data.height ; } set { data.height = value ; } }
                public decimal RoundRadius { get { return data.roundRadius ; } set { data.roundRadius = value ; } }
                public decimal PenWidth { get { return data.penWidth ; } set { data.penWidth = value ; } }
                public Measurement.Unit Unit { get { return data.units ; } set { data.units = value ; } }
                public Color PenColor   { get { return Func.ToColor ( data.penColor ) ; } set { data.penColor = Func.ToUint ( value ) ; } }
                public Color BrushColor { get { return Func.ToColor ( data.brushColor ) ; } set { data.brushColor = Func.ToUint ( value ) ; } }
                public bool ZOrder { get { return data.zOrderForeground ; } set { data.zOrderForeground = value ; } }
            #endregion
            #region Overrides
                public override Tp_Base TpObj
                {
                    get { return data; }
                }

                public override string Title
                {
                    get
                    {
                        // Any unit other than Percent is labelled px. For example, X=10, Y=20,
                        // W=100 and H=50 in percent give the localized label followed by " (10,
                        // 20) 100 x 50, %".
                        string unitSign = ( Unit == Measurement.Unit.Percent ) ? "%" : "px" ;
                        return
                            T._( "Rectangle:" ) +
                            $" ({X}, {Y}) {W} x {H}, {unitSign}" ;
                    }
                }

                public override bool IsDefault
                {
                    // Equality with the supplied default decides the result; when no default
                    // exists, ?? makes it true.
                    get { return defaultData?.Equals ( data ) ?? true ; }
                }
            #endregion
        #endregion
        #region Constructors
            public PagePainter_PickerControl()
            {
                InitializeComponent();
                
                Unit_cbx.Items.Add(new ComboBoxItem { Content = T._("Pixel"), Tag = Measurement.Unit.Pixel });
                Unit_cbx.Items.Add(new ComboBoxItem { Content = T._("Percent of document width/height"), Tag = Measurement.Unit.Percent });

                // The Tag holds the value written to zOrderForeground, so true means the rectangle
                // is drawn in the foreground.
                ZOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("In the foreground"), Tag = true });
                ZOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("In the background"), Tag = false });
            }
        #endregion
        #region Actions
            #region Overrides
                public override void Deserialize ( IniFile ini, string section, string name )
                {
                    // data is loaded first. The default taken from userData does not depend on the
                    // INI file.
                    if( ini != null )
                        data.Get( ini, section, name );
                    // If userData is not a Tp_PagePainter, any default set earlier stays in place.
                    var val = userData as Tp_PagePainter;
                    if( val != null) 
                        defaultData = val ;
                }

                public override void Serialize ( IniFile ini, string section, string name )
                {
                    data.Set( ini, section, name ) ;
                }

                public override void UpdateData(ActualData ad)
                {
                    switch(ad)
                    {
                            default:
                                return;
                            case ActualData.Save:
                                // Assign takes its argument by in reference. Save copies data into
                                // the snapshot, then notifies all bindings.
                                _s_data.Assign(in data);
                                OnPropertyChanged(null);
                                break;
                            case ActualData.Restore:
                                // Restore copies the snapshot back without raising a notification
                                // here.
                                data.Assign(in _s_data);
                                break;
                            case ActualData.GetFromControls:
                                // The controls bind straight to the properties, so there is
                                // nothing to pull from them.
                                break;
                        }
                }
            #endregion
        #endregion
    }
}
