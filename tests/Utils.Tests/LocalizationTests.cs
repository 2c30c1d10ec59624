using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Utils.Localization;
using Xunit;

namespace Utils.Tests
{
	public class LocalizationTests
	{
		// a GNU .mo catalogue: header, table of originals, table of translations, then the strings
		static void WriteMo(string path, params (string org, string trn)[] pairs)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			// The header is 28 bytes and each table holds 8 bytes per pair. With n = 2 the tables
			// start at 28 and 44, and the strings start at 60.
			int n = pairs.Length, strings = 28 + n * 16;
			// Magic, revision 0, pair count, offsets of the two tables, then an empty hash table
			// (size 0, offset 0).
			w.Write(0x950412de); w.Write(0); w.Write(n); w.Write(28); w.Write(28 + n * 8); w.Write(0); w.Write(0);
			var blob = new MemoryStream();
			// Originals first and translations after, in the same order as the tables. Each entry
			// is the length without the NUL, then the offset.
			foreach (var s in pairs.Select(p => p.org).Concat(pairs.Select(p => p.trn)))
			{
				var b = Encoding.UTF8.GetBytes(s);
				w.Write(b.Length); w.Write(strings + (int)blob.Length);
				blob.Write(b, 0, b.Length); blob.WriteByte(0);
			}
			w.Write(blob.ToArray());
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, ms.ToArray());
		}

		[Fact]
		public void TranslatesByLanguageAndContext()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			var uiCulture = Thread.CurrentThread.CurrentUICulture;
			var dir = Path.Combine(AppContext.BaseDirectory, "LocTest");
			try
			{
				WriteMo(Path.Combine(dir, "de_DE.mo"), ("Test: Hello", "Test: Hallo"), ("Context: Multipage type\u0004Split into separate files", "Aufteilen"));
				Assert.True(T.SetLanguage("de", "LocTest"));   // de.mo missing: the de_* file is taken
				Assert.Equal("Test: Hallo", T._("Test: Hello"));
				// An entry that carries a context matches only that context, so another context
				// falls back to the original.
				Assert.Equal("Test: Hello", T._("Test: Hello", "other context"));
				Assert.Equal("Aufteilen", LocalizedEnums.GetNameOf_MultipageType(MultipageType.Split));
				// An enum value with no catalogue entry keeps its English name.
				Assert.Equal("Merge into one file", LocalizedEnums.GetNameOf_MultipageType(MultipageType.Append));
				Assert.Equal("de", Thread.CurrentThread.CurrentUICulture.Name);
				Assert.False(T.SetLanguage("fr", "LocTest"));
				// The language is reported from the file name, with "_" turned into "-".
				Assert.Contains(T.GetLanguages("LocTest"), l => l.Item1 == "de-DE");
			}
			finally
			{
				// The language is process-wide state, so it is reset before other tests run.
				T.SetLanguage("en", "LocTest");
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = uiCulture;
				Directory.Delete(dir, true);
			}
			Assert.Equal("Test: Hello", T._("Test: Hello"));
		}

		[Fact]
		public void EveryReturnCodeHasADescription()
		{
			Assert.Equal("Ok", RC.Ok.GetDescription());
			Assert.Equal(RCFlags.Success, RC.Ok.GetFlags());
			// An unknown code is described with its value as eight hex digits.
			Assert.Equal("Unknown error code: 0x7FFFFFF1", ((RC)0x7FFFFFF1).GetDescription());
			// Any RC member added without an entry shows up here with Unknown flags.
			var missing = Enum.GetValues(typeof(RC)).Cast<RC>().Where(rc => rc.GetFlags() == RCFlags.Unknown).Select(rc => rc.ToString()).ToList();
			Assert.Empty(missing);
		}
	}
}
