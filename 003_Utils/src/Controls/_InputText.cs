/*
 * A picker control for one labelled text value whose Data object arrives through userData. Data
 * carries its own SetToIni callback, so Serialize leaves the writing to whoever built it, and Save
 * and Restore work on clones.
 */
using System;
using Utils.Localization;

namespace Utils.Controls {
	public partial class InputText_PickerControl: CustomDialogPickerBase {
		public class Data {
			public string label;
			public string text;

			/// <summary>
			/// Called with the data, the ini and the section only; the key name is left to the
			/// callback.
			/// </summary>
			public Action<Data, IniFile, string> SetToIni;

			/// <summary>
			/// Shallow copy that shares the same SetToIni delegate.
			/// </summary>
			public Data Clone() {
				return new Data {
					label  = label,
					text   = text,
					SetToIni = SetToIni,
				};
			}
		}

		public  Data data;
		public  string Label => data.label;
		public  string Text { get { return data.text; } set { data.text = value; } }

		#region actual data
		public  Data   _s_data;

		public InputText_PickerControl(): base() {
			InitializeComponent();
		}

		public override void Deserialize(IniFile ini, string section, string name) {
			// The ini is not read; if userData is not a Data, the current data is kept.
			var d = userData as Data;
			if (d != null)
				data = d;
		}
		public override void Serialize(IniFile ini, string section, string name) {
			data.SetToIni(data, ini, section);
		}

		public override void UpdateData(ActualData ad) {
			switch (ad) {
				case ActualData.Save:    _s_data = data.Clone(); OnPropertyChanged(null); break;
				case ActualData.Restore: data = _s_data.Clone(); break;
			}
		}

		public override string Title => data.text;
		#endregion
	}
}
