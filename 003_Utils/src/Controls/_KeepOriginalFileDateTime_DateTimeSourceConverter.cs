/*
 * A WPF value converter that binds a DateTimeSource to a pair of radio buttons, parameter "0"
 * standing for File and "1" for EMailDeliveredTime. Convert reports whether the value matches the
 * button's option; ConvertBack maps a checked button to its option and an unchecked one to the
 * other.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using TaskProcessor.Communicator;

namespace Utils.Controls {
	public class KeepOriginalFileDateTime_DateTimeSourceConverter: IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is Tp_KeepOriginalFileDateTime.DateTimeSource) {
				var v2 = (Tp_KeepOriginalFileDateTime.DateTimeSource) value;
				var m2 = parameter as string;
				if (m2 != null)
					switch (m2) {
						case "0": return (v2 == Tp_KeepOriginalFileDateTime.DateTimeSource.File);
						case "1": return (v2 == Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime);
						default:  return false;
					}
			}
			// Reached for a non-DateTimeSource value or a non-string parameter, and the binding
			// then receives no value.
			return DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is bool) {
				var v  = (bool) value;
				var m2 = parameter as string;
				if (m2 != null)
					switch (m2) {
						// For example, parameter "0" with false yields EMailDeliveredTime, and
						// parameter "1" with false yields File.
						case "0": return (v ? Tp_KeepOriginalFileDateTime.DateTimeSource.File : Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime);
						case "1": return (v ? Tp_KeepOriginalFileDateTime.DateTimeSource.EMailDeliveredTime : Tp_KeepOriginalFileDateTime.DateTimeSource.File);
					}
			}
			return DependencyProperty.UnsetValue;
		}
	}
}
