/*
 * Describes PDF file versions and conformance formats as enums with Description labels, and builds
 * (label, value) tuple lists from them. Version lists keep only versions 1.3 to 2.0, and format
 * lists keep only enabled conformance formats, not the plain version entries. Each list is sorted
 * by label and then given fixed leading entries. Extension methods sort a format into families by
 * its numeric value and say whether password protection applies to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Utils.FileFormat
{
	public static class PDF
	{
		#region Constants

		public enum FileVersion
		{
			[Description("Version 10")]
			v10 = 10,
			[Description("Version 11")]
			v11 = 11,
			[Description("Version 12")]
			v12 = 12,
			[Description("Version 13")]
			v13 = 13,
			[Description("Version 14")]
			v14 = 14,
			[Description("Version 15")]
			v15 = 15,
			[Description("Version 16")]
			v16 = 16,
			[Description("Version 17")]
			v17 = 17,
			[Description("Version 20")]
			v20 = 20,
			[Description("Keep as is")]
			KeepAsIs = -1,
			[Description("Unknown")]
			Unknown = -2
		}

		public enum Format
		{
			[Description("Regular PDF")]
			PDF_Regular	= -10,
			[Description("PDF/A-1a")]
			PDF_A_1A	= 0,
			[Description("PDF/A-1b")]
			PDF_A_1B	= 1,
			[Description("PDF/A-2a")]
			PDF_A_2A	= 2,
			[Description("PDF/A-3a")]
			PDF_A_3A	= 3,
			[Description("PDF/A-2b")]
			PDF_A_2B	= 4,
			[Description("PDF/A-2u")]
			PDF_A_2U	= 5,
			[Description("PDF/A-3b")]
			PDF_A_3B	= 6,
			[Description("PDF/A-3u")]
			PDF_A_3U	= 7,
			[Description("PDF 1.0")]
			v_1_0		= 8,
			[Description("PDF 1.1")]
			v_1_1		= 9,
			[Description("PDF 1.2")]
			v_1_2		= 10,
			[Description("PDF 1.3")]
			v_1_3		= 11,
			[Description("PDF 1.4")]
			v_1_4		= 12,
			[Description("PDF 1.5")]
			v_1_5		= 13,
			[Description("PDF 1.6")]
			v_1_6		= 14,
			[Description("PDF 1.7")]
			v_1_7		= 15,
			[Description("PDF 2.0")]
			v_2_0		= 16,
			[Description("PDF/UA-1")]
			PDF_UA_1	= 17,
			[Description("PDF/X-1a:2001")]
			PDF_X_1A_2001= 18,
			[Description("PDF/X-1a")]
			PDF_X_1A	= 19,
			[Description("PDF/X-3")]
			PDF_X_3		= 20,
			[Description("ZUGFeRD")]
			ZUGFeRD		= 21,
			[Description("PDF/A-4")]
			PDF_A_4		= 22,
			[Description("PDF/A-4e")]
			PDF_A_4E	= 23,
			[Description("PDF/A-4f")]
			PDF_A_4F	= 24,
			[Description("PDF/X-4")]
			PDF_X_4		= 25,
			[Description("PDF/E-1")]
			PDF_E_1		= 26
		}


		#endregion
		#region Static methods

		#region Public methods

		public static List<Tuple<string, int>>	GetVersionNameTuples()
		{
			var tuples = new List<Tuple<string, int>>();
			// Only v13 to v17 and v20 pass the range test, giving six entries. v10 to v12,
			// KeepAsIs (-1) and Unknown (-2) are left out.
			foreach (FileVersion value in Enum.GetValues(typeof(FileVersion)))
				if (value >= FileVersion.v13 && value <= FileVersion.v20)
					tuples.Add(new Tuple<string, int>(value.GetDescription(), (int)value));
			// Tuple comparison orders by label first and then by value. The "Version 13" to
			// "Version 20" labels all have the same length, so they end up in numeric order.
			tuples.Sort();
			// Add standard items
			tuples.Insert(0, new Tuple<string, int>("---", -999));
			// Both inserts go to index 0, so the result starts ("Keep as is", -1), then the
			// ("---", -999) separator, then the sorted versions.
			tuples.Insert(0, new Tuple<string, int>(PDF.FileVersion.KeepAsIs.GetDescription(), (int)PDF.FileVersion.KeepAsIs));

			return tuples;
		}

		/// <summary>
		/// Only an exact string gives a version, so "1.4 " or "1,4" both return Unknown.
		/// </summary>
		public static PDF.FileVersion	FileVersionFromString(string fileVersionStr)
		{
			switch (fileVersionStr)
			{
			case "1.0":
				return FileVersion.v10;
			case "1.1":
				return FileVersion.v11;
			case "1.2":
				return FileVersion.v12;
			case "1.3":
				return FileVersion.v13;
			case "1.4":
				return FileVersion.v14;
			case "1.5":
				return FileVersion.v15;
			case "1.6":
				return FileVersion.v16;
			case "1.7":
				return FileVersion.v17;
			case "2.0":
				return FileVersion.v20;
			default:
				return FileVersion.Unknown;
			}
		}

		public static List<Tuple<string, int>> GetFormatNameTuples()
		{
			var tuples = new List<Tuple<string, int>>();
			// The filter drops PDF_Regular, the version entries 8 to 16, and every format
			// IsEnabled rejects. That leaves 12 formats: A-1a, A-1b, A-2a, A-3a, A-2b, A-3b, X-3,
			// A-4, A-4e, A-4f, X-4 and E-1.
			foreach (Format value in Enum.GetValues(typeof(Format)))
				if (value != Format.PDF_Regular && (value < Format.v_1_0 || value > Format.v_2_0) &&
					value.IsEnabled())
					tuples.Add(new Tuple<string, int>(value.GetDescription(), (int)value));
			tuples.Sort();
			// Add standard items
			tuples.Insert(0, new Tuple<string, int>("---", -999));
			tuples.Insert(0, new Tuple<string, int>(PDF.Format.PDF_Regular.GetDescription(), (int)PDF.Format.PDF_Regular));

			return tuples;
		}

		/// <summary>
		/// Builds the same sorted list as GetFormatNameTuples, but without the leading regular
		/// entry and the "---" separator.
		/// </summary>
		public static List<Tuple<string, int>>	GetSpecializedFormatNameTuples()
		{
			var tuples = new List<Tuple<string, int>>();
			foreach (Format value in Enum.GetValues(typeof(Format)))
				if (value != Format.PDF_Regular && (value < Format.v_1_0 || value > Format.v_2_0) &&
					value.IsEnabled())
					tuples.Add(new Tuple<string, int>(value.GetDescription(), (int)value));
			tuples.Sort();
			return tuples;
		}

		/// <summary>
		/// Labels are lowercased, and there is no "---" separator. The regular entry is inserted
		/// after sorting, so it always stays first.
		/// </summary>
		public static List<Tuple<string, int>>	GetFormatNameTuples_CLI()
		{
			var tuples = new List<Tuple<string, int>>();
			foreach (Format value in Enum.GetValues(typeof(Format)))
				if (value != Format.PDF_Regular && (value < Format.v_1_0 || value > Format.v_2_0) &&
					value.IsEnabled())
					tuples.Add(new Tuple<string, int>(value.GetDescription().ToLowerInvariant(), (int)value));
			tuples.Sort();
			// Add standard items
			tuples.Insert(0, new Tuple<string, int>(PDF.Format.PDF_Regular.GetDescription().ToLowerInvariant().
				TrimStart("pdf ", true, StringComparison.OrdinalIgnoreCase), (int)PDF.Format.PDF_Regular));
			return tuples;
		}

		public static bool	PasswordProtectionIsAllowed(this Format format)
		{
			// Of all the formats, only regular PDF and PDF/E-1 allow password protection.
			return format == Format.PDF_Regular || format == Format.PDF_E_1;
		}

		public static bool	IsRegular(this Format format)
		{
			return format == Format.PDF_Regular;
		}

		public static bool	IsPDFA(this Format format)
		{
			// These checks depend on the numeric values: 0 to 7 covers every PDF/A-1, A-2 and A-3
			// variant, and 22 to 24 covers the three PDF/A-4 variants. Renumbering the enum would
			// change the result.
			return format >= Format.PDF_A_1A && format <= Format.PDF_A_3U || format >= Format.PDF_A_4 && format <= Format.PDF_A_4F;
		}

		public static bool	IsPDFX(this Format format)
		{
			// The range 18 to 20 covers X-1a:2001, X-1a and X-3, and X-4 at 25 is tested on its
			// own.
			return format >= Format.PDF_X_1A_2001 && format <= Format.PDF_X_3 || format == Format.PDF_X_4;
		}

		public static bool	IsPDFE(this Format format)
		{
			return format == Format.PDF_E_1;
		}

		public static bool	IsPDFUA(this Format format)
		{
			return format == Format.PDF_UA_1;
		}

		private static bool	IsEnabled(this Format format)
		{
			// A-2u, A-3u, UA-1, X-1a:2001, X-1a, ZUGFeRD and the version entries fall to false, so
			// every format list omits them.
			switch (format)
			{
			case PDF.Format.PDF_A_1A:
			case PDF.Format.PDF_A_1B:
			case PDF.Format.PDF_A_2A:
			case PDF.Format.PDF_A_3A:
			case PDF.Format.PDF_A_2B:
			case PDF.Format.PDF_A_3B:
			case PDF.Format.PDF_X_3:
			case PDF.Format.PDF_A_4:
			case PDF.Format.PDF_A_4E:
			case PDF.Format.PDF_A_4F:
			case PDF.Format.PDF_X_4:
			case PDF.Format.PDF_E_1:
			case PDF.Format.PDF_Regular:
				return true;
			default:
				return false;
			}
		}

		#endregion

		#endregion
	}
}
