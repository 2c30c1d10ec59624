using TaskProcessor.Communicator;
using Utils.Controls;
using Xunit;

namespace Utils.Tests
{
	// What the picker controls rest on, without loading a WPF type: the settings objects go through
	// a job INI the way the pickers' Serialize/Deserialize use them, and the item logic of PropertyItemList.
	public class PickerDataTests
	{
		[Fact]
		public void MarginsRoundTrip()
		{
			var ini = new IniFile();
			new Tp_Margins(1.5m, 2, 3, 4.25m).Set(ini, "CADLib", "PageMargins");
			var m = new Tp_Margins();
			m.Get(ini, "CADLib", "PageMargins");
			Assert.True(m.Equals(new Tp_Margins(1.5m, 2, 3, 4.25m)));
		}

		[Fact]
		public void AutoCropAndAutoRotateRoundTrip()
		{
			var ini = new IniFile();
			new Tp_AutoCrop { pageRange = "1-3", tolerance = 12.5m }.Set(ini, "AutoCrop");
			var crop = new Tp_AutoCrop();
			crop.Get(ini, "AutoCrop");
			Assert.Equal("1-3", crop.pageRange);
			Assert.Equal(12.5m, crop.tolerance);

			new Tp_AutoRotatePages { pageOrientation = PageOrientation.Landscape, rotationClockwise = false }.Set(ini, "AutoRotate", "");
			var rot = new Tp_AutoRotatePages();
			rot.Get(ini, "AutoRotate", "");
			Assert.True(rot.Equals(new Tp_AutoRotatePages { pageOrientation = PageOrientation.Landscape, rotationClockwise = false }));
		}

		[Fact]
		public void KeepOriginalFileDateTimeRoundTrip()
		{
			var ini = new IniFile();
			new Tp_KeepOriginalFileDateTime { enabled = true, dateTimeSource = Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime }.Set(ini, "Settings");
			var k = Tp_KeepOriginalFileDateTime.FromIni(ini, "Settings");
			Assert.True(k.enabled);
			Assert.Equal(Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime, k.dateTimeSource);
		}

		[Fact]
		public void PaperSizeRoundTrip()
		{
			var ini = new IniFile();
			new Paper.PD("Custom", 8.5m, 11m).SetToIni(ini, "TextRender", "PaperSize");
			var custom = Paper.PD.FromIni(ini, "TextRender", "PaperSize", "Default");
			Assert.Equal(Paper.Format.Custom, custom.format);
			Assert.Equal(11m, custom.inchY);

			new Paper.PD("A4").SetToIni(ini, "TextRender", "PaperSize");
			Assert.Equal(Paper.Format.A4, Paper.PD.FromIni(ini, "TextRender", "PaperSize", "Default").format);
			Assert.True(Paper.PD.FromIni(ini, "TextRender", "Missing", "Default").IsDefault());
		}

		[Fact]
		public void ItemListSavesChangedItemsAndClones()
		{
			var lst = new PropertyItemList();
			lst.Begin_SubGroup("Print", "Copies");
			var b = lst.AddBool(null, "Print", "Collate", "Collate", true, true);
			lst.AddInt(null, "Print", "Copies", "Copies", 3, 1);
			lst.End_SubGroup();
			lst.AddString("Print", "Print", "Printer", "Printer", "PDF", null);

			Assert.True(b.IsDefault);
			Assert.False(lst[1].IsDefault);
			Assert.Equal("Copies", lst[0].SubGroup1);
			Assert.Equal("Print", lst[1].GroupName);

			var ini = new IniFile();
			lst.ForEach(x => x.SaveToIni(ini));
			Assert.True(ini.GetBool("Print", "Collate", false));
			Assert.Equal(3, ini.GetInt("Print", "Copies", 0));
			Assert.Equal("PDF", ini.GetString("Print", "Printer", null));

			var copy = lst.Clone();
			((LongItem)copy[1]).Value = 7;
			Assert.Equal(3, ((LongItem)lst[1]).Value);

			Assert.True(lst.TryMoveItem(lst[0], lst[2]));
			Assert.Equal("Collate", lst[2].Name);
			lst.Add(lst[0].Clone());
			lst.RemoveDuplicates();
			Assert.Equal(3, lst.Count);
		}

		[Fact]
		public void DependentItemFollowsBool()
		{
			var lst = new PropertyItemList();
			var on = lst.AddBool(null, "ZPL", "AutoSize", "Auto size", false, false);
			var width = lst.AddFloat(null, "ZPL", "Width", "Width", 4, 4);
			on.AddDependencyItemInverted(width);
			Assert.True(width.Enabled);
			on.Condition = true;
			Assert.False(width.Enabled);
		}
	}
}
