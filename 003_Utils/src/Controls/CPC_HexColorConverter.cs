/*
 * Multi-binding converter that turns four bytes (alpha, red, green, blue) into a lowercase hex
 * color string such as "#ff00ff00".
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Utils;

namespace Utils.Controls {
	public class CPC_HexColorConverter: IMultiValueConverter {
		public object Convert(object[] values, Type TargetType, object parameter, CultureInfo culture) {
			if(values.Length == 4)
				if(values[0] is byte a && values[1] is byte r && values[2] is byte g && values[3] is byte b)
					return System.Windows.Media.Color.FromArgb(a,r,g,b).ToString().ToLowerInvariant();
			// Any other input returns the first value unchanged; an empty array throws here.
			return values[0];
		}
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}
