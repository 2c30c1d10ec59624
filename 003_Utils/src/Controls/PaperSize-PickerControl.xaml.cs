using System;
using System.Linq;
using System.Windows;
using Utils.Localization;

namespace Utils.Controls
{
	// Paper size of a job: the default one, a standard format or a custom width x height (shown in Data.unit, kept in inches).
	public partial class PaperSize_PickerControl : CustomDialogPickerBase
	{
		public class Data
		{
			public Paper.PD paperSize;
			public Paper.PD defaultPaperSize;
			public Measurement.Unit unit;
			public bool showRadioBtn_Defalut;
		}

		private Paper.PD paper = new Paper.PD();
		private Paper.PD _s_paper;
		private Paper.PD defaultPaper;
		private Measurement.Unit unit = Measurement.Unit.Inch;

		public PaperSize_PickerControl()
		{
			InitializeComponent();
			foreach (var p in Paper.pd)
				Paper_cbx.Items.Add(p.name);
		}

		// How many units make an inch.
		private decimal PerInch => unit == Measurement.Unit.Millimeter ? 25.4m : unit == Measurement.Unit.Centimeter ? 2.54m : unit == Measurement.Unit.Point_72i ? 72m : 1m;

		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (userData is Data data)
			{
				// A copy is taken so that editing never changes the caller's Data.
				paper = data.paperSize?.Clone() ?? new Paper.PD();
				defaultPaper = data.defaultPaperSize;
				unit = data.unit;
				Default_rbt.Visibility = Default_txt.Visibility = data.showRadioBtn_Defalut ? Visibility.Visible : Visibility.Collapsed;
				Default_txt.Text = defaultPaper == null || defaultPaper.IsDefault() ? "" : defaultPaper.name;
			}
			// Values read from the ini override those from userData. "Default" is the fallback.
			if (ini != null)
				paper.GetFromIni(ini, section, name, "Default");
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			paper.SetToIni(ini, section, name);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					_s_paper = paper.Clone();
					Default_rbt.IsChecked = paper.IsDefault();
					Custom_rbt.IsChecked = paper.format == Paper.Format.Custom;
					Standard_rbt.IsChecked = !paper.IsDefault() && paper.format != Paper.Format.Custom;
					// A name not in Paper.pd leaves the combo with no selection.
					Paper_cbx.SelectedItem = Paper.pd.Any(x => x.name == paper.name) ? paper.name : null;
					Width_spn.FormatString = Height_spn.FormatString = "{0} " + Measurement.GetShortName(unit);
					// The spinners show 0 for every paper that is not custom.
					Width_spn.Value = paper.format == Paper.Format.Custom ? Math.Round(paper.inchX * PerInch, 2) : 0;
					Height_spn.Value = paper.format == Paper.Format.Custom ? Math.Round(paper.inchY * PerInch, 2) : 0;
					break;
				case ActualData.Restore:
					// If Save never ran, the current paper is kept.
					paper = _s_paper ?? paper;
					break;
				case ActualData.GetFromControls:
					// If no branch matches, e.g. Standard with nothing selected, the paper is left
					// unchanged.
					if (Default_rbt.IsChecked == true)
						paper.SetDefault();
					else if (Standard_rbt.IsChecked == true && Paper_cbx.SelectedItem is string pname)
						paper.Set(pname);
					else if (Custom_rbt.IsChecked == true)
						paper.Set("Custom", Width_spn.Value / PerInch, Height_spn.Value / PerInch);
					break;
			}
		}

		public override string Title
		{
			get
			{
				if (paper.IsDefault())
					return T._("Default") + (Default_txt.Text.IsNullOrEmpty() ? "" : " (" + Default_txt.Text + ")");
				if (paper.format == Paper.Format.Custom)
					return $"{Math.Round(paper.inchX * PerInch, 2)} x {Math.Round(paper.inchY * PerInch, 2)} {Measurement.GetShortName(unit)}";
				return paper.name;
			}
		}

		/// <summary>
		/// Without a default paper, every paper counts as default.
		/// </summary>
		public override bool IsDefault => defaultPaper == null || paper.Equals(defaultPaper);
	}
}
