/*
 * Maps a selected combo box index to a Boolean for one-way binding: index 0 or below gives true,
 * higher indexes give false, and non-Int32 values leave the binding unset.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Utils.Controls
{
	// Converter: combo box index to Boolean, true for the first item.
	public class PPCF_IndexToBoolConverter : IValueConverter
	{
		public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
		{
			if (value is Int32)
			{
				var val = (Int32)value;
				return val < 1;
			}
			return System.Windows.DependencyProperty.UnsetValue;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
