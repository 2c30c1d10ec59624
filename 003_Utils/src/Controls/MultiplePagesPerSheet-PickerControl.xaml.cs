/*
 * Edits a Tp_PagesCollage object through WPF controls, offering three choices: no rearrangement, a
 * grid of pages on each sheet, or booklet layout. Most public properties read and write fields of
 * clg directly, so bindings change the live object. CollageMode maps the three choices onto the
 * enabled and bookletMode flags and switches which grid or booklet controls are visible.
 * Deserialize loads clg from an INI section, then reapplies the mode so the controls and title
 * match. UpdateData snapshots clg into _s_clg on Save, copies it back on Restore, and pulls the
 * watermark editor's data into clg on GetFromControls.
 */
using System;
using System.Windows;
using Utils.Localization;
using System.Windows.Controls;
using System.Windows.Media;
using Action = System.Action;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for MultiplePagesPerSheet-PickerControl.xaml
    /// </summary>
    public partial class MultiplePagesPerSheet_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// The combo box items carry these values as tags. The mode itself is never stored; it is
        /// derived from clg's enabled and bookletMode flags.
        /// </summary>
        public enum Mode
        {
            Disabled = 0,
            CustomCollage = 1,
            Booklet = 2,
        }

        #region Fields
            /// <summary>
            /// This is the live object used by the properties, TpObj and serialization. The
            /// reference is readonly, so Restore must copy values into it with Assign rather than
            /// replace it, and bindings keep pointing at the same instance.
            /// </summary>
            public readonly Tp_PagesCollage clg = new Tp_PagesCollage();
            /// <summary>
            /// Holds the snapshot taken on Save, which Restore copies back into clg so edits can be
            /// rolled back.
            /// </summary>
            private readonly Tp_PagesCollage _s_clg = new Tp_PagesCollage();
        #endregion
        #region Properties
            #region Public
                public Mode CollageMode
                {
                    get
                    {
                        // enabled is tested first, so a disabled collage reads as Disabled even if
                        // bookletMode was left true.
                        if (!clg.enabled)
                            return Mode.Disabled;
                        if (clg.bookletMode)
                            return Mode.Booklet;
                        return Mode.CustomCollage;
                    }
                    set
                    {
                        // Each branch sets both flags, so the getter reads back exactly the value
                        // assigned. For example, Booklet gives enabled=true and bookletMode=true
                        // and shows the binding selector. A value outside the three cases changes
                        // nothing but still raises the notification below.
                        switch (value)
                        {
                            case Mode.Disabled:
                                clg.enabled = false;
                                clg.bookletMode = false;
                                HideBooklet();
                                break;
                            case Mode.CustomCollage:
                                clg.enabled = true;
                                clg.bookletMode = false;
                                HideBooklet();
                                break;
                            case Mode.Booklet:
                                clg.enabled = true;
                                clg.bookletMode = true;
                                ShowBooklet();
                                break;
                        }
                        // A null property name reports that every property changed, so Title and
                        // all bound controls refresh together.
                        OnPropertyChanged(null);
                    }
                }

                public bool NextDocOnNewSheet
                {
                    get { return clg.startNextDocOnNewSheet; }
                    set { clg.startNextDocOnNewSheet = value; }
                }

                public int HorPagesOnTheSheet
                {
                    get { return clg.horPagesOnTheSheet; }
                    set { clg.horPagesOnTheSheet = value; }
                }

                public int VerPagesOnTheSheet
                {
                    get { return clg.verPagesOnTheSheet; }
                    set { clg.verPagesOnTheSheet = value; }
                }

                public decimal HorSpace
                {
                    get { return clg.horSpace; }
                    set { clg.horSpace = value; }
                }

                public decimal VerSpace
                {
                    get { return clg.verSpace; }
                    set { clg.verSpace = value; }
                }
                
                public Tp_PagesCollage.PageOrder PageOrder
                {
                    get { return clg.pageOrder; }
                    set { clg.pageOrder = value; }
                }
                
                public bool DrawFrameRect
                {
                    get { return clg.drawFrameRect; }
                    set { clg.drawFrameRect = value; }
                }

                public Color FrameRectColor
                {
                    // The colour is converted on every access between the unsigned integer stored
                    // in clg and a WPF Color.
                    get { return Func.ToColor(clg.frameRectColor); }
                    set { clg.frameRectColor = Func.ToUint(value); }
                }
                
                public Tp_PagesCollage.BookletBinding BookletBinding
                {
                    get { return clg.bookletBinding; }
                    set { clg.bookletBinding = value; }
                }
                
                public bool TextWatermarkEnabled
                {
                    // This flag is nested inside the watermark object, and GetFromControls
                    // overwrites it from the check box.
                    get { return clg.printTextWatermark.enabled; }
                    set { clg.printTextWatermark.enabled = value; }
                }
            #endregion
            #region Overrides
                public override Tp_Base TpObj
                {
                    get { return clg; }
                }

                public override string Title
                {
                    get
                    {
                        // For a custom collage with 2 pages across and 3 down, the result is the
                        // localized text followed by " (2 x 3)". The default branch is reached
                        // only by values outside the three modes.
                        switch (CollageMode)
                        {
                            default: return "";
                            case Mode.Disabled: return T._("Do not rearrange pages");
                            case Mode.CustomCollage:
                                return T._("Multiple pages per sheet") +
                                       $" ({HorPagesOnTheSheet} x {VerPagesOnTheSheet})";
                            case Mode.Booklet: return T._("Booklet printing");
                        }
                    }
                }

                public override bool IsDefault
                {
                    // Any enabled collage, grid or booklet, counts as non-default.
                    get { return CollageMode == Mode.Disabled; }
                }
            #endregion
        #endregion
        #region Constructors
            public MultiplePagesPerSheet_PickerControl()
            {
                InitializeComponent();

                // Each item stores its enum value in Tag, and the order of the Add calls sets the
                // order shown in each combo box.
                Mode_cbx.Items.Add(new ComboBoxItem {Content = T._("Do not rearrange pages"), Tag = Mode.Disabled});
                Mode_cbx.Items.Add(new ComboBoxItem {Content = T._("Multiple pages per sheet", "https://helpx.adobe.com/acrobat/kb/print-multiple-pages-per-sheet.html"), Tag = Mode.CustomCollage});
                Mode_cbx.Items.Add(new ComboBoxItem {Content = T._("Booklet printing", "https://helpx.adobe.com/acrobat/kb/print-booklets-acrobat-reader.html"), Tag = Mode.Booklet});
                BKLT_cbx.Items.Add(new ComboBoxItem { Content = T._("Left"), Tag = Tp_PagesCollage.BookletBinding.Left });
                BKLT_cbx.Items.Add(new ComboBoxItem { Content = T._("Right"), Tag = Tp_PagesCollage.BookletBinding.Right });
                BKLT_cbx.Items.Add(new ComboBoxItem { Content = T._("Top"), Tag = Tp_PagesCollage.BookletBinding.Top });
                PageOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("Horizontal"), Tag = Tp_PagesCollage.PageOrder.Horizontal });
                PageOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("Horizontal reversed"), Tag = Tp_PagesCollage.PageOrder.HorizontalReversed });
                PageOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("Vertical"), Tag = Tp_PagesCollage.PageOrder.Vertical });
                PageOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("Vertical reversed"), Tag = Tp_PagesCollage.PageOrder.VerticalReversed });
                Info1_ttp.ToolTip = T._("Use the remaining empty space on the sheet of paper to start the next document, or begin arranging it on a new sheet of paper");
                Info2_ttp.ToolTip = T._("Define the horizontal / vertical gaps between arranged pages. These gaps are set as a percentage of the sheet's longer side");
            }
        #endregion
        #region Actions
            #region Overrides
                public override void Deserialize ( IniFile ini, string section, string name )
                {
                    // When userData is an IniFile, it is read as dialog design settings. If
                    // ForOneDocument is set, the document-list block is hidden and its separator
                    // row is collapsed to zero height.
                    var confObj = userData as IniFile ;
                    if( confObj != null && confObj.GetBool( "DialogDesign" , "ForOneDocument" , false ) )
                    {
                        DocumentListMode_grd.Visibility = Visibility.Hidden ;
                        Delim1_row.Height = new GridLength ( 0 ) ;
                    }

                    // Without an INI file, clg keeps its current values.
                    if( ini != null )
                        clg.Get( ini , section , name ) ;
                    // Assigning the mode to itself reruns the setter, so control visibility and
                    // change notifications follow the flags just loaded.
                    CollageMode = CollageMode;

                    // This runs after the mode is reapplied, so the parent shows a Title that
                    // matches the loaded settings.
                    if( parent != null )
                        parent.Text = Title ;
                }

                public override void Serialize ( IniFile ini, string section, string name )
                {
                    // Writes clg's current values under the given section and name.
                    clg.Set( ini, section, name ) ;
                }

                public override void UpdateData(ActualData ad)
                {
                    switch(ad)
                    {
                            default:
                                return;
                            case ActualData.Save:
                                // The snapshot is taken first. The watermark editor then receives
                                // the current watermark with a new Tp_TextWatermark as its second
                                // argument. Finally a full notification makes the bound controls
                                // show clg.
                                _s_clg.Assign(clg);
                                Watermark_wmr.RefreshData ( clg.printTextWatermark, new Tp_TextWatermark() );
                                OnPropertyChanged(null);
                                break;
                            case ActualData.Restore:
                                // Restore copies the snapshot back and raises no change
                                // notification here.
                                clg.Assign(_s_clg);
                                break;
                            case ActualData.GetFromControls:
                                // The watermark comes from its own editor rather than a binding,
                                // so it must be pulled in explicitly; an unset check box counts as
                                // disabled.
                                clg.printTextWatermark = Watermark_wmr.Data;
                                clg.printTextWatermark.enabled = AddTextWatermark_cbx.IsChecked.GetValueOrDefault();
                                break;
                        }
                }
            #endregion

            /// <summary>
            /// Shows the grid size spinners and the page order controls, restores the 5-unit gap
            /// row, and hides the booklet binding selector.
            /// </summary>
            void HideBooklet ()
            {
                POTS_txt.Visibility = Visibility.Visible;
                POTS_X_spn.Visibility = Visibility.Visible;
                POTS_Y_spn.Visibility = Visibility.Visible;
                PageOrder_txt.Visibility = Visibility.Visible;
                PageOrder_cbx.Visibility = Visibility.Visible;
                Gap1_row.Height = new GridLength(5);
                BKLT_txt.Visibility = Visibility.Hidden;
                BKLT_cbx.Visibility = Visibility.Hidden;
            }

            /// <summary>
            /// Booklet layout has no grid size or page order to choose, so those controls are
            /// hidden, their gap row is collapsed, and the binding selector is shown instead.
            /// </summary>
            void ShowBooklet ()
            {
                POTS_txt.Visibility = Visibility.Hidden;
                POTS_X_spn.Visibility = Visibility.Hidden;
                POTS_Y_spn.Visibility = Visibility.Hidden;
                PageOrder_txt.Visibility = Visibility.Hidden;
                PageOrder_cbx.Visibility = Visibility.Hidden;
                Gap1_row.Height = new GridLength(0);
                BKLT_txt.Visibility = Visibility.Visible;
                BKLT_cbx.Visibility = Visibility.Visible;
            }
        #endregion
    }
}
