using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Utils.Controls
{
	/// <summary>
	/// Converts a Utils.PageOrientation enumeration value into bool and vice-versa.
	/// Please note that this class is useful when bound to one radio button of a group.
	/// </summary>
	public class AutoRotatePages_OrientationToBoolConverter : IValueConverter
	{
		/// <summary>
		/// Returned, cast to PageOrientation, when a button is unchecked.
		/// </summary>
		internal const int UnknownPageOrientation = -666;

		/// <summary>
		/// Does forward (source to target) data conversion.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is Utils.PageOrientation)
			{
				Utils.PageOrientation orientation = (Utils.PageOrientation)value;

				// The ConverterParameter must be a string; a non-numeric one counts as 0. Any
				// other value or parameter type gives UnsetValue.
				if (parameter is string par)
				{
					if (!int.TryParse(par, out int result))
						result = 0;

					// Parameter 0 to 3 selects AsInDocument, Portrait, Landscape or AsInPrinter;
					// any other number never matches.
					switch (result)
					{
						case 0:
							return orientation == Utils.PageOrientation.AsInDocument;

						case 1:
							return orientation == Utils.PageOrientation.Portrait;

						case 2:
							return orientation == Utils.PageOrientation.Landscape;

						case 3:
							return orientation == Utils.PageOrientation.AsInPrinter;

						default:
							return false;
					}
				}
			}
			return DependencyProperty.UnsetValue;
		}

		/// <summary>
		/// Does reverse (target to source) data conversion.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool)
			{
				bool flag = (bool)value;

				if (parameter is string par)
				{
					if (!int.TryParse(par, out int result))
						result = 0;

					// A raw number is cast to PageOrientation; a parameter outside 0 to 3 falls
					// through to UnsetValue.
					switch (result)
					{
						case 0:
							// A cleared button reports UnknownPageOrientation rather than
							// UnsetValue.
							return (Utils.PageOrientation)(flag ? 3 : UnknownPageOrientation);

						case 1:
							return (Utils.PageOrientation)(flag ? 1 : UnknownPageOrientation);

						case 2:
							return (Utils.PageOrientation)(flag ? 2 : UnknownPageOrientation);

						case 3:
							return (Utils.PageOrientation)(flag ? -1 : UnknownPageOrientation);
					}
				}
			}
			return DependencyProperty.UnsetValue;
		}
	}
}
