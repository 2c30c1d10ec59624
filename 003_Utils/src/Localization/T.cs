/*
 * Static front end over one shared Localization instance. GetLanguages lists the .mo files in a
 * subfolder of the application directory as culture code, English name and native name.
 * SetLanguage loads one file into the shared instance and sets the thread culture. _ and _XAML
 * look up translations and return the source text when translation is disabled or missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Utils.Localization
{
	public class T
	{
		public static bool Enabled { get; set; } = true;

		private static readonly Localization loc = new Localization();

		//----

		public static List<Tuple<string, string, string>> GetLanguages(string localizationSubfolder = "Localization")
		{
			var a = new List<Tuple<string, string, string>>();
			var baseDir = AppContext.BaseDirectory;
			var transDir = LongPath.Combine(baseDir, localizationSubfolder);
			var files = LongDirectory.GetFiles(transDir, "*.mo");
			foreach(var filepath in files) {
				try {
					var filename = LongPath.GetFileNameWithoutExtension(filepath);
					// A 5-character name such as de_DE becomes de-DE, and 2-character names are
					// kept. Others are skipped, and invalid culture names throw and are skipped by
					// the catch.
					if(filename.Length == 5) {
						filename = filename.Substring(0, 2).ToLowerInvariant() + "-" + filename.Substring(3, 2).ToUpperInvariant();
					}
					else if(filename.Length != 2) {
						continue;
					}
					var ci = new CultureInfo(filename);
					a.Add(new Tuple<string, string, string>(filename, ci.EnglishName, ci.NativeName.CapitalizeFirstLetter()));
				}
				catch { }
			}
			// English is always offered, even without a file.
			if(!a.Exists(x => x.Item1.Equals("en", StringComparison.InvariantCultureIgnoreCase))) {
				a.Add(new Tuple<string, string, string>("en", "English", "English"));
			}
			// Tuples sort by culture code first.
			a.Sort();
			return a;
		}

		public static bool SetLanguage(string lid, string localizationSubfolder = "Localization")
		{
			var fname = ""; // filename = af_XY.mo // Format spec is here: https://www.gnu.org/software/gettext/manual/html_node/Language-Codes.html
			string GetFilePath()
			{
				var baseDir = AppContext.BaseDirectory;
				return LongPath.Combine(baseDir, localizationSubfolder, fname + ".mo");
			}
			try {
				string lcid;
				// Tries xx_YY.mo first and falls back to xx.mo, which ImportFrom_MO can then
				// resolve to the first xx_*.mo file.
				if(lid.Length == 5) { // xx-YY
					lcid = lid;
					fname = lid.Substring(0, 2).ToLowerInvariant() + "_" + lid.Substring(3, 2).ToUpperInvariant();
					if(!GetFilePath().FileExists()) {
						fname = lid.Substring(0, 2);
					}
				}
				else if(lid.Length == 2) { // xx
					lcid = lid.ToLowerInvariant();
					fname = lid;
				}
				else {
					return false;
				}
				// ImportFrom_MO clears the old translations first, so a failed load for an en code
				// still switches culture, leaving no translations.
				var ok = loc.ImportFrom_MO(GetFilePath());
				if(!ok && !lcid.StartsWith("en", StringComparison.InvariantCultureIgnoreCase)) // en is standart language in source code, therefore it does not require translation
					return false;
				var ci = new CultureInfo(lcid);
				Thread.CurrentThread.CurrentCulture = ci;
				Thread.CurrentThread.CurrentUICulture = ci;
				return true;
			}
			catch { }
			return false;
		}

		//----

		public static string _(string text, string context = "") => Enabled ? loc.GetString(text, context) : text;
		public static string _XAML(string text) // Do not create an extra context (klocwork translation issue)
		{
			if(!Enabled) return text;
			// "text|context" splits into a lookup key and a context; parts after the second are
			// ignored.
			var txt = text.Split('|');
			return txt.Length > 1 ? loc.GetString(txt[0], txt[1]) : loc.GetString(text, "");
		}
	}
}
