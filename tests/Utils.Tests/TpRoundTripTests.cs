using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaskProcessor.Communicator;
using Xunit;

namespace Utils.Tests
{
	// each picker saves its Tp_* object with Set(ini, Section, Name) and loads it back with Get(ini, Section, Name)
	public class TpRoundTripTests
	{
		// defaults, the INI key name, and the switch that decides which keys are written stay as they are
		static readonly string[] Keys = { "entryName", "forPrinting" };

		internal static object Other(Type t, object v)
		{
			if (Nullable.GetUnderlyingType(t) is Type u) return v == null ? null : Other(u, v);   // null: the setting does not apply
			if (t == typeof(bool)) return !(bool)v;
			if (t == typeof(string)) return (string)v + "7";
			if (t.IsEnum)
			{
				var vals = Enum.GetValues(t).Cast<object>().Where(x => !x.Equals(v)).ToList();
				return vals.Count > 0 ? vals[vals.Count / 2] : v;
			}
			if (t == typeof(decimal)) return (decimal)v + 1.5m;
			if (t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong))
				return Convert.ChangeType(Convert.ToDecimal(v) == 3 ? 5 : 3, t);
			return null;
		}

		[Theory]
		[InlineData(typeof(Tp_AutoCrop))]
		[InlineData(typeof(Tp_AutoRotatePages))]
		[InlineData(typeof(Tp_BarcodeWatermark))]
		[InlineData(typeof(Tp_BaseSettings))]
		[InlineData(typeof(Tp_ConvertedFile))]
		[InlineData(typeof(Tp_CopyAttachmentsByMask))]
		[InlineData(typeof(Tp_CropSizeto))]
		[InlineData(typeof(Tp_DateWithin))]
		[InlineData(typeof(Tp_EMailPostProcess))]
		[InlineData(typeof(Tp_FileForAttachmentData))]
		[InlineData(typeof(Tp_Font))]
		[InlineData(typeof(Tp_GrayscalePages))]
		[InlineData(typeof(Tp_ImageWatermark))]
		[InlineData(typeof(Tp_IncomingEMailSettings))]
		[InlineData(typeof(Tp_InsertBlankPages))]
		[InlineData(typeof(Tp_InsertPageFromFile))]
		[InlineData(typeof(Tp_KeepOriginalFileDateTime))]
		[InlineData(typeof(Tp_Margins))]
		[InlineData(typeof(Tp_PageAlignment))]
		[InlineData(typeof(Tp_PagePainter))]
		[InlineData(typeof(Tp_PagesCollage))]
		[InlineData(typeof(Tp_PdfOutput))]
		[InlineData(typeof(Tp_PostProcessCombinedFile))]
		[InlineData(typeof(Tp_PostProcessFilesAction))]
		[InlineData(typeof(Tp_PrintPageNumbering))]
		[InlineData(typeof(Tp_PrintServicePagesOnly))]
		[InlineData(typeof(Tp_PrintToFile))]
		[InlineData(typeof(Tp_PrinterLoadBalancing))]
		[InlineData(typeof(Tp_PrinterProfile))]
		[InlineData(typeof(Tp_Rasterization))]
		[InlineData(typeof(Tp_RecurseSubfolders))]
		[InlineData(typeof(Tp_RemoveText))]
		[InlineData(typeof(Tp_ReplaceColor))]
		[InlineData(typeof(Tp_RotatePages))]
		[InlineData(typeof(Tp_SMTPServerSettings))]
		[InlineData(typeof(Tp_Scale))]
		[InlineData(typeof(Tp_SignerCustomAppearance))]
		[InlineData(typeof(Tp_SignerData))]
		[InlineData(typeof(Tp_SourceFileFormatSettings))]
		[InlineData(typeof(Tp_SplitFileByPages))]
		[InlineData(typeof(Tp_Sublist))]
		[InlineData(typeof(Tp_TextWatermark))]
		[InlineData(typeof(Tp_UploadToHttpSettings))]
		[InlineData(typeof(Tp_WaitPrinterQueue))]
		[InlineData(typeof(Tp_WatermarkBase))]
		[InlineData(typeof(Tp_WatermarkList))]
		[InlineData(typeof(Tp_WhatToDoWithExistingAttachments))]
		public void SetThenGetKeepsEveryField(Type type)
		{
			var src = (Tp_Base)Activator.CreateInstance(type);
			var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly && !f.Name.StartsWith("def") && !Keys.Contains(f.Name)).ToList();
			foreach (var f in fields)
			{
				var v = Other(f.FieldType, f.GetValue(src));
				if (v != null) f.SetValue(src, v);
			}
			var ini = new IniFile();
			src.Set(ini, "Picker", "Item");
			var loaded = new IniFile();
			loaded.LoadFromString(ini.ToString());
			var dst = (Tp_Base)Activator.CreateInstance(type);
			dst.Get(loaded, "Picker", "Item");
			var lost = fields.Where(f => Other(f.FieldType, f.GetValue(src)) != null && !Equals(f.GetValue(src), f.GetValue(dst)))
				.Select(f => $"{f.Name}: {f.GetValue(src)} -> {f.GetValue(dst)}").ToList();
			Assert.Empty(lost);
		}

		[Fact]
		public void SavingAgainDropsWhatWasRemovedAndHidesSecrets()
		{
			var ini = new IniFile();
			var sub = new Tp_Sublist();
			sub.selected.AddRange(new[] { Tuple.Create("a", (object)null), Tuple.Create("b", (object)null) });
			sub.Set(ini, "S", "");
			sub.selected.RemoveAt(1);
			sub.Set(ini, "S", "");
			var http = new Tp_UploadToHttpSettings();
			http.AddPair("X-Old", "1");
			http.Set(ini, "H");
			http.nameValuePairs = null;
			http.Set(ini, "H");
			var mail = new Tp_IncomingEMailSettings { hasTheWords = new List<string> { "x", "y" }, clientSecretValue = "in-secret" };
			mail.Set(ini, "M");
			mail.hasTheWords = new List<string> { "x" };
			mail.Set(ini, "M");
			new Tp_SMTPServerSettings { clientSecretValue = "out-secret" }.Set(ini, "O");

			var back = new Tp_Sublist();
			back.Get(ini, "S", "");
			Assert.Equal(new[] { "a" }, back.selected.Select(t => t.Item1));
			Assert.Null(Tp_UploadToHttpSettings.FromIni(ini, "H").nameValuePairs);
			Assert.Equal(new[] { "x" }, Tp_IncomingEMailSettings.FromIni(ini, "M").hasTheWords);
			Assert.DoesNotContain("secret", ini.ToString());
		}

		[Fact]
		public void WatermarkListCloneHasItsOwnWatermarks()
		{
			var wml = new Tp_WatermarkList();
			wml.list.Add(new Tp_TextWatermark { template = "DRAFT" });
			var copy = wml.Clone();
			((Tp_TextWatermark)copy.list[0]).template = "FINAL";
			Assert.Equal("DRAFT", ((Tp_TextWatermark)wml.list[0]).template);
		}
	}
}
