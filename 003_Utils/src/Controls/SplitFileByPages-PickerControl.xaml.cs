/*
 * Lets the user choose how a document is split (by page count, bookmarks, keyword, barcode or
 * blank pages) and keeps that choice in a Tp_SplitFileByPages. Deserialize loads data from an ini
 * section and mirrors the stored barcode ids into the barcode combobox selection, and Serialize
 * writes data back. UpdateData copies data into the _s_data snapshot on Save and back on Restore,
 * while GetFromControls pulls the combobox selection into data. Title builds a one-line summary
 * from the selected mode item, and IsDefault compares data with the default taken from userData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Utils.Localization;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for SplitFileByPages_PickerControl.xaml
	/// </summary>
	public partial class SplitFileByPages_PickerControl : CustomDialogPickerBase
	{
		public SplitFileByPages_PickerControl()
		{
			InitializeComponent();

			// Pairs each SplitMode with its localized label; each pair becomes a ComboBoxItem
			// whose Tag holds the mode, which Title later reads back.
			new List<Tuple<SplitMode, string>>
			{
				new Tuple<SplitMode, string>(SplitMode.ByPages,      T._("Pages", "TaskNiki_SplitFiles.SplitMode")),
				new Tuple<SplitMode, string>(SplitMode.ByBookmarks,  T._("Bookmarks", "TaskNiki_SplitFiles.SplitMode")),
				new Tuple<SplitMode, string>(SplitMode.ByKeyword,    T._("Keyword", "TaskNiki_SplitFiles.SplitMode")),
				new Tuple<SplitMode, string>(SplitMode.ByBarcode,    T._("Barcode", "TaskNiki_SplitFiles.SplitMode")),
				new Tuple<SplitMode, string>(SplitMode.ByBlankPages, T._("Blank pages", "TaskNiki_SplitFiles.SplitMode"))
			}.ForEach(x => SelectSplitMode_cbx.Items.Add(new ComboBoxItem { Content = x.Item2, Tag = x.Item1 }));

			// Maps display names to integer ids, each a distinct power of two; these ids are what
			// data.enabledBarcodeIds stores, and pp maps an id back to its name.
			Barcodes_cbx.ItemsSource = new Dictionary<string, object>
			{
				{ "Aztec",              1 },
				{ "Codabar",            2 },
				{ "Code 39",            4 },
				{ "Code 93",            8 },
				{ "Code 128",           16 },
				{ "Data matrix",        32 },
				{ "EAN 8",              64 },
				{ "EAN 13",             128 },
				{ "ITF",                256 },
				{ "Maxicode",           512 },
				{ "PDF 417",            1024 },
				{ "QR code",            2048 },
				{ "RSS 14",             4096 },
				{ "RSS expanded",       8192 },
				{ "UPC A",              16384 },
				{ "UPC E",              32768 },
				{ "UPC EAN extension",  65536 },
				{ "MSI",                131072 },
				{ "Plessey",            262144 },
				{ "IMB",                524288 },
				{ "Pharma code",        1048576 },
			};
		}

		/// <summary>
		/// data is the live settings object behind TpObj and the public properties; _s_data holds
		/// the copy taken on Save so Restore can return to it.
		/// </summary>
		private readonly Tp_SplitFileByPages data = new Tp_SplitFileByPages();
		private readonly Tp_SplitFileByPages _s_data = new Tp_SplitFileByPages();

		/// <summary>
		/// Filled from userData in Deserialize; while it is null IsDefault reports true.
		/// </summary>
		private Tp_SplitFileByPages defaultSplitData;

		public SplitMode Mode   { get { return data.mode; } set { data.mode = value; } }

		public int SplitStep    { get { return data.splitStep; } set { data.splitStep = value; } }

		public string Keyword   { get { return data.keyword; } set { data.keyword = value; } }

		/// <summary>
		/// Converts between the array kept in data and a List; null passes through unchanged both
		/// ways, and the getter returns a new list on each call, so editing that list does not
		/// change data.
		/// </summary>
		public List<int> SelectedBarcodes { get { return data.enabledBarcodeIds != null ? data.enabledBarcodeIds.ToList() : null; } set { data.enabledBarcodeIds = value != null ? value.ToArray() : null; } }

		public override Tp_Base TpObj           { get { return data; } }
		
		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (ini != null)
			{
				data.Get(ini, section, name);

				// Select Barcodes combobox items

				var selItems = new Dictionary<string, object>();

				// A null id array selects nothing.
				var selItemIds = data.enabledBarcodeIds == null ? new List<int>() : data.enabledBarcodeIds.ToList();

				// A name is selected only if its id is among the stored ids, e.g. stored ids {2,
				// 2048} select "Codabar" and "QR code"; stored ids missing from the table are
				// ignored.
				foreach (var kv in Barcodes_cbx.ItemsSource) { if (kv.Value is int i) if (selItemIds.Contains(i)) selItems[kv.Key] = kv.Value; }

				Barcodes_cbx.SelectedItems = selItems;
			}

			// Runs even when ini is null, so the default can be picked up without loading
			// settings.
			if (userData is Tp_SplitFileByPages _ud) defaultSplitData = _ud;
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
						// After copying, the panel for the saved mode is shown and a null property
						// name raises change notification for every bound property.
						_s_data.Assign(data);
						RefreshView(data.mode);
						OnPropertyChanged(null);
					}
					break;

				case ActualData.Restore:
					{
						data.Assign(_s_data);
					}
					break;

				case ActualData.GetFromControls:
					{
						SelectedBarcodes = GetSelectedBarcodes();
					}
					break;
			}
		}

		private List<int> GetSelectedBarcodes()
		{
			var selItemIds = new List<int>();
			// With no selection an empty list is returned and data is set only by the caller;
			// otherwise the ids of all selected entries are collected in selection order.
			if (!Barcodes_cbx.SelectedItems.IsNullOrEmpty())
			{
				foreach (var kv in Barcodes_cbx.SelectedItems) { if (kv.Value is int i) selItemIds.Add(i); }

				SelectedBarcodes = selItemIds;
			}
			return selItemIds;
		}

		public override string Title
		{
			get
			{
				var item = SelectSplitMode_cbx.SelectedItem as ComboBoxItem;

				// Falls back to "?" when nothing is selected or the item's Tag is not a SplitMode.
				if (item == null || item.Content == null || !(item.Tag is SplitMode mode)) return "?";

				var main_s = $"{item.Content}";

				// Bookmarks and blank-pages modes show only the label; ByPages with SplitStep 5
				// gives "Pages: 5", and ByKeyword wraps the keyword in quotes.
				switch (mode)
				{
					case SplitMode.ByPages: { main_s = $"{item.Content}: {SplitStep}"; } break;

					case SplitMode.ByKeyword: { main_s = $"{item.Content}: \"{Keyword}\""; } break;

					// Lists barcode names from the stored ids, e.g. {16, 2048} gives "Barcode:
					// Code 128, QR code" once the trailing comma is trimmed; a null or empty list
					// shows "All".
					case SplitMode.ByBarcode:
					{
						var sel = SelectedBarcodes;
						main_s = $"{item.Content}: ";
						if (sel.IsNullOrEmpty()) main_s += " All";
						else { foreach (var it in sel) { main_s += $" {pp(it)}," ; } main_s = main_s.TrimEnd(','); }
					} break;
				}

				return main_s;
			}

		}

		public override bool IsDefault
		{
			// Equals is called on the default object with data as the argument; with no default
			// known the answer is true.
			get { return defaultSplitData?.Equals(data) ?? true; }
		}

		private void SelectSplitMode_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (sender is ComboBox cb)
			{
				// Acts only when SelectedValue resolves to a SplitMode; any other value leaves the
				// panels as they were.
				if (cb.SelectedValue is SplitMode mode)
				{
					RefreshView(mode);
				}
			}
		}

		private void RefreshView(SplitMode mode)
		{
			// Every panel is hidden first so that at most one is visible after the switch; a mode
			// with no case leaves all hidden and Note_txt unchanged.
			ByPages_grd.Visibility = System.Windows.Visibility.Hidden;
			ByBookmarks_grd.Visibility = System.Windows.Visibility.Hidden;
			ByKeyword_grd.Visibility = System.Windows.Visibility.Hidden;
			ByBarcode_grd.Visibility = System.Windows.Visibility.Hidden;
			ByBlankPages_grd.Visibility = System.Windows.Visibility.Hidden;

			switch (mode)
			{
				case SplitMode.ByPages:
					ByPages_grd.Visibility = System.Windows.Visibility.Visible;
					Note_txt.Text = T._("Split the PDF into files with the specified number of pages. Available only when \"Multipage\" is set to \"Split into separate files\"", "msgs");
					break;

				case SplitMode.ByBookmarks:
					ByBookmarks_grd.Visibility = System.Windows.Visibility.Visible;
					Note_txt.Text = T._("Use bookmarks as split markers. Available only when \"Multipage\" is set to \"Split into separate files\"", "msgs");
					break;

				case SplitMode.ByKeyword:
					ByKeyword_grd.Visibility = System.Windows.Visibility.Visible;
					Note_txt.Text = T._("Use the specified word as a split marker. Enter one word. Available only when \"Multipage\" is set to \"Split into separate files\"", "msgs");
					break;

				case SplitMode.ByBarcode:
					ByBarcode_grd.Visibility = System.Windows.Visibility.Visible;
					Note_txt.Text = T._("Use barcodes of the selected types as split markers. Select one or more types. Available only when \"Multipage\" is set to \"Split into separate files\"", "msgs");
					break;

				case SplitMode.ByBlankPages:
					ByBlankPages_grd.Visibility = System.Windows.Visibility.Visible;
					Note_txt.Text = T._("Use blank pages as split markers. No additional settings are required. Available only when \"Multipage\" is set to \"Split into separate files\"", "msgs");
					break;
			}
		}

		string pp(int ival)
		{
			// Returns the display name for an id, or null when the id is not in the table, since
			// the default key/value pair has a null key.
			return Barcodes_cbx.ItemsSource.FirstOrDefault(x => x.Value is int i && i == ival).Key;
		}
	}
}
