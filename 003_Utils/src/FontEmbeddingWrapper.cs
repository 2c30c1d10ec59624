/*
 * Finds TrueType font files and raw font bytes for a family name and bold/italic request.
 * TryGetSuitableFontsByFamilyName scans the registry Fonts key, scores each entry whose name
 * starts with the family, and sorts them best first. The file, name-lookup and WPF methods build
 * on that list, taking the top entry or, for WPF, the first entry whose real style matches. The DC
 * path instead builds a GDI font from a face name, selects it into a memory DC and copies the
 * whole font with GetFontData, deleting both handles afterwards. Failures come back as false
 * return values.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Environment = System.Environment;
using System;
using Microsoft.Win32;

namespace Utils
{
	public static class FontEmbeddingWrapper
	{
		/// <summary>
		/// One registry font entry: display name without the "(TrueType)" suffix, full path under
		/// the system Fonts folder, and a match score where higher is better.
		/// </summary>
		public class FontFile
		{
			public string name;
			public string filename;
			public int scores;
		}

		public static bool TryGetFontData_FromDC_ByFamilyName(
			string familyName,
			bool bold,
			bool italic,
			out byte[] buffer,
			out string exactName)
		{
			// When no registry entry matches, the family name itself is handed to GDI as the face
			// name.
			if(!TryGetFontExactNameByFamilyName(familyName, bold, italic, out exactName))
			{
				exactName = familyName;
			}

			return TryGetFontData_FromDC_ByExactName(exactName, bold, italic, out buffer);
		}

		public static bool TryGetFontData_FromDC_ByExactName(
			string exactName,
			bool bold,
			bool italic,
			out byte[] buffer
		)
		{
			buffer = null;
			nint fontHandle = IntPtr.Zero;

			try
			{
				// GetFontData with table 0 and offset 0 returns the whole font regardless of
				// height; weight 800 or 400 and the italic flag steer GDI's mapper toward the
				// requested face.
				NativeMethods.LOGFONT lf = new NativeMethods.LOGFONT
				{
					lfFaceName = exactName,
					lfHeight = 12,
					lfWeight = bold ? 800 : 400,
					lfItalic = (byte)(italic ? 1 : 0)
				};

				fontHandle = NativeMethods.CreateFontIndirect(lf);

				if(fontHandle != IntPtr.Zero)
				{
					// Passing exactName makes the overload reject a substituted face whose name
					// doesn't contain it.
					return TryGetFontData_FromDC_ByExactName(fontHandle, exactName, out buffer);
				}

				return false;
			}
			catch
			{
				return false;
			}
			finally
			{
				// By now the overload has already deleted its DC, so the font is no longer
				// selected anywhere when it is deleted.
				if(fontHandle != IntPtr.Zero)
					NativeMethods.DeleteObject(fontHandle);
			}
		}

		public static bool TryGetFontData_FromFile_ByFamilyName(
			string familyName,
			bool bold,
			bool italic,
			out byte[] buffer,
			out string exactName)
		{
			buffer = null;
			exactName = null;

			try
			{
				if(TryGetSuitableFontsByFamilyName(familyName, bold, italic, out List<FontFile> suitableFonts))
				{
					// Only the highest-scoring entry is read; a missing or unreadable file ends in
					// the catch and yields false.
					buffer = LongFile.ReadAllBytes(suitableFonts[0].filename);
					exactName = suitableFonts[0].name;
					return true;
				}
			}
			catch
			{
			}

			return false;
		}

		public static bool TryGetFontExactNameByFamilyName(
			string familyName,
			bool bold,
			bool italic,
			out string exactName)
		{
			exactName = null;

			if(TryGetSuitableFontsByFamilyName(familyName, bold, italic, out List<FontFile> suitableFonts))
			{
				exactName = suitableFonts[0].name;
				return true;
			}

			return false;
		}

		public static bool TryGetSuitableFontsByFamilyName(
			string familyName,
			bool bold,
			bool italic,
			out List<FontFile> suitableFonts
		)
		{
			suitableFonts = null;

			RegistryKey fonts = null;

			try
			{
				// Each value name here is a display name like "Family Bold (TrueType)", and its
				// data is the font's file name.
				fonts = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts", false);

				if(fonts == null)
					return false;

				string[] valueNames = fonts.GetValueNames();
				suitableFonts = new List<FontFile>();
				string[] words = familyName.Split(new string[]{ " " }, StringSplitOptions.RemoveEmptyEntries);

				foreach(string name in valueNames)
				{
					// Matching is by case-insensitive prefix, so family "Foo" also matches "Foo
					// Condensed Bold"; entries without "(TrueType)" are skipped.
					if(name.StartsWith(familyName, StringComparison.InvariantCultureIgnoreCase) &&
					   name.Contains("(TrueType)"))
					{
						var ff = new FontFile
						{
							name = name.Replace("(TrueType)", "").Trim(),
							filename = LongPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fonts.GetValue(name).ToString())
						};

						bool Has(string tag)
						{
							return ff.name.Contains(tag, StringComparison.CurrentCultureIgnoreCase);
						}

						suitableFonts.Add(ff);

						// Scoring example for family "Foo", bold requested, italic not: "Foo Bold"
						// gets 1000 with wordsCount 2 and no penalty; "Foo Bold Italic" gets 1000,
						// minus 1 for italic, minus 1 for its third word, giving 998; "Foo" scores
						// 0; "Foo Light" scores -1.
						int wordsCount = words.Length;

						// Any of these tags, including "medium", counts as a bold variant.
						if(Has("bold") || Has("demi") || Has("heavy") || Has("medium"))
						{
							if(bold)
							{
								ff.scores += 1000;
								wordsCount++;
							}
							else
							{
								ff.scores -= 1;
							}
						}

						if(Has("italic"))
						{
							if(italic)
							{
								ff.scores += 1000;
								wordsCount++;
							}
							else
							{
								ff.scores -= 1;
							}
						}
						
						var nameParts = ff.name.Split(new string[]{ " " }, StringSplitOptions.RemoveEmptyEntries);

						// Each name word beyond the family words and matched style tags costs one
						// point, so plainer variants rank higher.
						if(nameParts.Length > wordsCount)
						{
							ff.scores -= nameParts.Length - wordsCount;
						}
					}
				}

				if(suitableFonts.IsEmpty())
					return false;

				// Sorts by descending score; List.Sort is not stable, so tied entries keep no
				// guaranteed order.
				suitableFonts.Sort((a, b) => b.scores - a.scores);

				return true;
			}
			catch
			{
			}
			finally
			{
				fonts?.Dispose();
			}

			return false;
		}

		public static bool TryGetFontDataByFamilyName_WPF(
			string familyName,
			bool bold,
			bool italic,
			out byte[] buffer,
			out string exactName
		)
		{
			buffer = null;
			exactName = null;

			try
			{
				if(TryGetFontFilepathByFamilyName_WPF(familyName, bold, italic, out exactName, out string filepath))
				{
					buffer = LongFile.ReadAllBytes(filepath);
					return true;
				}
			}
			catch
			{
			}

			return false;
		}

		public static bool TryGetFontFilepathByFamilyName_WPF(
			string familyName,
			bool bold,
			bool italic,
			out string exactName,
			out string filepath
		)
		{
			exactName = null;
			filepath = null;

			try
			{
				if(TryGetSuitableFontsByFamilyName(familyName, bold, italic, out List<FontFile> suitableFonts))
				{
					foreach(var font in suitableFonts)
					{
						// Each candidate file is opened in score order to read its real style and
						// weight; oblique counts as italic and any weight above 400 as bold. If
						// none matches exactly, the top-scored entry is still returned.
						var gt = new GlyphTypeface(new Uri(font.filename));

						var isItalic = gt.Style != FontStyles.Normal;
						var isBold = gt.Weight.ToOpenTypeWeight() > 400;

						if(bold == isBold && italic == isItalic)
						{
							exactName = font.name;
							filepath = font.filename;
							return true;
						}
					}

					exactName = suitableFonts[0].name;
					filepath = suitableFonts[0].filename;
					return true;
				}
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Selects the font into a fresh memory DC, optionally checks that GDI's actual face name
		/// contains partOfName (case-sensitive), then asks GetFontData for the size with a null
		/// buffer and copies that many bytes; uint.MaxValue is GDI_ERROR.
		/// </summary>
		internal static bool TryGetFontData_FromDC_ByExactName(nint fontHandle, string partOfName, out byte[] buffer)
		{
			buffer = null;

			if(fontHandle == IntPtr.Zero)
				return false;

			bool result = false;
			nint memoryHandle = IntPtr.Zero;

			try
			{
				memoryHandle = NativeMethods.CreateCompatibleDC(IntPtr.Zero);

				if(memoryHandle != IntPtr.Zero)
				{
					NativeMethods.SelectObject(memoryHandle, fontHandle);

					if(partOfName != null)
					{
						var sb = new StringBuilder(1024);
						NativeMethods.GetTextFace(memoryHandle, sb.Capacity, sb);

						if(!sb.ToString().Contains(partOfName))
							return false;
					}

					uint fontDataSize = NativeMethods.GetFontData(memoryHandle, 0, 0, null, 0);

					if(fontDataSize > 0 && fontDataSize != uint.MaxValue)
					{
						buffer = new byte[fontDataSize];

						// Success requires the second call to copy exactly the size reported by
						// the first.
						if(NativeMethods.GetFontData(memoryHandle, 0, 0, buffer, fontDataSize) == fontDataSize)
						{
							result = true;
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				if(memoryHandle != IntPtr.Zero)
					NativeMethods.DeleteDC(memoryHandle);
			}

			return result;
		}
	}
}
