using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace Utils.Controls
{
	// A DataGrid of the items of a PropertyItemList: name and value editor per row.
	public partial class PropertyGrid : UserControl
	{
		// Color of a value shown while nothing is set.
		public static Brush PlaceholderValueColor => Brushes.Gray;

		private List<ItemBase> items = new List<ItemBase>();

		public DataGrid DataGrid => Grid_dg;
		public bool IsEmpty => items.Count == 0;

		public PropertyGrid()
		{
			InitializeComponent();
		}

		public void FromList(List<ItemBase> list)
		{
			// Keeps the caller's list, not a copy, so later deletes change that list too. A null
			// list gives an empty grid.
			items = list ?? new List<ItemBase>();
			// Clearing first forces a rebind. Assigning the same List again would not refresh the
			// grid, because List raises no change notifications.
			Grid_dg.ItemsSource = null;
			Grid_dg.ItemsSource = items;
		}

		// Takes back a copy made by ToList.
		public void FromListObj(object list)
		{
			// Any object that is not a List<ItemBase> gives an empty grid.
			FromList(list as List<ItemBase>);
		}

		// A copy of the items, to restore them with FromListObj.
		public object ToList()
		{
			// The returned list holds item.Clone results, not the grid's own items.
			var copy = new PropertyItemList();
			copy.AddRange(items);
			return copy.Clone();
		}

		public void FromIni(IniFile ini)
		{
			FromList(PropertyItemList.FromIniFile(ini));
		}

		public IniFile ToIni()
		{
			var ini = new IniFile();
			ToIni(ini);
			return ini;
		}

		public void ToIni(IniFile ini)
		{
			// An item still at its default is written only when SaveDefaultValueToo is set.
			foreach (var item in items)
				if (item.SaveDefaultValueToo || !item.IsDefault)
					item.SaveToIni(ini);
		}

		public void Clear()
		{
			FromList(null);
		}

		public void SelectRow(ItemBase item)
		{
			Grid_dg.SelectedItem = item;
			if (item != null)
				Grid_dg.ScrollIntoView(item);
		}

		public void SelectLastRow()
		{
			if (items.Count > 0)
				SelectRow(items[items.Count - 1]);
		}

		public bool TryGetSelectedRow(out ItemBase item, out List<ItemBase> list)
		{
			item = Grid_dg.SelectedItem as ItemBase;
			// This is the live list, not a copy.
			list = items;
			return item != null;
		}

		public bool TryDeleteSelectedRow(out ItemBase item)
		{
			if (!TryGetSelectedRow(out item, out _))
				return false;
			items.Remove(item);
			// Rebinds so the grid drops the removed row.
			FromList(items);
			return true;
		}
	}
}
