using System.IO;
using Xunit;

namespace Utils.Tests
{
	public class IniFileTests
	{
		[Fact]
		public void SaveAndLoadKeepsEveryValueKind()
		{
			var ini = new IniFile();
			ini.SetString("Query", "Verb", "Print \"a\"\r\nb");
			ini.SetInts("Query", "Pages", 1, 2, 3);
			ini.SetUInt("Query", "Mask", 0xDEADBEEF, 0, "{0:X8}");
			ini.SetFloat("Settings", "Scale", 1.25m);
			ini.SetBool("Settings", "Duplex", true);
			ini.SetBlob("Settings", "Blob", new byte[] { 1, 2, 3, 200 });
			ini.SetEncryptedString("Settings", "Psw", "секрет");
			ini.SetEnum("Settings", "Cond", FuzzyComparison.Condition.GE);
			ini.Add("Settings", "Copies", 2);	// a boxed int, as the collection initialiser keeps it
			Assert.Equal(new[] { 2 }, ini.GetIntList("Settings", "Copies"));

			var back = new IniFile();
			Assert.True(back.LoadFromString(ini.ToString()));
			Assert.Equal("Print \"a\"\r\nb", back.GetString("Query", "Verb"));
			Assert.Equal(new[] { 1, 2, 3 }, back.GetIntList("Query", "Pages"));
			Assert.Equal(0xDEADBEEF, back.GetUInt("Query", "Mask", 0));
			Assert.Equal(1.25m, back.GetFloat("Settings", "Scale"));
			Assert.True(back.GetBool("Settings", "Duplex"));
			Assert.Equal(new byte[] { 1, 2, 3, 200 }, back.GetBlobRef("Settings", "Blob"));
			Assert.Equal("секрет", back.GetEncryptedString("Settings", "Psw"));
			Assert.Equal(FuzzyComparison.Condition.GE, back.GetEnum("Settings", "Cond", FuzzyComparison.Condition.EQ));

			back.SetString("SettingsEx", "Psw", "kept");   // a section whose name starts like the one named
			back.RemoveEntries("Settings", "Psw");
			Assert.False(back.EntryExists("Settings", "Psw"));
			Assert.Equal("kept", back.GetString("SettingsEx", "Psw"));
		}

		[Fact]
		public void ReadsHandWrittenTextAndFile()
		{
			var ini = new IniFile();
			Assert.True(ini.LoadFromString("; comment\n[Result]\nRetcode=0x10\nName=\"x, y\",\"z\"\nRatio=f2.5\nColor=#FF\nOn=1\n1bad=3\nGap=,5\n"));
			Assert.Equal(16, ini.GetInt("Result", "Retcode"));
			Assert.Equal(new[] { "x, y", "z" }, ini.GetStringList("Result", "Name"));
			Assert.Equal(2.5m, ini.GetFloat("Result", "Ratio"));
			Assert.Equal(255, ini.GetInt("Result", "Color"));
			Assert.True(ini.GetBool("Result", "On"));
			Assert.False(ini.EntryExists("Result", "1bad"));
			Assert.Equal(7, ini.GetInt("Result", "Missing", 7));
			var path = Path.GetTempFileName();
			Assert.True(ini.SaveToFile(path));
			var again = new IniFile();
			Assert.True(again.LoadFromFile(path));
			Assert.Equal(ini.ToString(), again.ToString());
			File.Delete(path);
			Assert.False(new IniFile().LoadFromString("no sections"));
		}

		[Fact]
		public void IniFileExNestsSectionsByPath()
		{
			var ini = new IniFileEx();
			ini.SetString("Job.Settings", "Printer", "HP");
			ini.SetInt("Job.Settings.Tray", "Id", 3);
			ini.SetStringList("Job", "Files", new[] { "a.pdf", "b.pdf" });
			var back = new IniFileEx();
			Assert.True(back.LoadFromString(ini.ToString()));
			Assert.Equal("HP", back.GetString("Job.Settings", "Printer"));
			Assert.Equal(3, back.GetInt("Job.Settings.Tray", "Id"));
			Assert.Equal(new[] { "a.pdf", "b.pdf" }, back.GetStringList("Job", "Files"));
			Assert.Equal(1, back.GetRootSectionCount());
			back.SetString("Jobs", "Files", "c.pdf");
			back.RemoveEntries("Job", "Files");
			Assert.Null(back.GetStringList("Job", "Files"));
			Assert.Equal("c.pdf", back.GetString("Jobs", "Files"));
		}
	}
}
