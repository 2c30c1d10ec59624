using System;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	// "Minimize file size" of PDF output: MinSize and how images are recompressed (RasterImageEncoding, MaxResolution, ImageQuality).
	public partial class PdfSaveSettings_PickerControl : CustomDialogPickerBase
	{
		private bool minSize;
		private Pdf_SaveSettings.ImageEncoding encoding = Pdf_SaveSettings.ImageEncoding.Jpeg;
		private int maxResolution = 200, imageQuality = 75;
		private Tuple<bool, Pdf_SaveSettings.ImageEncoding, int, int> _s_data;

		public PdfSaveSettings_PickerControl()
		{
			InitializeComponent();
			MinSize_cbx.Content = T._("Minimize file size");
			Encoding_txt.Text = T._("Image encoding");
			MaxResolution_txt.Text = T._("Max resolution");
			Quality_txt.Text = T._("Image quality");
			foreach (Pdf_SaveSettings.ImageEncoding e in Enum.GetValues(typeof(Pdf_SaveSettings.ImageEncoding)))
				Encoding_cbx.Items.Add(e);
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			// userData supplies the starting encoding, resolution and quality, but not MinSize,
			// which comes only from the ini.
			if (userData is Pdf_SaveSettings pss)
			{
				encoding = pss.RasterImageEncoding;
				maxResolution = pss.MaxResolution;
				imageQuality = pss.ImageQuality;
			}
			if (ini != null)
			{
				minSize = ini.GetBool(section, "MinSize", false);
				// The ini keys are fixed names within the section.
				encoding = (Pdf_SaveSettings.ImageEncoding)ini.GetInt(section, "RasterImageEncoding", (int)encoding);
				maxResolution = ini.GetInt(section, "MaxResolution", maxResolution);
				imageQuality = ini.GetInt(section, "ImageQuality", imageQuality);
			}
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			ini.SetBool(section, "MinSize", minSize);
			ini.SetInt(section, "RasterImageEncoding", (int)encoding);
			ini.SetInt(section, "MaxResolution", maxResolution);
			ini.SetInt(section, "ImageQuality", imageQuality);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					_s_data = Tuple.Create(minSize, encoding, maxResolution, imageQuality);
					MinSize_cbx.IsChecked = minSize;
					Encoding_cbx.SelectedItem = encoding;
					MaxResolution_spn.Value = maxResolution;
					Quality_spn.Value = imageQuality;
					break;
				case ActualData.Restore:
					(minSize, encoding, maxResolution, imageQuality) = (_s_data.Item1, _s_data.Item2, _s_data.Item3, _s_data.Item4);
					break;
				case ActualData.GetFromControls:
					minSize = MinSize_cbx.IsChecked == true;
					// With no selection, the previous encoding is kept.
					if (Encoding_cbx.SelectedItem is Pdf_SaveSettings.ImageEncoding e)
						encoding = e;
					maxResolution = (int)MaxResolution_spn.Value;
					imageQuality = (int)Quality_spn.Value;
					break;
			}
		}

		/// <summary>
		/// Example: "Yes, Jpeg, 200 dpi, quality 75%".
		/// </summary>
		public override string Title => minSize ? string.Format(T._("Yes, {0}, {1} dpi, quality {2}%"), encoding, maxResolution, imageQuality) : T._("No");
		/// <summary>
		/// Only MinSize decides this. The image settings are ignored while it is off.
		/// </summary>
		public override bool IsDefault => !minSize;
	}
}
