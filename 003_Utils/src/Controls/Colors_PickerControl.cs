/*
 * Implements a palette-based color picker dialog page. Loaded fills MainColors_grd with clickable
 * swatches from two fixed tables. When the parent loads, a copy of a color box resource is
 * embedded beside the parent's header content so the chosen color shows there. SelectedColor is
 * the single source of truth: the Red, Green, Blue and Alpha properties read and write it, and its
 * change callback refreshes listeners. The Save, Restore and GetFromControls steps of UpdateData
 * snapshot, revert or reapply it. Deserialize and Serialize move it to and from an IniFile in
 * either a 32-bit or a 64-bit packed form, selected by saveFormat.
 */
namespace Utils.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Controls;
    using Utils.Gfx;

    /// <summary>
    /// Interaction logic for Colors_PickerControl.xaml
    /// </summary>
    public partial class Colors_PickerControl : CustomDialogPickerBase
    {
        #region Fields 

        /// <summary>
        /// Found only when OnParentLoaded manages to embed the color box, so it stays null
        /// otherwise, and FillColorRectInTitle checks for that.
        /// </summary>
        private Rectangle ColorRectInTitle_rct;

        /// <summary>
        /// The main palette is Rows by Cols, so 6 × 8 = 48 cells, which matches the 48 entries of
        /// predefinedPalette exactly.
        /// </summary>
        const int Cols = 8, Rows = 6;

        /// <summary>
        /// Chosen by Deserialize and used by Serialize, so a value is written back in the same
        /// packed width it was read in.
        /// </summary>
        private PixelType saveFormat = PixelType.RGBA_32;

        private readonly uint[] predefinedPalette = new uint[]
        {
            0xFF_FF_80_80, 0xFF_FF_FF_80, 0xFF_80_FF_80, 0xFF_00_FF_80, 0xFF_80_FF_FF, 0xFF_00_80_FF, 0xFF_FF_80_C0, 0xFF_FF_80_FF, 
            0xFF_FF_00_00, 0xFF_FF_FF_00, 0xFF_80_FF_00, 0xFF_00_FF_40, 0xFF_00_FF_FF, 0xFF_00_80_C0, 0xFF_80_80_C0, 0xFF_FF_00_FF, 
            0xFF_80_40_40, 0xFF_FF_80_40, 0xFF_00_FF_00, 0xFF_00_80_80, 0xFF_00_40_80, 0xFF_80_80_FF, 0xFF_80_00_40, 0xFF_FF_00_80, 
            0xFF_80_00_00, 0xFF_FF_80_00, 0xFF_00_80_00, 0xFF_00_80_40, 0xFF_00_00_FF, 0xFF_00_00_A0, 0xFF_80_00_80, 0xFF_80_00_FF, 
            0xFF_40_00_00, 0xFF_80_40_00, 0xFF_00_40_00, 0xFF_00_40_40, 0xFF_00_00_80, 0xFF_00_00_40, 0xFF_40_00_40, 0xFF_40_00_80, 
            0xFF_00_00_00, 0xFF_80_80_00, 0xFF_80_80_40, 0xFF_80_80_80, 0xFF_40_80_80, 0xFF_C0_C0_C0, 0xFF_40_00_40, 0xFF_FF_FF_FF
        };

        /// <summary>
        /// The strip shown below the main palette, one entry per column. Each entry whose alpha is
        /// below 255 also gets a checkerboard cell under it.
        /// </summary>
        private readonly uint[] predefinedPalette1 = new uint[]
        {
            0xFF_00_00_00, 0xFF_28_28_28, 0xFF_50_50_50, 0xFF_78_78_78, 0xFF_A0_A0_A0, 0xFF_C8_C8_C8, 0xFF_FF_FF_FF, 0x00_FF_FF_FF
        };

        #endregion Fields 

        public Colors_PickerControl() 
        {
            // Runs once the hosting dialog has loaded, because it searches the parent's visual
            // tree, which does not exist yet during construction.
            OnParentLoaded = p => 
            {
                // embed color box
                if (Func.FindVisualChild(parent, x => (x as FrameworkElement)?.Name == "ToggleButtonDataGrid_grd") is Grid grd &&
                    grd.ColumnDefinitions.Count == 1
                    )
                {
                    // Only the first child is kept as the existing content. The grid is then
                    // rebuilt as an auto-sized color box column, a 5-pixel gap and a star column
                    // that takes the original content.
                    if (ColorBox_grd_Clone() is Grid grd3)
                    {
                        UIElement grd1 = grd.Children[0];
                        grd.ColumnDefinitions.Clear();
                        grd.Children.Clear();

                        grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                        grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(5) });
                        grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                        Grid.SetColumn(grd3, 0);
                        grd.Children.Add(grd3);
                        Grid.SetColumn(grd1, 2);
                        grd.Children.Add(grd1);

                        // Looks up the swatch inside the copy by its Tag, since the copy is a
                        // fresh element tree, and paints it with the current color straight away.
                        ColorRectInTitle_rct = Func.FindVisualChild(grd3, x => (x as Rectangle)?.Tag as string == "ColorRectInTitle") as Rectangle;
                        FillColorRectInTitle();
                    }
                }
            };
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, for example when the control is shown again. The
            // empty-columns check keeps the swatches from being added a second time.
            if (MainColors_grd.ColumnDefinitions.IsEmpty())
            {
                for (int i = 0; i < Cols; i++)
                {
                    MainColors_grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(19) });
                }
                for (int i = 0; i < Cols; i++)
                {
                    // Adds Cols (8) rows. Row index 6 (Cols - 2) is only 9 pixels high and serves
                    // as a gap between the 6 palette rows and the strip in row 7 (Rows + 1).
                    MainColors_grd.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(i == Cols - 2 ? 9 : 19) });
                }

                var bdr = Resources["BorderColorBrush"] as SolidColorBrush;

                // cnt walks predefinedPalette in row-major order: cell (row 2, col 3) takes entry
                // 2 × 8 + 3 = 19. The black fallback only applies to indexes past the table's end.
                int cnt = 0;
                for (int row = 0; row < Rows; row++)
                {
                    for (int col = 0; col < Cols; col++)
                    {
                        var r = new Rectangle() 
                        {
                            Fill = new SolidColorBrush(cnt >= predefinedPalette.Length ? Func.ToColor(0xFF_00_00_00) : Func.ToColor(predefinedPalette[cnt])), 
                            Stroke = bdr, 
                            Height = 16, 
                            Width = 16, Margin = new Thickness(3, 3, 0, 0) 
                        };
                        r.PreviewMouseDown += PaletteElement_PreviewMouseDown;
                        Grid.SetRow(r, row);
                        Grid.SetColumn(r, col);
                        MainColors_grd.Children.Add(r);
                        cnt++;
                    }
                }
                // Despite its name, row here indexes predefinedPalette1 and sets the column. All
                // eight strip cells go into grid row Rows + 1.
                for (int row = 0; row < Cols; row++)
                {
                    if (Rgb.GetAlpha8(predefinedPalette1[row]) < 255)
                    {
						// The checkerboard cell is added before the solid cell of the same
						// position, so the solid cell is drawn on top and receives clicks. Its
						// transparent fill lets the checkerboard show through. The checkerboard
						// cell itself has no click handler.
						Rectangle r1 = new Rectangle() 
						{
							Fill = new ImageBrush() 
								{ Stretch = Stretch.None, TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute, ImageSource = Resources["ChessBoardTile_drimg"] as DrawingImage }, 
							Stroke = bdr, 
							Height = 16, 
							Width = 16, Margin = new Thickness(3, 3, 0, 0) 
						};
						Grid.SetRow(r1, Rows + 1);
						Grid.SetColumn(r1, row);
						MainColors_grd.Children.Add(r1);
					}

                    var r = new Rectangle() 
					{ 
						Fill = new SolidColorBrush(Func.ToColor(predefinedPalette1[row])), 
						Stroke = bdr, 
						Height = 16, 
						Width = 16, Margin = new Thickness(3, 3, 0, 0) 
					};
                    r.PreviewMouseDown += PaletteElement_PreviewMouseDown;
                    Grid.SetRow(r, Rows + 1);
                    Grid.SetColumn(r, row);
                    MainColors_grd.Children.Add(r);
                }
                // When no button bar is shown there is no OK button, so clicking the preview of
                // the selected color commits with CloseDialog(true). Handled stops the click from
                // being processed further.
                SelectedColor_rct.PreviewMouseDown += (s, n) => 
                { 
                    if (ButtonBarVisibility != Visibility.Visible)
                    {
                        parent?.CloseDialog(true);
                        n.Handled = true;
                    }
                };
            }
        }

        #region Properties

        /// <summary>
        /// SelectedColorChangedCallback runs only when the stored value actually changes, which
        /// keeps the component setters below from triggering it again.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor),
            typeof(Color), typeof(Colors_PickerControl), new UIPropertyMetadata(Func.ToColor(0xFF_00_00_00), SelectedColorChangedCallback));

        public static readonly DependencyProperty DefaultColorProperty = DependencyProperty.Register(nameof(DefaultColor),
            typeof(Color), typeof(Colors_PickerControl), new UIPropertyMetadata(Func.ToColor(0xFF_00_00_00)));

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public Color DefaultColor
        {
            get { return (Color)GetValue(DefaultColorProperty); }
            set { SetValue(DefaultColorProperty, value); }
        }

        /// <summary>
        /// Each component setter rebuilds SelectedColor from the other three current components.
        /// For example, setting Green = 0x80 on (A 0xFF, R 0x10, G 0x20, B 0x30) stores (0xFF,
        /// 0x10, 0x80, 0x30).
        /// </summary>
        public byte Red { get { return SelectedColor.R; } set { SelectedColor = Color.FromArgb(Alpha, value, Green, Blue); } }
        public byte Green { get { return SelectedColor.G; } set { SelectedColor = Color.FromArgb(Alpha, Red, value, Blue); } }
        public byte Blue { get { return SelectedColor.B; } set { SelectedColor = Color.FromArgb(Alpha, Red, Green, value); } }
        public byte Alpha { get { return SelectedColor.A; } set { SelectedColor = Color.FromArgb(value, Red, Green, Blue); } }

        /// <summary>
        /// Snapshot taken on ActualData.Save and written back on ActualData.Restore.
        /// </summary>
        private Color _s_SelectedColor;

        public static readonly DependencyProperty HexColorProperty = DependencyProperty.Register(nameof(HexColor),
            typeof(string), typeof(Colors_PickerControl), new UIPropertyMetadata(string.Empty));

        public string HexColor
        {
            get { return (string)GetValue(HexColorProperty); }
            set { SetValue(HexColorProperty, value); }
        }

        public static readonly DependencyProperty ButtonBarVisibilityProperty = DependencyProperty.Register(nameof(ButtonBarVisibility),
            typeof(Visibility), typeof(Colors_PickerControl), new UIPropertyMetadata(Visibility.Visible));

        public Visibility ButtonBarVisibility
        {
            get { return (Visibility)GetValue(ButtonBarVisibilityProperty); }
            set { SetValue(ButtonBarVisibilityProperty, value); }
        }

		public static readonly DependencyProperty HexColorTextVisibilityProperty = DependencyProperty.Register(nameof(HexColorTextVisibility),
			typeof(Visibility), typeof(Colors_PickerControl), new UIPropertyMetadata(Visibility.Visible));

		public Visibility HexColorTextVisibility
		{
			get { return (Visibility)GetValue(HexColorTextVisibilityProperty); }
			set { SetValue(HexColorTextVisibilityProperty, value); }
		}

        #endregion Properties

        /// <summary>
        /// Only solid swatches are hooked to this handler, so the cast of Fill to SolidColorBrush
        /// matches every sender it receives. Without a button bar, one click both selects the color
        /// and closes the dialog as accepted.
        /// </summary>
        void PaletteElement_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle r)
            {
                SelectedColor = ((SolidColorBrush)r.Fill).Color;
                if (ButtonBarVisibility != Visibility.Visible)
                {
                    parent?.CloseDialog(true);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Each assignment writes a color equal to the current SelectedColor, so no further change
        /// callback fires. The final OnPropertyChanged call refreshes listeners of the component
        /// properties, which have no notifications of their own.
        /// </summary>
        void SetRGBA(Color color)
        {
            Red = color.R;
            Green = color.G;
            Blue = color.B;
            Alpha = color.A;
            OnPropertyChanged();
        }

        private static void SelectedColorChangedCallback(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is Colors_PickerControl c && e.NewValue is Color val)
            {
                c.SetRGBA(val);
            }
        }

		/// <summary>
		/// Packs red into the top byte and alpha into the lowest. For example, r 0x12, g 0x34, b
		/// 0x56, a 0xFF gives 0x123456FF.
		/// </summary>
		public static uint X_MakeRGBA_32(byte r, byte g, byte b, byte a)
		{
			return ((uint)r << 24) | ((uint)g << 16) | ((uint)b << 8) | a;
		}

        private Grid ColorBox_grd_Clone()
        {
            if (Resources["ColorBox_grd"] is Grid grd)
                return XamlReader.Parse(XamlWriter.Save(grd)) as Grid;
            return null;
        }

        #region Base overrides

        public override string Title 
        { 
			get 
			{ 
				// Formats the packed value as eight lowercase hex digits, so the example above
				// shows "#123456ff". With the hex text hidden there is no title.
				return HexColorTextVisibility == Visibility.Visible ? $"#{X_MakeRGBA_32(Red, Green, Blue, Alpha):x8}" : null; 
			}
		}

		public override bool IsDefault => SelectedColor == DefaultColor;

        public override void Deserialize(Utils.IniFile ini, string section, string name)
        {
			// userData, when it is a Triplet, takes precedence over the ini file and supplies the
			// selected color, the default color and the save format.
			if (userData is Triplet<uint, uint, PixelType> data)
			{
				SelectedColor = Func.ToColor(data.Item1);
				DefaultColor = Func.ToColor(data.Item2);
				saveFormat = data.Item3;
			}
			else if (ini != null) 
            {
				// A format other than the two handled below leaves both colors unchanged.
				saveFormat = (PixelType)ini.GetUInt(section, name, 0x8301_0408, (int)CustomDialogPickerComboBox.KeysForColor.PixelType);
				switch (saveFormat)
				{
					case PixelType.RGBA_32:
						SelectedColor = Func.ToColor(ini.GetUInt(section, name, 0xFF_00_00_00, (int)CustomDialogPickerComboBox.KeysForColor.SelectedColor));
						DefaultColor = Func.ToColor(ini.GetUInt(section, name, 0xFF_00_00_00, (int)CustomDialogPickerComboBox.KeysForColor.DefaultColor));
						break;
					case PixelType.RGBA_64:
						// The 64-bit value is narrowed through Rgb.RGBA64_2_RGBA32 before
						// conversion, so precision beyond 32 bits is not kept in the control.
						SelectedColor = Func.ToColor(Rgb.RGBA64_2_RGBA32(ini.GetULong(section, name, 0xFFFF_0000_0000_0000, (int)CustomDialogPickerComboBox.KeysForColor.SelectedColor)));
						DefaultColor = Func.ToColor(Rgb.RGBA64_2_RGBA32(ini.GetULong(section, name, 0xFFFF_0000_0000_0000, (int)CustomDialogPickerComboBox.KeysForColor.DefaultColor)));
						break;
				}
            }
        }

        public override void Serialize(Utils.IniFile ini, string section, string name)
        {
			// Only SelectedColor is written, under its KeysForColor key, as 8 hex digits for
			// RGBA_32 or 16 for RGBA_64. DefaultColor is not written.
			switch (saveFormat)
			{
				case PixelType.RGBA_32:
					ini.SetUInt(section, name, Func.ToUint(SelectedColor), (int)CustomDialogPickerComboBox.KeysForColor.SelectedColor, "{0:X8}");
					break;
				case PixelType.RGBA_64:
					ini.SetULong(section, name, Rgb.RGBA32_2_RGBA64(Func.ToUint(SelectedColor)), (int)CustomDialogPickerComboBox.KeysForColor.SelectedColor, "{0:X16}");
					break;
			}
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                // Besides taking the snapshot, this hides the parent's button bar when
                // ButtonBarVisibility says it is not visible.
                case ActualData.Save: 
                    _s_SelectedColor = SelectedColor;
                    if (ButtonBarVisibility != Visibility.Visible)
                        parent?.HideButtonBar();
                    RefreshTitle();
                    OnPropertyChanged();
                    break;
                case ActualData.Restore: 
                    SelectedColor = _s_SelectedColor;
                    RefreshTitle();
                    break;
                case ActualData.GetFromControls: 
                    // Rebuilds the color from its four components and repaints the title swatch.
                    SelectedColor = Color.FromArgb(Alpha, Red, Green, Blue);
                    RefreshTitle();
                    break;
            }
        }
        #endregion Base overrides

        public void RefreshTitle()
        {
            FillColorRectInTitle();
        }

        /// <summary>
        /// A new brush is assigned on each refresh, so the swatch always shows the current
        /// SelectedColor.
        /// </summary>
        private void FillColorRectInTitle()
        {
            if (ColorRectInTitle_rct != null)
                ColorRectInTitle_rct.Fill = new SolidColorBrush(SelectedColor);
        }
    }
}
