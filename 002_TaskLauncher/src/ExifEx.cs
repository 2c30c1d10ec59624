using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TaskLauncher
{
	// EXIF tags that the {EXIF(…)} macro reads; the values are the tag ids
	internal enum ExifTagEnum
	{
		GPSLatitudeRef = 0x0001,
		GPSLatitude = 0x0002,
		GPSLongitudeRef = 0x0003,
		GPSLongitude = 0x0004,
		DateTimeOriginal = 0x9003,
		CreateDate = 0x9004,
	}

	internal static class ExifEx
	{
		// the tags of a GPS position
		internal static readonly ExifTagEnum[] GpsPosition = { ExifTagEnum.GPSLatitude, ExifTagEnum.GPSLatitudeRef, ExifTagEnum.GPSLongitude, ExifTagEnum.GPSLongitudeRef };

		// the macro's arguments, joined by '_' for GPS ("GPS_Latitude"), to the tag; "GPS_LatLong" is the whole position
		internal static readonly Dictionary<string, ExifTagEnum> ExifFromDataMap = CreateMap();

		static Dictionary<string, ExifTagEnum> CreateMap()
		{
			// Macro arguments match in any letter case.
			var map = new Dictionary<string, ExifTagEnum>(StringComparer.OrdinalIgnoreCase);
			foreach (ExifTagEnum tag in Enum.GetValues(typeof(ExifTagEnum)))
			{
				map[tag.ToString()] = tag;
				// GPS tags also answer to the underscored form, such as GPS_LatitudeRef.
				if (tag.ToString().StartsWith("GPS"))
					map["GPS_" + tag.ToString().Substring(3)] = tag;
			}
			// Alias for the whole position: GetExif widens any GPS tag to all four.
			map["GPS_LatLong"] = ExifTagEnum.GPSLatitude;
			return map;
		}

		// the value as text: ASCII as it is (dates "yyyy:MM:dd HH:mm:ss", "N"/"S"/"E"/"W"), three rationals as degrees 12°34'56.78"
		internal static string ToText(PropertyItem item)
		{
			const short Rational = 5;
			// Type 5 is RATIONAL: a UInt32 numerator then a UInt32 denominator, 8 bytes per value,
			// so three values need 24 bytes.
			if (item.Type == Rational && item.Value.Length >= 24)
			{
				double[] v = Enumerable.Range(0, 3).Select(i => (double)BitConverter.ToUInt32(item.Value, i * 8) / BitConverter.ToUInt32(item.Value, i * 8 + 4)).ToArray();
				return string.Format(CultureInfo.InvariantCulture, "{0}°{1}'{2}\"", v[0], v[1], v[2]);
			}
			// Other types are read as ASCII with trailing NULs cut.
			return Encoding.ASCII.GetString(item.Value).TrimEnd('\0').Trim();
		}
	}
}
