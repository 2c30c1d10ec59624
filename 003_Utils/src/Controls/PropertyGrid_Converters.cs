/*
 * Two one-way WPF value converters for the property grid: one turns an enabled flag into an
 * opacity, the other shows an element only in the grid's first displayed column.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Utils.Controls
{
	public class PrGrd_EnabledToOpacity : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool enabled)
			{
				// true gives full opacity 1 and false dims to 0.5; a value that is not a bool
				// passes through unchanged.
				return enabled ? 1d : 0.5d;
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class PrGrd_ColumnIndexToVisibility : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is DataGridCell dgc && dgc.Column != null)
			{
				// Uses DisplayIndex, so whichever column the user has dragged into first place is
				// the visible one; a cell without a column, or any other value, is returned as is.
				return dgc.Column.DisplayIndex == 0
					? Visibility.Visible
					: Visibility.Collapsed;
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
