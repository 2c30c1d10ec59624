/*
 * Returns true for any MultiplePagesPerSheet_PickerControl.Mode other than Disabled, and false for
 * Disabled or any non-Mode value; ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Controls;

namespace Utils.Controls
{
	public class MPPS_PickerControl_IndexToEnableConverter : IValueConverter
	{
		public	object	Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is MultiplePagesPerSheet_PickerControl.Mode mode) {
				if (mode != MultiplePagesPerSheet_PickerControl.Mode.Disabled)
					return true;
			}
			return false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
