/*
 * Edits an ordered list of print watermarks (text, image and barcode) as rows of a property grid.
 * A private IniFile, currentSettings, is the working copy: each watermark lives in a section named
 * EditOper_<position>_<ProcId>. GetWatermarks builds the grid from these sections, ToIni writes
 * the grid back, and the Tp_WatermarkList is re-read from them. Adding, moving and deleting rows
 * rewrite or renumber the sections so that positions run 1..n in grid order, and Serialize moves
 * every section under the caller's section name into the target ini.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	public partial class WatermarkList_PickerControl : CustomDialogPickerBase
	{
		public override Tp_Base TpObj { get { return this.wml; } }

		private readonly IniFile currentSettings = new IniFile();
		private readonly Tp_WatermarkList wml = new Tp_WatermarkList();
		/// <summary>
		/// Snapshot of wml used by Save and Restore.
		/// </summary>
		private readonly Tp_WatermarkList _s_wml = new Tp_WatermarkList();

		public WatermarkList_PickerControl() : base()
		{
			InitializeComponent();
			this.Loaded += (s, e) => {
				// Fixes the grid's width to its first laid-out width, so later rows do not widen
				// or narrow it.
				this.EditOper_pg.Width = this.EditOper_pg.ActualWidth;
			};
		}

		public override void Deserialize(IniFile ini = null, string section = null, string name = null)
		{
			// A TaskInvoker passed in userData is kept for the barcode pickers built in
			// GetWatermarks.
			if (this.userData is TaskInvoker tpc)
			{
				this.tpc = tpc;
			}

			if (ini != null)
			{
				this.wml.Get(ini, section, name);
				// Copies the loaded list into the working copy with no section prefix; the grid
				// below is built from that copy, so without an ini it shows whatever the copy
				// already holds.
				this.wml.Set(this.currentSettings, null);
			}

			this.EditOper_pg.FromList(GetWatermarks(this.currentSettings));
		}

		TaskInvoker tpc;

		public override void Serialize(IniFile ini, string section = null, string name = null)
		{
			// Old EditOper_ sections are removed first, so rows deleted from the grid are not
			// written out again by ToIni.
			this.DeleteAllOpers();
			this.EditOper_pg.ToIni(this.currentSettings);
			this.wml.Get(this.currentSettings, null);
			var sections = this.currentSettings.EnumSections();
			if (sections != null)
			{
				foreach (var item in sections)
				{
					// Every section gets the caller's section as a prefix: EditOper_1_AddBarcode
					// under section "Print" becomes "Print.EditOper_1_AddBarcode".
					this.currentSettings.RenameSection(item, section + "." + item);
				}
			}

			ini.Add(this.currentSettings, true);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					this._s_wml.Assign(this.wml);
					// The working copy is rebuilt from wml, so rows edited since the last save
					// give way to the saved list.
					this.currentSettings.Clear();
					this.wml.Set(this.currentSettings, null);
					{
						var list2 = this.GetWatermarks(this.currentSettings);
						if (list2.IsNullOrEmpty())
						{
							this.EditOper_pg.Clear();
						}
						else
						{
							this.EditOper_pg.FromList(list2);
						}
						break;
					}
				case ActualData.Restore:
					// Only wml is rolled back; the grid and the working copy keep their rows until
					// the next Save rebuilds them.
					this.wml.Assign(this._s_wml);
					break;
				case ActualData.GetFromControls:
					this.wml.Get(this.currentSettings, null);
					// After wml is re-read, the parent is asked to refresh its display.
					this.parent.RefreshGUI();
					break;
			}
		}

		private void AddNew_btn_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button button)
			{
				e.Handled = true;
				// A left click on the add button becomes a synthetic right-button MouseUp on the
				// same button, so its context menu opens as it would on a right click.
				MouseButtonEventArgs args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
				{
					RoutedEvent = Mouse.MouseUpEvent,
					Source = sender
				};
				InputManager.Current.ProcessInput(args);
			}
		}

		private void DeleteAllOpers()
		{
			this.currentSettings.EnumSections("EditOper_")?.ForEach(x =>
			{
				this.currentSettings.RemoveSection(x);
			});
		}

		private void AddNew(ProcId pid)
		{
			// The grid is written out before renumbering, so current row edits are kept.
			this.DeleteAllOpers();
			this.EditOper_pg.ToIni(this.currentSettings);

			int curOperNum = 1;
			var editOpers = this.currentSettings.EnumSections("EditOper_");
			if (editOpers != null)
			{
				this.SortEditOpersByOperNumber(editOpers);
				for (int i = 0; i < editOpers.Count; i++)
				{
					// Keeps the ProcId part after the second underscore and renumbers by sorted
					// position: EditOper_2_AddBarcode and EditOper_5_AddTextWatermark become
					// EditOper_1_AddBarcode and EditOper_2_AddTextWatermark, and the new row then
					// gets number 3.
					var name = editOpers[i].Substring(editOpers[i].IndexOfNth("_", 2) + 1);
					this.currentSettings.RenameSection(editOpers[i], $"EditOper_{i + 1}_{name}");
				}

				curOperNum = editOpers.Count + 1;
			}

			switch (pid)
			{
				case ProcId.AddTextWatermark:
					// New watermarks are created with forPrinting set and are stored as the last
					// section.
					var twmpc1 = new Tp_TextWatermark() { forPrinting = true };
					twmpc1.Set(this.currentSettings, $"EditOper_{curOperNum}_{ProcId.AddTextWatermark}", "");
					break;
				case ProcId.AddImageWatermark:
					var twmpc2 = new Tp_ImageWatermark() { forPrinting = true };
					twmpc2.Set(this.currentSettings, $"EditOper_{curOperNum}_{ProcId.AddImageWatermark}", "");
					break;
				case ProcId.AddBarcode:
					var twmpc3 = new Tp_BarcodeWatermark() { forPrinting = true };
					twmpc3.Set(this.currentSettings, $"EditOper_{curOperNum}_{ProcId.AddBarcode}", "");
					break;
			}

			this.EditOper_pg.FromList(this.GetWatermarks(this.currentSettings));
			// The grid is rebuilt from all sections, and the new last row is selected.
			this.EditOper_pg.SelectLastRow();
		}

		private PropertyItemList GetWatermarks(IniFile from)
		{
			var list = new PropertyItemList();
			var editOpers = from.EnumSections("EditOper_");
			if (editOpers == null)
			{
				return list;
			}

			this.SortEditOpersByOperNumber(editOpers);
			foreach (var item in editOpers)
			{
				try
				{
					// The suffix of the section name chooses the picker kind; a suffix that is not
					// a known ProcId, or a section whose reading throws, is skipped without an
					// error.
					if (EditOperationsHelper.TryGetProcId(
						item.Substring(item.IndexOfNth("_", 2) + 1),
						out var pin))
					{
						switch (pin)
						{
							case ProcId.AddImageWatermark:
								{
									var twmpc2 = Tp_ImageWatermark.FromIni(from, item);
									list.AddImageWatermarkPicker("", item, "", T._("Image watermark"), twmpc2, null);
									break;
								}
							case ProcId.AddTextWatermark:
								{
									var twpc1 = Tp_TextWatermark.FromIni(from, item);
									var wmrc1 = (list.AddTextWatermarkPicker("", item, "", T._("Text watermark"), twpc1, null)
										.Dialog as TextWatermark_PickerControl);
									// Text watermarks get extra list-numbering macros; each inner
									// tuple pairs a localized caption with its macro key.
									wmrc1.AdditionalMacros = new List<Tuple<string, object>>() {
										null,
										new Tuple<string, object>(T._("Numbering for Lists"), new Tuple<string, object>[] {
											new Tuple<string, object>(T._("Total pages in the List"), "TotalPages"),
											new Tuple<string, object>(T._("Consecutive page number in the List"), "ConsecutivePageNo"),
											null,
											new Tuple<string, object>(T._("Current List number"), "SetNo"),
											new Tuple<string, object>(T._("Total number of Lists"), "SetNumber"),
										}),
									};
									break;
								}
							case ProcId.AddBarcode:
								// The barcode picker is given the whole ini, the section name and
								// the stored TaskInvoker.
								list.AddBarcodeWatermarkPicker("", item, T._("Barcode watermark"), from, null, null, this.tpc);
								break;
						}
					}
				}
				catch { }
			}
			return list;
		}

		private void AddNew_TextWatermark_Click(object sender, RoutedEventArgs e)
		{
			this.AddNew(ProcId.AddTextWatermark);
		}

		private void AddNew_ImageWatermark_Click(object sender, RoutedEventArgs e)
		{
			this.AddNew(ProcId.AddImageWatermark);
		}

		private void AddNew_BarcodeWatermark_Click(object sender, RoutedEventArgs e)
		{
			this.AddNew(ProcId.AddBarcode);
		}

		private void MoveUp_Click(object sender, RoutedEventArgs e)
		{
			if (this.EditOper_pg.TryGetSelectedRow(out var ib, out var ls))
			{
				int index = ls.IndexOf(ib);
				// Nothing happens for the first row or for a row not found in the list (index -1).
				if (index > 0)
				{
					ls.Remove(ib);
					ls.Insert(index - 1, ib);

					// After the move, the grid is rebuilt, the moved row is selected again and the
					// sections are renumbered to the new order.
					this.EditOper_pg.FromList(ls);
					this.EditOper_pg.SelectRow(ib);
					this.SynchronizeWithCurrentSettings(ls);
				}
			}
		}

		private void MoveDown_Click(object sender, RoutedEventArgs e)
		{
			if (this.EditOper_pg.TryGetSelectedRow(out var ib, out var ls))
			{
				int index = ls.IndexOf(ib);
				if (index != -1 && index < ls.Count - 1)
				{
					ls.Remove(ib);
					ls.Insert(index + 1, ib);

					this.EditOper_pg.FromList(ls);
					this.EditOper_pg.SelectRow(ib);
					this.SynchronizeWithCurrentSettings(ls);
				}
			}
		}

		private void DeleteOper_btn_Click(object sender, RoutedEventArgs e)
		{
			this.DeleteSelectedRow();
		}

		private void SelectedRow_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				if (this.DeleteSelectedRow())
				{
					// When the last row is gone, focus goes to the grid itself; the key is marked
					// handled only when a row was deleted.
					if (this.EditOper_pg.DataGrid.Items.Count == 0)
					{
						this.EditOper_pg.DataGrid.Focus();
					}
					e.Handled = true;
				}
			}
		}

		private bool DeleteSelectedRow()
		{
			if (this.EditOper_pg.TryDeleteSelectedRow(out var ib))
			{
				// The row's section is dropped from the working copy as well, keeping it in step
				// with the grid.
				this.currentSettings.RemoveSection(ib.Section);
				return true;
			}
			return false;
		}

		private void SortEditOpersByOperNumber(List<string> editOpers)
		{
			try
			{
				editOpers.Sort((a, b) =>
				{
					// Each name's number sits between its first two underscores, such as 12 in
					// EditOper_12_AddBarcode, so sections sort by number (10 after 9) rather than
					// as text; a number that cannot be parsed ends the sort without an error.
					int aNum = int.Parse(a.Between("_", "_", StringComparison.InvariantCulture));
					int bNum = int.Parse(b.Between("_", "_", StringComparison.InvariantCulture));
					return aNum - bNum;
				});
			}
			catch { }
		}

		private void SynchronizeWithCurrentSettings(List<ItemBase> list)
		{
			this.DeleteAllOpers();
			for (int i = 0; i < list.Count; i++)
			{
				// Renames each row's section to its 1-based position before ToIni writes it, so
				// the order in the ini matches the grid.
				var name = list[i].Section.Substring(list[i].Section.IndexOfNth("_", 2) + 1);
				list[i].Section = $"EditOper_{i + 1}_{name}";
			}
			this.EditOper_pg.ToIni(this.currentSettings);
		}

		public override bool IsDefault
		{
			get
			{
				return this.wml.IsEmpty();
			}
		}

		public override string Title
		{
			get
			{
				if (!this.wml.IsEmpty())
				{
					// Shows how many entries wml.list holds, but only when the list is not empty.
					return string.Format(T._("{0} watermark(s)"), this.wml.list.Count);
				}
				else
				{
					return T._("Set up watermark here...");
				}
			}
		}

		public override Brush TitleColor
		{
			get
			{
				if (!this.wml.IsEmpty())
				{
					// Returns a null brush when watermarks exist and gray for the placeholder
					// text.
					return null;
				}
				return Brushes.Gray;
			}
		}
	}
}
