/*
 * A picker control that edits grayscale page-conversion settings held in a Tp_GrayscalePages
 * object: a page range, a mono or 8-bit gray pixel type, and dithering. Deserialize loads the
 * object from an ini section and turns a stored "all" range into an empty string so AllPages can
 * be derived from emptiness. Serialize turns a blank range back into "all" before writing.
 * UpdateData snapshots and restores the object through a second copy, and reads the range text
 * box. Title and IsDefault report the current state, the latter against a baseline passed in
 * userData.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using TaskProcessor.Communicator;

using Utils.Gfx;
using Utils.Localization;

namespace Utils.Controls {
	public partial class GrayscalePages_PickerControl: CustomDialogPickerBase {
		public bool AllPages { get; set; }

		public string PageRange {
			get { return grayscaleData.pageRange; }
			set { grayscaleData.pageRange = value; }
		}

		/// <summary>
		/// Grayscale and Mono are two views of the one pixelType field: any type other than MONO
		/// counts as grayscale, and setting either flag to false selects the other type (Grayscale
		/// = false gives MONO, Mono = false gives GRAY_8).
		/// </summary>
		public bool Grayscale {
			get { return grayscaleData.pixelType != PixelType.MONO; }
			set { grayscaleData.pixelType = (PixelType) (value ? PixelType.GRAY_8 : PixelType.MONO); }
		}
		public bool Mono {
			get { return grayscaleData.pixelType == PixelType.MONO; }
			set { grayscaleData.pixelType = (PixelType) (value ? PixelType.MONO : PixelType.GRAY_8); }
		}

		public bool Dithering {
			get { return grayscaleData.dithering; }
			set { grayscaleData.dithering = value; }
		}

		#region actual data
		/// <summary>
		/// The live object edited by the bound properties; _s_grayscaleData holds the snapshot
		/// taken on Save and copied back on Restore.
		/// </summary>
		public readonly Tp_GrayscalePages grayscaleData = new Tp_GrayscalePages();
		public readonly Tp_GrayscalePages _s_grayscaleData = new Tp_GrayscalePages();
		/// <summary>
		/// Baseline for IsDefault; it stays null unless Deserialize receives a Tp_GrayscalePages in
		/// userData.
		/// </summary>
		private Tp_GrayscalePages defaultGrayscaleData;

		public GrayscalePages_PickerControl() {
			InitializeComponent();
		}

		public override void Deserialize(IniFile ini, string section, string name) {
			if (ini != null)
				grayscaleData.Get(ini, section, name);

			if (userData is Tp_GrayscalePages)
				defaultGrayscaleData = (Tp_GrayscalePages) userData;

			// In memory "all" is kept as an empty range so AllPages reflects it; Serialize writes
			// "all" again.
			if (grayscaleData.pageRange == "all")
				grayscaleData.pageRange = "";
			AllPages = grayscaleData.pageRange.IsNullOrEmpty();
		}
		public override void Serialize(IniFile ini, string section, string name) {
			if (string.IsNullOrWhiteSpace(grayscaleData.pageRange))
				grayscaleData.pageRange = "all";
			grayscaleData.Set(ini, section, name);
		}

		public override void UpdateData(ActualData ad) {
			switch (ad) {
				case ActualData.Save:    _s_grayscaleData.Assign(grayscaleData); break;
				case ActualData.Restore: grayscaleData.Assign(_s_grayscaleData); break;
				case ActualData.GetFromControls:
					// A checked AllPages, or a range box that is blank after trimming, both store
					// "all"; otherwise the trimmed text is kept, so " 1-3 " becomes "1-3".
					if (AllPages)
						PageRange = "all";
					else
						PageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();
					break;
			}
		}

		/// <summary>
		/// An empty range is shown as the localized "All"; any other range, including a literal
		/// "all", is shown as stored.
		/// </summary>
		public override string Title => T._("Page range:") + " " + (grayscaleData.pageRange.IsNullOrEmpty() ? T._("All") : grayscaleData.pageRange);
		/// <summary>
		/// With no baseline object, the control always reports itself as default.
		/// </summary>
		public override bool    IsDefault => defaultGrayscaleData?.Equals(grayscaleData) ?? true;

		public override Tp_Base TpObj => grayscaleData;
		#endregion
	}
}
