using System.Collections.Generic;

namespace Utils
{
	/// <summary>
	/// Класс для получения именных параметров командной строки из имени файла
	/// </summary>
	public class ArgsFromFileNameHelper
	{
		public void Clear ()
		{
			args.Clear();
		}

		/// <summary>
		/// Получение именных параметров командной строки из имени файла:
		/// <filename>-name1=value1[...]-nameN=valueN[...].<ext>, где value[...] - это value/'value' 
		/// </summary>
		/// <returns>true, если args - не пусто!</returns>
		public bool TryGetFromFilepath (string filepath)
		{
			// Cleared first so a failed or empty parse never leaves results from a previous call.
			Clear ();
			if (filepath.IsNullOrEmpty ())
				return false;

			try {
				string filename = LongPath.GetFileNameWithoutExtension (filepath);
				if (filename.IsNullOrEmpty ())
					return false;

				int j;
				int iMinus = -1;
				for (var i = 0; i < filename.Length; i++) {
					// A later '-' moves the key start, so the last '-' before '=' wins: "-a-b=1"
					// gives key "b".
					if (filename[i] == '-') {
						// если повтор '-', то берём последний
						iMinus = i;
						continue;
					}

					if (filename[i] == '=' && iMinus != -1) {
						if (i > (iMinus + 1)) {
							if ((j = i + 1) < filename.Length) {
								// Keys are stored lower-case, so lookups must pass lower-case
								// names.
								var key = filename.Substring (iMinus + 1, i - iMinus - 1).ToLowerInvariant ();
								string value = "";
								if (filename[j] == '\'') {
									// Quoted value: j then skips the value plus its opening and
									// closing quote, so parsing resumes after the closing quote.
									value = filename.Substring (j - 1).Between ("'", "'", System.StringComparison.InvariantCulture);
									j += value.Length + 2;
								} else {
									// пока не слово заканчивается или -
									while (j < filename.Length && (filename[j] != ' ' && filename[j] != '-')) {
										value += filename[j];
										++j;
									}
								}
								if (!value.IsEmpty ()) {
									value = value.Trim (new char[] { '\'', '\"' });
									if (args == null)
										args = new Dictionary<string, string> ();
									// A repeated key overwrites the earlier value; empty values
									// are never stored.
									args[key] = value;
								}
								if (j >= filename.Length)
									break;
								// Set to j - 1 so the loop's i++ lands on the terminator at j; a
								// '-' there then starts the next key.
								i = j - 1;
							}
						}
						// After any '=' a new '-' is required before another key can start.
						iMinus = -1;
					}
				}
				return args.IsNullOrEmpty () == false;
			} catch {
			}
			return false;
		}

		/// <summary>
		/// Получение информации из именного параметра в форматах: "123", "123W" - Целое
		/// </summary>
		public bool TryGetNameValue_Integer (Dictionary<string, string> args, string name, out int ival)
		{
			ival = 0;
			if (args.ContainsKey (name)) {
				string sval = "";
				string data = args[name];
				// Only leading digits count: "123W" gives 123, "W123" fails.
				for (int i = 0; i < data.Length; i++) {
					var c = data[i];
					if (!char.IsDigit (c))
						break;
					sval += c;
				}
				if (!sval.IsEmpty () && int.TryParse (sval, out ival)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Получение информации из именного параметра в формате name:value
		/// </summary>
		public bool TryGetNameValue (string name, out string value)
		{
			return args.TryGetValue (name, out value);
		}

		Dictionary<string, string> args = new Dictionary<string, string>();
	}
}
