/*
 * Lets the user pick a language and, optionally, a region. The choice is held as LangId, a
 * two-letter id, and FullId, a culture name such as "de-AT", or "" for the language's default
 * region. The constructor fills Language_cbx, and Deserialize reads the "Language" INI key with
 * '_' turned into '-'. UpdateData Save pushes LangId into the combo and rebuilds the region list
 * through FillRegions. GetFromControls reads both selections back, and Serialize writes FullId
 * with '-' turned into '_', or LangId when there is no region.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for LanguageSelector_PickerControl.xaml
	/// </summary>
	public partial class LanguageSelector_PickerControl : CustomDialogPickerBase
	{
		public string? LangId { get; set; }
		public string? FullId { get; set; }
		public string? defaultLangId;
		public string? defaultFullId;
		private string? _s_LangId;
		private string? _s_FullId;
		private bool firstLoaded;

		/// <summary>
		/// Takes the first two characters, so "pt-BR" gives "pt"; null, empty or one-character
		/// input is returned unchanged.
		/// </summary>
		private static string? GetShortId(string fullId)
		{
			return !fullId.IsNullOrEmpty() && fullId.Length >= 2
				? fullId.Substring(0, 2)
				: fullId;
		}

		public LanguageSelector_PickerControl()
		{
			InitializeComponent();
			try {
				List<Tuple<string,string,string>> langList = T.GetLanguages("Localization");
				foreach (var t in langList) {
					// Ids longer than two characters are labelled with the native name of the
					// culture built from their first two characters and tagged with that culture's
					// name; shorter ids use the tuple's third item as the label.
					if (t.Item1.Length > 2) {
						var culture = new CultureInfo(GetShortId(t.Item1));
						Language_cbx.Items.Add(new ComboBoxItem { Content = culture.NativeName.CapitalizeFirstLetter(), Tag = culture.Name });
					} else {
						Language_cbx.Items.Add(new ComboBoxItem { Content = t.Item3.CapitalizeFirstLetter(), Tag = t.Item1 });
					}
				}
			} catch {}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The handler is attached only on the first Loaded event, so later Loaded events add
			// no duplicate subscriptions.
			if (!firstLoaded) {
				firstLoaded = true;
				Language_cbx.SelectionChanged += Language_cbx_SelectionChanged;
			}
		}

		private void FillRegions()
		{
			// A region from another language is dropped, e.g. LangId "fr" with FullId "de-AT"
			// resets FullId to "".
			if (FullId is { Length: > 2 }
				&& !LangId.IsNullOrEmpty()
				&& LangId != FullId.Substring(0, 2))
				FullId = "";

			// FullId is set back to this value after the region list is rebuilt.
			string? prevFullId = FullId;
			Region_cbx.Items.Clear();
			// For "de", the specific culture is "de-DE", so the entry reads "Default (" plus that
			// region's native name ")".
			RegionInfo? ri = LangId.IsNullOrEmpty() ? null : new RegionInfo(CultureInfo.CreateSpecificCulture(new CultureInfo(LangId!).Name).Name);
			Region_cbx.Items.Add(new ComboBoxItem { Content = ri == null ? "Default" : "Default (" + ri.NativeName + ")", Tag = "" });
			Region_cbx.Items.Add(new Separator { Tag = "*" });
			if (LangId.IsNullOrEmpty()) {
				Region_cbx.SelectedValue = "";
				return;
			}
			// Matches by name prefix, so "en" picks "en-US", "en-GB" and so on.
			var cul = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Where(x => x.Name.StartsWith(LangId!)).ToList();

			if (!cul.IsNullOrEmpty()) {
				cul.Sort((a, b) => string.Compare(a.NativeName, b.NativeName));
				cul.ForEach(c => Region_cbx.Items.Add(new ComboBoxItem { Content = c.NativeName.CapitalizeFirstLetter(), Tag = c.Name }));
				FullId = prevFullId;
				// FullId null or of at most two characters selects the "Default" entry tagged "".
				Region_cbx.SelectedValue = (FullId?.Length ?? 0) <= 2 ? "" : FullId;
			}
		}

		private void Language_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e) => FillRegions();

		public override void Deserialize(IniFile ini, string section, string name)
		{
			// A string in userData sets the defaults: "de_AT" gives defaultLangId "de" and
			// defaultFullId "de-AT", while "de" gives "de" and "".
			if (userData is string defaultValue) {
				defaultFullId = defaultValue.Replace('_', '-');
				defaultLangId = GetShortId(defaultFullId);
				if (defaultFullId?.Length == 2)
					defaultFullId = "";
			}

			if (ini != null) {
				// A missing key falls back to "en", giving LangId "en" and FullId "".
				string value = ini.GetString(section, "Language", "en");
				FullId = value.Replace('_', '-');
				LangId = GetShortId(FullId);
				if (FullId?.Length == 2)
					FullId = "";
			}
		}

		/// <summary>
		/// The name argument is not used; "de-AT" is written as "de_AT", and an empty FullId writes
		/// LangId.
		/// </summary>
		public override void Serialize(IniFile ini, string section, string name) => ini.SetString(section, "Language", FullId.IsNullOrEmpty() ? LangId ! : FullId!.Replace('-', '_'));

		public override void UpdateData(ActualData ad)
		{
			switch (ad) {
			case ActualData.Save:
				_s_LangId = LangId;
				_s_FullId = FullId;
				Language_cbx.SelectedValue = LangId;
				FillRegions();
				OnPropertyChanged();
				break;
			case ActualData.Restore:
				LangId = _s_LangId;
				FullId = _s_FullId;
				break;
			case ActualData.GetFromControls:
				// A non-empty region sets both ids; otherwise a string language selection sets
				// LangId with FullId "", and with neither the ids stay unchanged.
				string? region = Region_cbx.SelectedValue as string;
				if (region != null && !region.IsEmpty()) {
					FullId  = region;
					LangId	= GetShortId(region);
				} else { 
					string? lang = Language_cbx.SelectedValue as string;
					if (lang != null) {
						FullId = "";
						LangId	= lang;
					}
				}
				break;
			}
		}

		public override string Title
		{
			get	{
				string? s = null;
				try {
					// FullId is preferred over LangId and shown as the culture's native name; if
					// CultureInfo throws, the raw id is returned, and "" when both ids are empty.
					s = !FullId.IsNullOrEmpty() ? FullId
						: !LangId.IsNullOrEmpty() ? LangId
						: null;
					if (!s.IsNullOrEmpty())
						return new CultureInfo(s!).NativeName.CapitalizeFirstLetter();
				} catch {}
				return s ?? "";
			}
		}
		
		/// <summary>
		/// Counts as default whenever either default id is null, which is the case when no userData
		/// string was given.
		/// </summary>
		public override	bool IsDefault => (defaultLangId == null || defaultFullId == null) || (defaultLangId == LangId && defaultFullId == FullId);
	}
}
