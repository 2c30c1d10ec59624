using System;
using System.Linq;
using System.Reflection;
using TaskProcessor.Communicator;
using Xunit;

namespace Utils.Tests
{
	public class PaperAndFormatSettingsTests
	{
		[Theory]
		[InlineData(210, 297, Measurement.Unit.Millimeter, Paper.Format.A4)]
		[InlineData(297, 210, Measurement.Unit.Millimeter, Paper.Format.A4)]
		[InlineData(8.5, 14, Measurement.Unit.Inch, Paper.Format.Legal)]
		[InlineData(5, 5, Measurement.Unit.Inch, Paper.Format.Custom)]
		public void PaperFormatBySize(double w, double h, Measurement.Unit unit, Paper.Format expected)
		{
			Assert.Equal(expected, Paper.GetPaperFormatBySize((decimal)w, (decimal)h, unit));
		}

		[Fact]
		public void PaperStringsAndIni()
		{
			Assert.Equal("Custom:8.5x4", Paper.MakeString(Paper.Format.Custom, 8.5m, 4m));
			decimal w = 0, h = 0;
			Assert.Equal(Paper.Format.Custom, Paper.ParseString("custom:8.5x4", ref w, ref h));
			Assert.Equal((8.5m, 4m), (w, h));
			Assert.Equal(Paper.Format.A3, Paper.ParseString("a3", ref w, ref h));
			// A zero size gives Unknown and sets the width to -1.
			Assert.Equal(Paper.Format.Unknown, Paper.ParseString("Custom:0x5", ref w, ref h));
			Assert.Equal(-1m, w);

			var ini = new IniFile();
			new Paper.PD("Custom", 5.5m, 7m).SetToIni(ini, "Print", "Paper");
			new Paper.PD(Paper.Format.Legal).SetToIni(ini, "Print", "Paper2");
			var custom = Paper.PD.FromIni(ini, "Print", "Paper", "A4");
			Assert.Equal((Paper.Format.Custom, 5.5m, 7m), (custom.format, custom.inchX, custom.inchY));
			Assert.Equal(Paper.Format.Legal, Paper.PD.FromIni(ini, "Print", "Paper2", "A4").format);
			// When the entry is missing, the default name is used.
			Assert.Equal(Paper.Format.A4, Paper.PD.FromIni(ini, "Print", "Missing", "A4").format);
		}

		// the time-stamp server goes to [Query] through TaskInvoker (tsa_*), not to the format's section
		static readonly string[] NotInSection = { "timeStampServerUrl", "basicAuthCredentials" };

		[Theory]
		[InlineData(typeof(Bmp_SaveSettings))]
		[InlineData(typeof(Csv_SaveSettings))]
		[InlineData(typeof(DocX_SaveSettings))]
		[InlineData(typeof(Dxf_SaveSettings))]
		[InlineData(typeof(Gif_SaveSettings))]
		[InlineData(typeof(Jpeg_SaveSettings))]
		[InlineData(typeof(Ods_SaveSettings))]
		[InlineData(typeof(Pdf_SaveSettings))]
		[InlineData(typeof(Png_SaveSettings))]
		[InlineData(typeof(Svg_SaveSettings))]
		[InlineData(typeof(Text_SaveSettings))]
		[InlineData(typeof(Tiff_SaveSettings))]
		[InlineData(typeof(XlsX_SaveSettings))]
		[InlineData(typeof(Xps_SaveSettings))]
		public void OutputFormatSettingsIniRoundTrip(Type type)
		{
			var src = (FormatSaveSettings)Activator.CreateInstance(type);
			// Readonly fields and the time-stamp fields are left out of the comparison.
			var members = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly && !NotInSection.Contains(f.Name)).ToList();
			foreach (var f in members)
				if (TpRoundTripTests.Other(f.FieldType, f.GetValue(src)) is object v) f.SetValue(src, v);
			var ini = new IniFile();
			src.Set(ini, src.SectionName);
			var loaded = new IniFile();
			// Reloading from text also checks how each value is formatted.
			loaded.LoadFromString(ini.ToString());
			// FromIni is a generic static method, so it is called for the concrete type through
			// reflection.
			var dst = (FormatSaveSettings)typeof(FormatSaveSettings).GetMethod("FromIni").MakeGenericMethod(type).Invoke(null, new object[] { loaded });
			var lost = members.Where(f => !Equals(f.GetValue(src), f.GetValue(dst))).Select(f => $"{f.Name}: {f.GetValue(src)} -> {f.GetValue(dst)}").ToList();
			Assert.Empty(lost);
			Assert.Equal(src.PixelType, dst.PixelType);
		}
	}
}
