using System.Linq;
using Utils.Controls;
using Xunit;

namespace Utils.Tests
{
	// the list logic behind the property grid; items whose code builds WPF objects (list boxes, pickers) can't load under Mono
	public class PropertyItemListTests
	{
		[Fact]
		public void ItemsSaveToIniAndComeBackByKind()
		{
			var lst = new PropertyItemList();
			// The arguments are group, section, name, label, value and default. The value differs
			// from the default here.
			var duplex = lst.AddBool("Print", "Settings", "Duplex", "Duplex", true, false);
			lst.AddInt("Print", "Settings", "Copies", "Copies", 3, 1);
			lst.AddString("Print", "Settings", "Printer", "Printer", "HP", null);
			lst.AddFloat("Page", "Page", "Scale", "Scale", 1.5m, 1m);
			lst.AddSeparator("Page");
			Assert.False(duplex.IsDefault);
			// A string item whose default is null counts as default.
			Assert.True(lst.TryGetItem("Settings", "Printer").IsDefault);

			var ini = new IniFile();
			foreach (var item in lst.Where(i => !(i is SeparatorItem))) item.SaveToIni(ini);
			// The kind comes back from the stored value: ints as LongItem, floats as DecimalItem.
			var back = PropertyItemList.FromIniFile(ini);
			Assert.Equal(new[] { "Copies", "Duplex", "Printer", "Scale" }, back.Select(i => i.Name));   // names sorted within each section
			Assert.True(((BoolItem)back[1]).Condition);
			Assert.Equal(3, ((LongItem)back[0]).Value);
			Assert.Equal("HP", ((StringItem)back[2]).Text);
			Assert.Equal(1.5m, ((DecimalItem)back[3]).Value);
			// An empty INI gives null rather than an empty list.
			Assert.Null(PropertyItemList.FromIniFile(new IniFile()));
		}

		[Fact]
		public void ListEditing()
		{
			var lst = new PropertyItemList();
			var a = lst.AddInt("G1", "S", "A", "A", 1);
			var b = lst.AddInt("G1", "S", "B", "B", 2);
			lst.AddInt("G2", "S", "C", "C", 3);
			lst.AddInt("G2", "S", "A", "A again", 4);
			// Items count as duplicates by section and name. The first one is kept and the "A
			// again" from G2 is dropped.
			lst.RemoveDuplicates();
			Assert.Equal(new[] { "A", "B", "C" }, lst.Select(i => i.Name));
			// The first item is placed after the second.
			Assert.True(lst.TryMoveItem(a, b));
			Assert.Equal(new[] { "B", "A", "C" }, lst.Select(i => i.Name));
			Assert.False(lst.TryMoveItem(a, a));
			// The clone is deep, so changing the copy leaves the original untouched.
			var copy = lst.Clone();
			((LongItem)copy[1]).Value = 9;
			Assert.Equal(1, ((LongItem)lst[1]).Value);
			lst.RemoveGroups("G1");
			Assert.Equal(new[] { "C" }, lst.Select(i => i.Name));
			// The item to replace is found by section and name.
			Assert.True(lst.TryReplaceItem("S", "C", copy[1]));
			Assert.Equal(9, ((LongItem)lst[0]).Value);
		}

		[Fact]
		public void DependentItemFollowsBool()
		{
			var lst = new PropertyItemList();
			var on = lst.AddBool(null, "ZPL", "AutoSize", "Auto size", false, false);
			var width = lst.AddFloat(null, "ZPL", "Width", "Width", 4, 4);
			// Inverted: the width stays enabled only while AutoSize is off.
			on.AddDependencyItemInverted(width);
			Assert.True(width.Enabled);
			on.Condition = true;
			Assert.False(width.Enabled);
		}
	}
}
