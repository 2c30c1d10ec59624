using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Utils
{

	/// <summary>
	/// One switch: its name without the leading '-', '/' or dash, plus the plain arguments that
	/// followed it.
	/// </summary>
	public class CmdLineItem
	{
		public string name;
		public List<string> @params = new List<string> ();
		public bool Accept;
		public bool AllowStream;

		public bool AllowStreaming ()
		{
			return AllowStream;
		}
	}

	// Игнорируем регистр букв в именах команд и параметрах!
	public class CmdLineWrapper
	{
		// Длинное тирэ
		const int LONG_DASH = 0x2013;

		public string ErrorDetails { get; set; }


		// Вытащить из args информацию про параметры мультисистемы: cmdlines - тело или имя файла с параметрами для запуска команды.
		public static bool TryPreParseMultiCommandLines (string[] args, out List<List<string>> cmdlines)
		{
			cmdlines = null;
			try {
				// Needs the flag plus a file name; any exception while reading or parsing the file
				// makes the result false.
				if (args.Length < 2)
					return false;

				if (args[0].Equals ("-cmdlines", System.StringComparison.InvariantCultureIgnoreCase) || args[0].Equals ("/cmdlines", System.StringComparison.InvariantCultureIgnoreCase)) {
					foreach (var cmdline in LongFile.ReadAllLines (args[1])) {
						// Blank lines and lines starting with ';' are skipped; every other line is
						// split by ReadArgs as a command line of its own.
						if (!string.IsNullOrWhiteSpace (cmdline) && cmdline[0] != ';') {
							if (cmdlines == null)
								cmdlines = new List<List<string>> ();

							cmdlines.Add (ReadArgs (cmdline).ToList ());
						}
					}
					return !cmdlines.IsNullOrEmpty ();
				}
			} catch {
			}
			return false;
		}

		// -cmdline filename: Проверить, если первый параметр - -cmdline: читать строку из указанного файла как вход
		public virtual RC Parse (ref string[] args)
		{
			// The arguments are replaced by the file's text split with ReadArgs; a read failure is
			// reported through ErrorDetails.
			if (args.Length >= 2 && (args[0].Equals ("-cmdline", System.StringComparison.InvariantCultureIgnoreCase) || args[0].Equals ("/cmdline", System.StringComparison.InvariantCultureIgnoreCase))) {
				try {
					args = ReadArgs (LongFile.ReadAllText (args[1]));
				} catch (System.Exception ex) {
					ErrorDetails = ex.ToString ();
					return RC.InvalidParameter;
				}
			}
			return Parse (args);
		}

		// Разобрать на части список параметров, предназначенных для запуска конкретных модулей и записать их в switсhes
		// Чтобы можно было программно изменять параметры - флажки/кнопки.
		public virtual RC Parse (string[] args)
		{
			ErrorDetails = "";

			for (var i = 0; i < args.Length; i++) {
				string scurr = args[i];

				// Проверим, что у нас именной параметр
				if (scurr.Length < 2 || (scurr[0] != '-' && scurr[0] != '/' && scurr[0] != LONG_DASH)) {
					ErrorDetails = "Invalid command line parameter: \"" + scurr + "\"";
					return RC.InvalidParameter;
				}

				// начало новой команды
				var item = new CmdLineItem () { name = scurr.Substring (1) };
				// Items are appended to what earlier calls left; a repeated name becomes a second
				// item, but GetSwitch only finds the first.
				_switсhes.Add (item);

				// Считываем параметры команды
				for (var j = i + 1; j < args.Length; j++) {
					scurr = args[j];
					// Any token starting with '-', '/' or an en dash starts the next switch, so
					// "-5" cannot be a parameter; an empty string is kept as one.
					if (scurr.Length > 0 && (scurr[0] == '-' || scurr[0] == '/' || scurr[0] == LONG_DASH)) {
						break;
					}

					// строка является параметром
					item.@params.Add (scurr);
					// The outer index moves past every consumed parameter.
					i++;
				}
			}

			// ok
			return RC.Ok;
		}

		//************************************************************************
		// Модификация разбора параметров командной строки

		// Очистить список switсhes
		void Clear ()
		{
			_switсhes.Clear ();
		}

		// Есть ли непустой список switсhes
		bool IsEmpty ()
		{
			return _switсhes.IsNullOrEmpty ();
		}

		// Добавить параметр name со значением value
		public void AddSwitch (string name, string value)
		{
			// Values for an existing name (any case) are appended to that switch, not added as a
			// new one.
			var item = GetSwitch (name);
			if (item == null) {
				_switсhes.Add (item = new CmdLineItem () { name = name });
			}

			item.@params.Add (value);
		}

		/// <summary>
		/// Имеется ли в командной строке -str
		/// </summary>
		public bool HasSwitch (string str)
		{
			return GetSwitch (str) != null;
		}

		// Получить указатель на имя параметра
		public CmdLineItem GetSwitch (string name)
		{
			// Names match case-insensitively, and only the first match is returned.
			return _switсhes.Find (x => x.name.Equals (name, System.StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Вернуть параметр в виде строки
		/// </summary>
		/// <param name="name">Что ищем.</param>
		/// <param name="index">Индекс и параметр.</param>
		/// <param name="def">Возвращать по умолчанию.</param>
		/// <returns>Строковое значение параметра</returns>
		public string GetParams (string name, int index, string def)
		{
			var item = GetSwitch (name);
			if (item == null || index < 0 || index >= item.@params.Count)
				return def;
			return item.@params[index];
		}

		// Вернуть количество параметров команды name
		public int GetParamsCount (string name)
		{
			var item = GetSwitch (name);
			return item != null ? item.@params.Count : 0;
		}

		// Убрать команду с именем item.name
		public RC DeleteSwitch (CmdLineItem item)
		{
			// Only the first item with that name is removed.
			var index = _switсhes.FindIndex (x => x.name.Equals (item.name, System.StringComparison.InvariantCultureIgnoreCase));
			if (index == -1)
				return RC.ItemNotFound;
			_switсhes.RemoveAt (index);
			return RC.Ok;
		}

		// Убрать команду с именем name
		public RC DeleteSwitch (string name)
		{
			var index = _switсhes.FindIndex (x => x.name.Equals (name, System.StringComparison.InvariantCultureIgnoreCase));
			if (index == -1)
				return RC.ItemNotFound;
			_switсhes.RemoveAt (index);
			return RC.Ok;
		}

		// Убрать параметр param у команды name
		public RC DeleteSwitchParam (string name, string param)
		{
			var index = _switсhes.FindIndex (x => x.name.Equals (name, System.StringComparison.InvariantCultureIgnoreCase));
			if (index == -1)
				return RC.ItemNotFound;
			var switche = _switсhes[index];
			// Only the first matching parameter is removed, compared case-insensitively.
			for (var i = 0; i < switche.@params.Count; i++) {
				if (switche.@params[i].Equals (param, System.StringComparison.InvariantCultureIgnoreCase)) {
					switche.@params.RemoveAt (i);
					return RC.Ok;
				}
			}
			return RC.ItemNotFound;
		}

		// Именные параметры
		public List<CmdLineItem> Switches { get { return _switсhes; } }

		//************************************************************************

		// Разбить строку параметров на части на манер CommandLineToArgsW
		public static string[] ReadArgs (string argsString)
		{
			var list = new List<string> ();
			var sb = new StringBuilder ();

			bool isEscape = false, isInQuotes = false, isLastInQuotes = false;
			char prevc = '\0';

			for (var i = 0; i < argsString.Length; i++) {
				char c = argsString[i];

				// Check for begin of escape-sequence
				if (c == '\\' && isEscape == false) {
					isEscape = true;

					// End of escape-sequence. Was char '"'. - Append Escape '"'
				} else if (c == '\"' && isEscape) {
					sb.Append (c);
					isEscape = false;

					// Switch quotes mode
				} else if (c == '\"') {
					isInQuotes = !isInQuotes;
					isLastInQuotes = true;

					// A doubled quote inside quoted text gives one literal quote, e.g. "a""b"
					// gives a"b.
					if (isInQuotes == true && prevc == '\"')
						sb.Append (c);

					// Handle argument-seperator out of quotes
				} else if (char.IsWhiteSpace (c) & !isInQuotes) {
					if (isEscape) {
						sb.Append ('\\');
						isEscape = false;
					}

					// isLastInQuotes lets an empty quoted pair "" produce an empty argument.
					if (sb.Length > 0 | isLastInQuotes) {
						list.Add (sb.ToString ());
					}

					sb.Clear ();
					isLastInQuotes = false;

					// Append regular char
				} else {
					if (isEscape) {
						sb.Append ('\\');
						isEscape = false;
					}

					sb.Append (c);
				}

				prevc = c;
			}

			// The last argument has no trailing separator, so it is flushed here.
			if (sb.Length > 0 | isLastInQuotes) {
				list.Add (sb.ToString ());
			}

			return list.ToArray ();
		}

		// Внутренний список switсhes
		protected List<CmdLineItem> _switсhes = new List<CmdLineItem> ();
	}
}
