/*
 * Edits a text watermark held in a Tp_TextWatermark (text, font, colors, alignment, offsets,
 * units, rotation and layering), each exposed as a property over data. Font properties create
 * data.font on first write and read from TextWatermarkDefaults or fixed values while it is null.
 * Deserialize loads from ini and redraws the alignment buttons, and UpdateData copies data into
 * _s_data on Save and back on Restore. The alignment buttons carry their state in Tag, which
 * Align_btn_Click turns into horPos and verPos. TextWatermarkPickerFontWeight_Converter rebuilds a
 * watermark from the control's properties and returns bold when it differs from DefaultWatermark.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using Utils.Controls.Primitives;
using Utils.Localization;
using TaskProcessor.Tasks;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for TextWatermark_PickerControl.xaml
	/// </summary>
	public partial class TextWatermark_PickerControl : CustomDialogPickerBase
	{
		public TextWatermark_PickerControl()
		{
			InitializeComponent();
		}

		private readonly Tp_TextWatermark data = new Tp_TextWatermark();
		private readonly Tp_TextWatermark _s_data = new Tp_TextWatermark();

		public override Tp_Base TpObj
		{
			get { return data; }
		}

		/// <summary>
		/// Reads the text held by MultipleTextSplit.overwrittenText first and falls back to
		/// data.template; the setter writes only to overwrittenText.
		/// </summary>
		public string Text
		{
			get { return MultipleTextSplit.overwrittenText ?? data.template; }
			set
			{
                MultipleTextSplit.overwrittenText = value;
			}
		}
		public string Family
		{
			get { return data.font != null ? data.font.family : Func.DefaultFont.FamilyName; }
			set
			{
				// Setting any font field creates the Tp_Font when missing; from then on getters
				// read data.font instead of the defaults.
				data.font = data.font ?? new Tp_Font();
				data.font.family = value;
			}
		}
		public double Size
		{
			// Kept within 4 to 200 on both read and write, e.g. setting 300 stores 200; the
			// default size passes through the same clamp.
			get { return Negotiate.Clamp(data.font != null ? data.font.size : (double)TextWatermarkDefaults.fontSize, 4, 200); }
			set
			{
				data.font = data.font ?? new Tp_Font();
				data.font.size = Negotiate.Clamp(value, 4, 200);
			}
		}

		public SizeUnit SizeUnit
		{
			get { return data.font != null ? data.font.sizeUnit : SizeUnit.Px; }
			set
			{
				data.font = data.font ?? new Tp_Font();
				data.font.sizeUnit = value;
			}
		}

		public bool Bold
		{
			get { return data.font != null ? data.font.GetBold() : TextWatermarkDefaults.fontBold; }
			set
			{
				data.font = data.font ?? new Tp_Font();
				data.font.SetBold(value);
			}
		}

		public bool Italic
		{
			get { return data.font != null ? data.font.italic : false; }
			set
			{
				data.font = data.font ?? new Tp_Font();
				data.font.italic = value;
			}
		}

		public bool Underline
		{
			get { return data.font != null ? data.font.underline : false; }
			set
			{
				data.font = data.font ?? new Tp_Font();
				data.font.underline = value;
			}
		}

		public Color TextColor
		{
			// Colors are stored as uint in data and converted to a WPF Color on each access.
			get { return Func.ToWpfColor(data.font != null ? data.font.color : TextWatermarkDefaults.fontColor); }
			set
			{
				data.font = data.font ?? new Tp_Font();
				data.font.color = Func.ToUint(value);
			}
		}

		public Color BackgroundColor
		{
			get { return Func.ToWpfColor(data.backgroundColor); }
			set { data.backgroundColor = Func.ToUint(value); }
		}

		public HorPos AlignX
		{
			get { return data.horPos; }
			set { data.horPos = value; }
		}

		public VerPos AlignY
		{
			get { return data.verPos; }
			set { data.verPos = value; }
		}

		public double OffsetX
		{
			get { return data.horOffset; }
			set { data.horOffset = value; }
		}

		public double OffsetY
		{
			get { return data.verOffset; }
			set { data.verOffset = value; }
		}

		public WatermarkUnits Unit
		{
			get { return data.units; }
			set { data.units = value; }
		}

		public bool IgnoreHardMarginsOnPage
		{
			get { return data.ignoreHardMarginsOnPage; }
			set { data.ignoreHardMarginsOnPage = value; }
		}

		public bool TextWrap // TextWrap (Word wrap)
		{
			get { return data.textWrap; }
			set { data.textWrap = value; }
		}

		public double RotationAngle
		{
			get { return data.rotationAngle; }
			set { data.rotationAngle = value; }
		}

		public bool ZOrderForeground
		{
			get { return data.zOrderForeground; }
			set { data.zOrderForeground = value; }
		}

		/// <summary>
		/// Taken from userData in Deserialize; while it is null IsDefault is true and the converter
		/// returns normal weight.
		/// </summary>
		private Tp_TextWatermark defaultWatermark;
		public Tp_TextWatermark DefaultWatermark { get { return defaultWatermark; } }

		private bool isDataValid = true;
		public bool IsDataValid { get { return isDataValid; } set { isDataValid = value; } }

		/// <summary>
		/// True only while UpdateView is rewriting the button Tags.
		/// </summary>
		private bool updatingView = false;
		public bool UpdatingView { get { return updatingView; } }

		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (ini != null)
			{
				data.Get(ini, section, name);
				// Redraws the buttons so they match the loaded horPos and verPos.
				UpdateView();
			}

			// Runs even when ini is null, so the default is still recorded.
			if (userData is Tp_TextWatermark _ud) defaultWatermark = _ud;
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			data.Set(ini, section, name);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					{
						_s_data.Assign(data);
					}
					break;

				case ActualData.Restore:
					{
						// Restore redraws the buttons because the positions may have changed; Save
						// changes nothing visible.
						data.Assign(_s_data);
						UpdateView();
					}
					break;
			}
		}

		public override string Title
		{
			get
			{
				// Returns the single-line text in quotes, or null when it is empty.
				string main_s = MultipleTextSplit.SingleLineText;

				return string.IsNullOrEmpty(main_s) ? null : $"\"{main_s}\"";
			}
		}

		public string Tooltip
		{
			get
			{
				string main_s = MultipleTextSplit.SingleLineText;
				string addon_s = string.IsNullOrEmpty(main_s) ? $"({T._("empty string")})" : "";
				// Only empty text gets a tooltip: Title is then null, so the result is a space
				// followed by the localized "(empty string)"; non-empty text gives null.
				return string.IsNullOrEmpty(main_s) ? $"{Title} {addon_s}" : null;
			}
		}

		public override bool IsDefault
		{
			get { return defaultWatermark?.Equals(data) ?? true; }
		}
			   
		private void UpdateView()
		{
			// Does nothing before the control is loaded, so settings loaded earlier do not mark
			// any buttons.
			if (!IsLoaded || data == null) return;

			updatingView = true;

			// Rather dull but safe method...
			foreach (var b in new Button[] { Left_btn, Center_btn, Right_btn, Top_btn, VercCenter_btn, Bottom_btn }) b.Tag = null;

			// After all Tags are cleared, one button per axis is marked with TrueString according
			// to the stored positions.
			switch (data.horPos)
			{
				case HorPos.Left:   { Left_btn.Tag   = Boolean.TrueString; } break;
				case HorPos.Center: { Center_btn.Tag = Boolean.TrueString; } break;
				case HorPos.Right:  { Right_btn.Tag  = Boolean.TrueString; } break;
			}

			switch (data.verPos)
			{
				case VerPos.Top:    { Top_btn.Tag        = Boolean.TrueString; } break;
				case VerPos.Center: { VercCenter_btn.Tag = Boolean.TrueString; } break;
				case VerPos.Bottom: { Bottom_btn.Tag     = Boolean.TrueString; } break;
			}

			updatingView = false;
		}

		private void Align_btn_Click(object sender, RoutedEventArgs e)
		{
			var clickedBtn = sender as Button;

			// Rather dull but safe method...
			foreach (var b in new Button[] { Left_btn, Center_btn, Right_btn, Top_btn, VercCenter_btn, Bottom_btn })
				b.Tag = b == clickedBtn && b.Tag as string == null ? Boolean.TrueString : null;

			// The click loop marks only the clicked button, and only if it was unmarked, clearing
			// all others on both axes; clicking Left thus sets horPos to Left and leaves verPos
			// alone, while clicking a marked button unmarks everything and changes neither
			// position.
			if (Left_btn.Tag    as string == Boolean.TrueString) data.horPos = HorPos.Left;
			if (Center_btn.Tag  as string == Boolean.TrueString) data.horPos = HorPos.Center;
			if (Right_btn.Tag   as string == Boolean.TrueString) data.horPos = HorPos.Right;
			if (Top_btn.Tag     as string == Boolean.TrueString) data.verPos = VerPos.Top;
			if (VercCenter_btn.Tag as string == Boolean.TrueString) data.verPos = VerPos.Center;
			if (Bottom_btn.Tag  as string == Boolean.TrueString) data.verPos = VerPos.Bottom;
		}
    }


	public class TextWatermarkPickerFontWeight_Converter : IMultiValueConverter
	{
		public object Convert(object[] values, Type TargetType, object parameter, CultureInfo culture)
		{
			// Works only with exactly 18 bound values and uses only values[16] as a TextBlock; any
			// other input yields normal weight.
			if (values.Length == 18)
			{
				if (values[16] is TextBlock _tb) // some textblock
				{
					// The picker is found once by walking visual ancestors and cached in the
					// TextBlock's Tag, so later conversions skip the search.
					if (_tb.Tag == null) // lookup for picker control
					{
						var _p = Func.FindVisualAncestor(_tb, x => x is TextWatermark_PickerControl) as TextWatermark_PickerControl;

						if (_p != null) _tb.Tag = _p;
					}

					if (_tb.Tag is TextWatermark_PickerControl _ctrl && _ctrl.DefaultWatermark != null) // everything is fine. Let's continue
					{
						// For printing defaults, sizeUnit is copied from the default, so a
						// differing unit alone does not count as a change.
						var current = new Tp_Font
						{
							family = _ctrl.Family,
							size = _ctrl.Size,
							sizeUnit = _ctrl.DefaultWatermark.forPrinting ? _ctrl.DefaultWatermark.font.sizeUnit : _ctrl.SizeUnit, // ignore size unit when calculating font equivalence
							italic = _ctrl.Italic,
							underline = _ctrl.Underline,
							color = Func.ToUint(_ctrl.TextColor)
						};

						current.SetBold(_ctrl.Bold);

						var df = _ctrl.DefaultWatermark;

						// enabled and forPrinting are copied from the default, so only the
						// user-editable fields can make the two differ.
						var curentWatermark = new Tp_TextWatermark
						{
							enabled = _ctrl.DefaultWatermark.enabled,
							template = _ctrl.Text,
							font = current,
							backgroundColor = Func.ToUint(_ctrl.BackgroundColor),
							horPos = _ctrl.AlignX,
							verPos = _ctrl.AlignY,
							horOffset = _ctrl.OffsetX,
							verOffset = _ctrl.OffsetY,
							units = _ctrl.Unit,
							ignoreHardMarginsOnPage = _ctrl.IgnoreHardMarginsOnPage,
							textWrap = _ctrl.TextWrap,
							rotationAngle = _ctrl.RotationAngle,
							zOrderForeground = _ctrl.ZOrderForeground,
							forPrinting = _ctrl.DefaultWatermark.forPrinting
						};

						// Bold weight marks a watermark whose current settings differ from the
						// default.
						if (!df.Equals(curentWatermark))
						{
							return FontWeights.Bold;
						}
					}
				}
			}

			return FontWeights.Normal;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
