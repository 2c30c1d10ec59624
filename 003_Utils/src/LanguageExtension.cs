/*
 * Extension helpers that turn numbers into display text: byte counts into a rounded size with a
 * binary-unit suffix, and integers into English or Spanish words. Both word converters recurse on
 * the millions, thousands and hundreds parts, then spell the remaining 1 to 99 from lookup tables.
 */
using System;

namespace Utils
{
	public static class LanguageExtension
	{
		public static string ByteSize2ShortString(this ulong size)
		{
			return ByteSize2ShortString((long)size);
		}

		public static string ByteSize2ShortString(this long size)
		{
			string _size;

			// Zero shows as 0 KB, and anything below 1024, including negative values, shows as 1
			// KB.
			if (size == 0)
				_size = "0 KB";
			else if (size < 1024)
				_size = "1 KB";
			else if (size > 1099511627776)
			{
				long res = (long)((double)size / 1099511627776.0 + 0.5);
				_size = string.Format("{0:n0} TB", res);
			}
			else if (size > 1073741824)
			{
				long res = (long)((double)size / 1073741824.0 + 0.5);
				_size = string.Format("{0:n0} GB", res);
			}
			else if (size > 1048576)
			{
				// Adding 0.5 before truncating rounds to the nearest unit. The tests use >, so
				// exactly 1048576 falls to the KB branch, and 1536000 bytes (1.46 MB) gives 1 MB.
				long res = (long)((double)size / 1048576.0 + 0.5);
				_size = string.Format("{0:n0} MB", res);
			}
			else
				_size = string.Format("{0:n0} KB", (double)size / 1024.0 + 0.5);

			return _size;
		}


		public static string NumberToWords(this int number, string langId)
		{
			string res;
			// Only "es" selects Spanish; any other id, including null, falls back to English.
			switch (langId)
			{
				case "es":
					res = NumberToWords_Spa(number);
					break;
				default:
					res = NumberToWords_Eng(number);
					break;
			}

			return res;
		}

		public static string NumberToWords_Eng(int number)
		{
			if (number == 0)
				return "zero";

			if (number < 0)
				return "minus " + NumberToWords_Eng(Math.Abs(number));

			String words = "";
			if ((number / 1000000) > 0)
			{
				// Each scale recurses on its quotient and keeps the remainder, so 1234 becomes
				// "one thousand two hundred and thirty-four". When the remainder is zero, the
				// result ends with a space, as in "two thousand ".
				words += NumberToWords_Eng(number / 1000000) + " million ";
				number %= 1000000;
			}

			if ((number / 1000) > 0)
			{
				words += NumberToWords_Eng(number / 1000) + " thousand ";
				number %= 1000;
			}

			if ((number / 100) > 0)
			{
				words += NumberToWords_Eng(number / 100) + " hundred ";
				number %= 100;
			}

			if (number > 0)
			{
				// "and" is inserted only after a higher part was written, so 5 gives "five" but
				// 105 gives "one hundred and five".
				if (words != "")
					words += "and ";
				string[] unitsMap = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
					"eighteen", "nineteen" };
				string[] tensMap = { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

				if (number < 20)
					words += unitsMap[number];
				else
				{
					words += tensMap[number / 10];
					if ((number % 10) > 0)
						words += "-" + unitsMap[number % 10];
				}
			}

			return words;
		}

		public static string NumberToWords_Spa(int number)
		{
			if (number == 0)
				return "cero";

			if (number < 0)
				return "menos " + NumberToWords_Spa(Math.Abs(number));

			string words = "";
			if ((number / 1000000) > 0)
			{
				words += NumberToWords_Spa(number / 1000000) + " millón ";
				number %= 1000000;
			}

			if ((number / 1000) > 0)
			{
				// Exactly one thousand is spelled "mil", without a leading "uno".
				if (number / 1000 == 1)
					words += "mil ";
				else
					words += NumberToWords_Spa(number / 1000) + " mil ";

				number %= 1000;
			}

			if (number / 100 == 1)
			{
				// 100 on its own is "cien", while 101 to 199 use "ciento".
				if (number == 100)
					words += "cien";
				else
					words += number / 100 > 1 ? NumberToWords_Spa(number / 100) + " ciento " : "ciento ";
				number %= 100;
			}

			if (number / 100 > 1)
			{
				string[] hundred = { "", "", "dosc", "tresc", "cuatroc", "quin", "seisc", "sietec", "ochoc", "novec" };

				// Hundreds from 200 take an irregular stem from the table plus "ientos", so 300
				// gives "trescientos" and 500 gives "quinientos".
				if (number > 199)
					words += hundred[number / 100] + "ientos ";
				else
					words += NumberToWords_Spa(number / 100) + " ientos ";

				number %= 100;
			}

			if (number > 0)
			{
				if (words != "")
					words += " ";
				string[] unitsMap = { "cero", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve", "diez", "once", "doce", "trece", "catorce", "quince", "dieciseis",
					"diecisiete", "dieciocho", "diecinueve", "veinte" };
				string[] tensMap = { "cero", "diez", "veinti", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };

				// The units table runs to 20 so that "veinte" is spelled on its own. From 21 to 29
				// the unit is joined to "veinti" with no separator, and from 31 upward " y " is
				// inserted, so 21 gives "veintiuno" and 35 gives "treinta y cinco".
				if (number < 21)
				{
					words += unitsMap[number];
				}
				else
				{
					words += tensMap[number / 10];
					if ((number % 10) > 0)
						words += ((number / 10) > 2 ? " y " : "") + unitsMap[number % 10];
				}
			}

			return words;
		}
	}
}
