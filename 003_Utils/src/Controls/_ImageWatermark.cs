/*
 * A picker control that edits image watermark settings in a Tp_ImageWatermark: image path or
 * embedded bytes, background color, alignment and offsets, rotation, size, z-order, page selection
 * and opacity. Most properties forward straight to the data object, so bindings edit it directly,
 * while AsIs and AllPages are UI-only flags derived from it when UpdateData(Save) runs.
 * Deserialize takes either a (data, defaults) pair from userData or reads the ini section, and
 * Serialize writes "all" for a blank page range. GetFromControls pulls text boxes and radio
 * buttons back into the object, reading the image file when embedding is on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using TaskProcessor.Communicator;

using Utils.Localization;

namespace Utils.Controls {
	public partial class ImageWatermark_PickerControl: CustomDialogPickerBase {
		public string ImagePath {
			get { return data.imagePath; }
			set { data.imagePath = value; }
		}

		public string PageRange {
			get { return data.pageRange; }
			set { data.pageRange = value; }
		}

		public SolidColorBrush BackgroundColor {
			get => data.backgroundColor.ToSolidColorBrush();
			// Only the brush's Color is stored, so other brush settings such as its Opacity are
			// not kept.
			set => data.backgroundColor = value.Color.ToUint();
		}

		public Position AlignX {
			get { return data.horPos; }
			set { data.horPos = value; }
		}
		public Position AlignY {
			get { return data.verPos; }
			set { data.verPos = value; }
		}

		public decimal OffsetX {
			get { return data.horOffset; }
			set { data.horOffset = value; }
		}
		public decimal OffsetY {
			get { return data.verOffset; }
			set { data.verOffset = value; }
		}

		public int RotationAngle {
			get { return data.rotationAngle; }
			set { data.rotationAngle = value; }
		}

		public bool AsIs { get; set; }
		public decimal ImageSizePercent {
			get { return data.imageSizePercent; }
			set { data.imageSizePercent = value; }
		}
		public bool ZOrderForeground {
			get { return data.zOrderForeground; }
			set { data.zOrderForeground = value; }
		}

		public bool AllPages { get; set; }
		public PageRangeSelection PageRangeSelection {
			get { return data.pageRangeSelection; }
			set { data.pageRangeSelection = value; }
		}

		public bool SetOpacity {
			get { return data.setOpacity; }
			set { data.setOpacity = value; }
		}
		public int ImageOpacity {
			get { return data.opacity; }
			set { data.opacity = value; }
		}

		public bool EmbedImage {
			get { return data.embedImage; }
			set { data.embedImage = value; }
		}
		public System.Collections.Generic.IList<byte> EmbeddedImageData {
			get { return data.embeddedImageData; }
			// ToArray copies the incoming list into a new array; null clears the embedded bytes.
			set { data.embeddedImageData = value != null ? value.ToArray() : null; }
		}

		public override Tp_Base TpObj => data;

		#region actual data
		/// <summary>
		/// data is the live object, _s_data the Save/Restore snapshot, and defaultData the
		/// IsDefault baseline, null until a pair arrives in userData.
		/// </summary>
		private readonly Tp_ImageWatermark data = new Tp_ImageWatermark();
		private readonly Tp_ImageWatermark _s_data = new Tp_ImageWatermark();
		private Tp_ImageWatermark defaultData;

		public ImageWatermark_PickerControl() {
			InitializeComponent();

			// Each pair supplies the localized display text as Content and the position value as
			// Tag.
			LocalizedEnums.GetNamesOf_HorizontalPosition_T().ForEach(x => AlignX_cbx.Items.Add(
				new ComboBoxItem { Content = x.Item1, Tag = x.Item2 }
			));
			LocalizedEnums.GetNamesOf_VerticalPosition_T().ForEach(x => AlignY_cbx.Items.Add(
				new ComboBoxItem { Content = x.Item1, Tag = x.Item2 }
			));
			ZOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("In the foreground"), Tag = true  });
			ZOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("In the background"), Tag = false });
			PageRangeSelection_cbx.Items.Add(new ComboBoxItem { Content = T._("All" ), Tag = PageRangeSelection.All  });
			PageRangeSelection_cbx.Items.Add(new ComboBoxItem { Content = T._("Even"), Tag = PageRangeSelection.Even });
			PageRangeSelection_cbx.Items.Add(new ComboBoxItem { Content = T._("Odd" ), Tag = PageRangeSelection.Odd  });

			// Before the file dialog opens, MaxWidth is pinned to the current rendered width so a
			// longer chosen path cannot widen the edit box.
			ImagePath_edt.OnFileButtonClick_Hook1 += () => { // when extended file dlg displayed
				BeforeOpenModalDialog();
				ImagePath_edt.MaxWidth = ImagePath_edt.ActualWidth;
			};
			ImagePath_edt.OnFileButtonClick_Hook2 += res => {
				AfterCloseModalDialog();
				parent.FastPopupOpen();
			};
		}

		public override void Deserialize(IniFile ini, string section, string name) {
			// A pair copies Item1 into data and keeps a reference to Item2 as the baseline;
			// otherwise the section is read with an empty key, ignoring name.
			if (userData is Pair<Tp_ImageWatermark, Tp_ImageWatermark>) { // data set restoration from a file, and default values from memory
				var d = (Pair<Tp_ImageWatermark, Tp_ImageWatermark>) userData;
				data.Assign(d.Item1);
				defaultData = d.Item2;
			} else if (ini != null) { // nothing passed, so it is a sysdefault
				data.Get(ini, section, "");
			}
		}
		public override void Serialize(IniFile ini, string section, string name) {
			if ((data.pageRange ?? "").Trim().IsEmpty())
				data.pageRange = "all";
			data.Set(ini, section, name);
		}

		/// <summary>
		/// Same mapping as on load elsewhere: "all" becomes empty so AllPages is true exactly when
		/// the range is empty.
		/// </summary>
		private void SetAllPages() {
			if (data.pageRange == "all")
				data.pageRange = "";
			AllPages = data.pageRange.IsNullOrEmpty();
		}
		/// <summary>
		/// -1 marks "as is" size; the spinner then shows 3.0 so unchecking AsIs starts from that
		/// value.
		/// </summary>
		private void SetImageSizePercent() {
			AsIs = data.imageSizePercent == -1;
			ImageSizePercent_spn.Value = ImageSizePercent == -1 ? 3.0m : ImageSizePercent;
		}
		public override void UpdateData(ActualData ad) {
			switch (ad) {
				// The snapshot is taken before SetAllPages may rewrite "all" to empty in data;
				// OnPropertyChanged(null) then refreshes every binding.
				case ActualData.Save:    _s_data.Assign(data); SetImageSizePercent(); SetAllPages(); AxisGridXY_cntl.UpdateThumbPosition(); OnPropertyChanged(null); break;
				case ActualData.Restore: data.Assign(_s_data); break;
				case ActualData.GetFromControls:
					ImagePath = ImagePath_edt.Text.Trim();
					EmbedImage = EmbedImage_cbx.IsChecked.GetValueOrDefault();
					if (EmbedImage) {
						try {
							// If the file cannot be read, embedding is switched off and the bytes
							// cleared instead of the exception propagating.
							EmbeddedImageData = LongFile.ReadAllBytes(ImagePath_edt.Text);
						} catch {
							EmbeddedImageData = null;
							EmbedImage = false;
						}
					} else {
						EmbeddedImageData = null;
					}

					// An undetermined AsIs radio counts as checked, storing -1.
					ImageSizePercent = AsIs_rbt.IsChecked.GetValueOrDefault(true) ? -1 : ImageSizePercent_spn.Value;

					if (AllPages) {
						PageRange = "all";
					} else {
						PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
					}
					break;
			}
		}

		public override string Title {
			get {
				string title;
				// The title text returned through out is not used; incomplete data shows the
				// configure prompt.
				if (!data.IsDataFilledIn(out title))
					return T._("Click here to configure…");

				// For example an embedded "C:\img\logo.png" shows "logo.png" plus its byte size in
				// short form.
				if (data.embedImage && !data.embeddedImageData.IsNullOrEmpty())
					return string.Format(T._("Embedded image \"{0}\". {1}"), LongPath.GetFileName(data.imagePath), LanguageExtension.ByteSize2ShortString(data.embeddedImageData.Length));
				return data.imagePath;
			}
		}
		/// <summary>
		/// Placeholder color while data is incomplete, null to keep the normal color otherwise.
		/// </summary>
		public override Brush TitleColor {
			get {
				string title;
				if (!data.IsDataFilledIn(out title))
					return PropertyGrid.PlaceholderValueColor;
				return null;
			}
		}
		public override bool  IsDefault => defaultData?.Equals(data) ?? true;
		#endregion
	}
}
