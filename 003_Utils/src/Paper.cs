/*
 * Keeps a fixed table of named paper sizes in inches and converts between a format value, a name,
 * a measured size and a text form. A PD instance holds one paper. Its constructors and Set resolve
 * input in the same order: the Default and Custom keywords first, then a lookup in the static
 * table, and Unknown with -1 sizes when nothing matches. Table hits are copied field by field
 * through Assign, so changing an instance does not change the table row. ParseString and
 * MakeString give the text form, and GetFromIni and SetToIni store a paper as three values of one
 * ini entry: name, width and height.
 */
using System;
using System.Linq;

namespace Utils {
	public class Paper {
		/// <summary>
		/// Values from A0 to ArchE3 each have one row in the table below; Custom, Unknown and
		/// Default have no row, so looking them up by format returns null.
		/// </summary>
		public enum Format {
			A0 = 0,
			A1,
			A2,
			A3,
			A4,
			A5,
			A6,
			A7,
			A8,
			A9,
			A10,
			B0,
			B1,
			B2,
			B3,
			B4,
			B5,
			B6,
			B7,
			B8,
			B9,
			B10,
			Letter,
			Tabloid,
			ANSI_C,
			ANSI_D,
			ANSI_E,
			Legal,
			Statement,
			Executive,
			Folio,
			Quarto,
			Note,
			Envelope9,
			Envelope10,
			Envelope11,
			Envelope12,
			Envelope14,
			Envelope16,
			EnvelopeDL,
			EnvelopeC3,
			EnvelopeC4,
			EnvelopeC5,
			EnvelopeC6,
			EnvelopeC65,
			EnvelopeB4,
			EnvelopeB5,
			EnvelopeB6,
			EnvelopePersonal,
			EnvelopeMonarch,
			ArchA,
			ArchB,
			ArchC,
			ArchD,
			ArchE,
			ArchE1,
			ArchE2,
			ArchE3,
			Custom = 1024,
			Unknown = -1,
			Default = -2
		};

		public class PD {
			public Format format;     // PaperDefinition
			public string name;         // PaperDefinition
			/// <summary>
			/// Sizes are in inches; Default and Unknown papers carry -1 for both, and Custom falls
			/// back to -1 when no size is passed.
			/// </summary>
			public decimal inchX;
			public decimal inchY;

			public PD(Format format, string name, decimal inchX, decimal inchY) {
				this.format = format;
				this.name = name;
				this.inchX = inchX;
				this.inchY = inchY;
			}

			/// <summary>
			/// Custom keeps the given sizes without checking them; any other format that has no
			/// table row becomes Unknown.
			/// </summary>
			public PD(Format p_format, decimal p_inchX = -1, decimal p_inchY = -1) {
				if (p_format == Format.Default) {
					SetDefault();
				}
				else if (p_format == Format.Custom) {
					format = Format.Custom;
					name = "Custom";
					inchX = p_inchX;
					inchY = p_inchY;
				}
				else {
					PD find_pd = GetPaperByFormat(p_format);
					if (find_pd != null) {
						Assign(find_pd);
					}
					else {
						SetUnknown();
					}
				}
			}

			public PD(string name, decimal inchX = -1, decimal inchY = -1) {
				Set(name, inchX, inchY);
			}

			public PD() {
				SetDefault();
			}

			/// <summary>
			/// Keywords match case-insensitively, so "DEFAULT" sets Default; other names go through
			/// GetPaperByName, e.g. "a4" copies the A4 row (8.27 x 11.69), and an unmatched name
			/// gives Unknown with -1 sizes.
			/// </summary>
			public void Set(string p_name, decimal p_inchX = -1, decimal p_inchY = -1) {
				if (p_name.Equals("default", StringComparison.InvariantCultureIgnoreCase)) {
					SetDefault();
				}
				else if (p_name.Equals("custom", StringComparison.InvariantCultureIgnoreCase)) {
					format = Format.Custom;
					name = "Custom";
					inchX = p_inchX;
					inchY = p_inchY;
				}
				else {
					PD find_pd = GetPaperByName(p_name);
					if (find_pd != null) {
						Assign(find_pd);
					}
					else {
						SetUnknown();
					}
				}
			}

			public void Assign(PD rhs) {
				format = rhs.format;
				name = rhs.name;
				inchX = rhs.inchX;
				inchY = rhs.inchY;
			}

			public void SetDefault() {
				format = Format.Default;
				name = "Default";
				inchX = -1;
				inchY = -1;
			}

			public void SetUnknown() {
				format = Format.Unknown;
				name = "Unknown";
				inchX = -1;
				inchY = -1;
			}

			/// <summary>
			/// Compares all four fields, so a Custom paper of 8.27 x 11.69 is not equal to the A4
			/// row.
			/// </summary>
			public bool Equals(PD rhs) {
				return format == rhs.format
					&& name == rhs.name
					&& inchX == rhs.inchX
					&& inchY == rhs.inchY;
			}

			public bool IsDefault() {
				return format == Format.Default;
			}

			public PD Clone() {
				return new PD(format, name, inchX, inchY);
			}

			/// <summary>
			/// Gives the table name for a listed format, "Default" for Default, "Custom:WxH" for
			/// Custom and an empty string for Unknown.
			/// </summary>
			public override string ToString() {
				return MakeString(format, inchX, inchY);
			}

			public static PD FromIni(IniFile ini, string section,
				string entryName, string defFormatName) {
				PD pd = new PD();
				pd.GetFromIni(ini, section, entryName, defFormatName);
				return pd;
			}

			public void GetFromIni(IniFile ini, string section,
				string entryName, string defFormatName) {
				// The fallback name is resolved with the same rules as Set, so an unlisted
				// fallback name yields Unknown.
				PD defValues = new PD(defFormatName);
				// An entry that is missing or holds fewer than three values is ignored as a whole,
				// and the fallback paper is used.
				if (!(ini.GetEntry(section, entryName)?.values.Count >= 3)) {
					Assign(defValues);
					return;
				}
				name = ini.GetString(section, entryName, defValues.name, 0);
				if (name.Equals("default", StringComparison.InvariantCultureIgnoreCase)) {
					SetDefault();
				}
				else {
					// A name found in the table wins over the stored sizes; only a name outside
					// the table, such as "Custom", reads width and height from values 1 and 2,
					// falling back to the fallback paper's sizes.
					PD find_pd = GetPaperByName(name);
					if (find_pd != null) {
						Assign(find_pd);
					}
					else {
						format = Format.Custom;
						name = "Custom";
						inchX = ini.GetFloat(section, entryName, defValues.inchX, 1);
						inchY = ini.GetFloat(section, entryName, defValues.inchY, 2);
					}
				}
			}

			/// <summary>
			/// Writes the same three-value layout that GetFromIni reads; Default and Unknown papers
			/// write -1 for both sizes.
			/// </summary>
			public void SetToIni(IniFile ini, string section, string entryName) {
				ini.SetString(section, entryName, name, 0);
				ini.SetFloat(section, entryName, inchX, 1);
				ini.SetFloat(section, entryName, inchY, 2);
			}
		}

		/// <summary>
		/// Row order matters because lookups return the first match: Note has the same 8.5 x 11
		/// size as Letter, so GetPaperFormatBySize reports Letter for that size.
		/// </summary>
		public static readonly PD[] pd =
		{
			// PaperDefinition

			// ISO-216 pd100:	international standard for paper sizes
			new PD(Format.A0, "A0", 33.11m, 46.81m),
			new PD(Format.A1, "A1", 23.39m, 33.11m),
			new PD(Format.A2, "A2", 16.54m, 23.39m),
			new PD(Format.A3, "A3", 11.69m, 16.54m),
			new PD(Format.A4, "A4", 8.27m, 11.69m),
			new PD(Format.A5, "A5", 5.83m, 8.27m),
			new PD(Format.A6, "A6", 4.13m, 5.83m),
			new PD(Format.A7, "A7", 2.91m, 4.13m),
			new PD(Format.A8, "A8", 2.05m, 2.91m),
			new PD(Format.A9, "A9", 1.46m, 2.05m),
			new PD(Format.A10, "A10", 1.02m, 1.46m),

			new PD(Format.B0, "B0", 39.4m, 55.7m),
			new PD(Format.B1, "B1", 27.8m, 39.4m),
			new PD(Format.B2, "B2", 19.7m, 27.8m),
			new PD(Format.B3, "B3", 13.9m, 19.7m),
			new PD(Format.B4, "B4", 9.8m, 13.9m),
			new PD(Format.B5, "B5", 6.9m, 9.8m),
			new PD(Format.B6, "B6", 4.9m, 6.9m),
			new PD(Format.B7, "B7", 3.5m, 4.9m),
			new PD(Format.B8, "B8", 2.4m, 3.5m),
			new PD(Format.B9, "B9", 1.7m, 2.4m),
			new PD(Format.B10, "B10", 1.2m, 1.7m),

			// ANSI:		American National Standards Institute
			new PD(Format.Letter, "Letter", 8.5m, 11m),
			new PD(Format.Tabloid, "Tabloid", 11m, 17m),
			new PD(Format.ANSI_C, "ANSI-C", 17m, 22m),
			new PD(Format.ANSI_D, "ANSI-D", 22m, 34m),
			new PD(Format.ANSI_E, "ANSI-E", 34m, 44m),

			// US sizes
			new PD(Format.Legal, "Legal", 8.5m, 14m),
			new PD(Format.Statement, "Statement", 5.5m, 8.5m),
			new PD(Format.Executive, "Executive", 7.25m, 10.5m),
			new PD(Format.Folio, "Folio", 8.5m, 13m),
			new PD(Format.Quarto, "Quarto", 8m, 10m),
			new PD(Format.Note, "Note", 8.5m, 11m),

			// Envelope sizes
			new PD(Format.Envelope9, "Envelope #9", 3.875m, 8.875m),
			new PD(Format.Envelope10, "Envelope #10", 4.125m, 9.5m),
			new PD(Format.Envelope11, "Envelope #11", 4.5m, 10.375m),
			new PD(Format.Envelope12, "Envelope #12", 4.75m, 11m),
			new PD(Format.Envelope14, "Envelope #14", 5.0m, 11.5m),
			new PD(Format.Envelope16, "Envelope #16", 6.0m, 12.0m),

			new PD(Format.EnvelopeDL, "Envelope DL", 4.33m, 8.66m),
			new PD(Format.EnvelopeC3, "Envelope C3", 12.76m, 18.03m),
			new PD(Format.EnvelopeC4, "Envelope C4", 9.02m, 12.76m),
			new PD(Format.EnvelopeC5, "Envelope C5", 6.38m, 9.02m),
			new PD(Format.EnvelopeC6, "Envelope C6", 4.49m, 6.38m),
			new PD(Format.EnvelopeC65, "Envelope C65", 4.49m, 9.02m),
			new PD(Format.EnvelopeB4, "Envelope B4", 9.84m, 13.9m),
			new PD(Format.EnvelopeB5, "Envelope B5", 6.93m, 9.84m),
			new PD(Format.EnvelopeB6, "Envelope B6", 4.92m, 6.93m),

			new PD(Format.EnvelopePersonal, "Envelope Personal", 3.63m, 6.5m),
			new PD(Format.EnvelopeMonarch, "Envelope Monarch", 3.875m, 7.5m),

			// architectural
			new PD(Format.ArchA, "ARCH A", 9, 12),
			new PD(Format.ArchB, "ARCH B", 12, 18),
			new PD(Format.ArchC, "ARCH C", 18, 24),
			new PD(Format.ArchD, "ARCH D", 24, 36),
			new PD(Format.ArchE, "ARCH E", 36, 48),
			new PD(Format.ArchE1, "ARCH E1", 30, 42),
			new PD(Format.ArchE2, "ARCH E2", 26, 38),
			new PD(Format.ArchE3, "ARCH E3", 27, 39),
		};

		public static PD GetPaperByFormat(Format format) {
			// Linear search over a copy of the table; returns null when no row has the format.
			return pd.ToList().Find(x => x.format == format);
		}

		public static PD GetPaperByName(string name) {
			return pd.ToList().Find(x => x.name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
		}

		public static PD GetDefaultPaperForRegion() {
			// Letter is chosen only when both calls report the US measurement system; otherwise
			// A4.
			bool us = Win32.IsUSMeasurementSystem(false) && Win32.IsUSMeasurementSystem(true);
			return GetPaperByFormat(us ? Format.Letter : Format.A4);
		}

		/// <summary>
		/// The dpi value only matters when converting from a unit other than inches.
		/// </summary>
		public static Format GetPaperFormatBySize(decimal width, decimal height,
			Measurement.Unit unit = Measurement.Unit.Inch, decimal dpi = 96) {
			if (unit != Measurement.Unit.Inch) {
				width = Measurement.Convert(dpi, unit, width, Measurement.Unit.Inch);
				height = Measurement.Convert(dpi, unit, height, Measurement.Unit.Inch);
			}
			// The tolerance depends on the longer side: for A4, 11.69 is below 23.6, so sizes
			// within 0.08 inch are compared as equal.
			decimal fuzz = GetISO216ToleranceInch(width, height);
			foreach (PD d in pd) {
				// Both orientations are tried, so 11.69 x 8.27 also maps to A4; a size that
				// matches no row is reported as Custom.
				if ((FuzzyComparison.Equals(width, d.inchX, fuzz) && FuzzyComparison.Equals(height, d.inchY, fuzz))
					|| (FuzzyComparison.Equals(width, d.inchY, fuzz) && FuzzyComparison.Equals(height, d.inchX, fuzz))) {
					return d.format;
				}
			}
			return Format.Custom;
		}

		public static PD PDFromString(string from, Format defFormat) {
			decimal width = 0, height = 0;
			Format format = ParseString(from, ref width, ref height);
			if (format == Format.Custom) {
				// The name here is "Custom:", not the "Custom" that PD uses.
				return new PD(format, "Custom:", width, height);
			}
			// An unparsable string falls back to defFormat; the result is null when that format
			// has no table row, such as Default.
			return GetPaperByFormat(format == Format.Unknown ? defFormat : format);
		}

		public static Format ParseString(string from, ref decimal width, ref decimal height,
			string suffix = "Custom:") {
			Format result = Format.Unknown;
			if (!from.IsNullOrEmpty()) {
				// Trace: "custom:8.5x11" loses the prefix, Scan yields 8.5 and 11, both lie
				// strictly between 0 and 2048, and the result is Custom.
				if (from.StartsWith(suffix, StringComparison.InvariantCultureIgnoreCase)) {
					from = from.Substring(suffix.Length);
					var status = from.Scan("%gx%g");
					if (2 == status.Count) {
						width = (decimal)status[0];
						height = (decimal)status[1];
						if (width > 0.0m && width < 2048 && height > 0.0m && height < 2048) {
							result = Format.Custom;
						}
					}
				}
				else {
					// Any other text must be a table name; the row's sizes are returned through
					// width and height.
					PD pd = GetPaperByName(from);
					if (pd != null) {
						result = pd.format;
						width = pd.inchX;
						height = pd.inchY;
					}
				}
			}
			// A failed parse, including an out-of-range custom size, leaves width and height at
			// -1.
			if (result == Format.Unknown) {
				width = height = -1;
			}
			return result;
		}

		public static string MakeString(Format format, decimal width = 0, decimal height = 0,
			string suffix = "Custom:") {
			if (format == Format.Unknown) {
				return "";
			}
			if (format == Format.Default) {
				return "Default";
			}
			if (format == Format.Custom) {
				// Trailing zeros are dropped and at most two decimals kept, so 8.5 and 11 give
				// "Custom:8.5x11", the form ParseString reads back.
				return suffix + width.ToString("0.##") + "x" + height.ToString("0.##");
			}
			return GetPaperByFormat(format)?.name ?? "";
		}

		public static decimal GetISO216ToleranceInch(decimal width, decimal height) {
			// Only the longer side picks the band, e.g. A6 (longer side 5.83) gets 0.06 and A0
			// (46.81) gets 0.12.
			decimal size = Math.Max(width, height);
			if (size < 5.9m) // 150 mm
				return 0.06m; // 1.5mm / 25.4
			else if (size < 23.6m) // 600 mm
				return 0.08m;
			return 0.12m;
		}
	}
}
