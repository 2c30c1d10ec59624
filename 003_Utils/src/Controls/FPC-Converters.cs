/*
 * One-way WPF value converters for the font picker's bindings: a string becomes a double size, and
 * a bool becomes a bold weight, an italic style or an underline decoration. Each ConvertBack
 * throws NotSupportedException, so bindings using them must not write back to the source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Utils.Controls
{
    /// <summary>
    /// Parses with the current thread culture, not the culture argument, so "12.5" can fail where a
    /// comma is the decimal mark; non-strings and failures return UnsetValue, so the target keeps
    /// its default.
    /// </summary>
    public class FPC_SizeValueConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string s)
            {
                if (double.TryParse(s, out double d))
                {
                    return d;
                }
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class FPC_BoldValueConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxes value directly, so a null or non-bool value throws instead of falling back.
            return ((bool)value) ? FontWeights.Bold : FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class FPC_ItalicValueConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((bool)value) ? FontStyles.Italic : FontStyles.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class FPC_UnderlineValueConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // False yields UnsetValue, leaving the target's default decoration rather than setting
            // an empty one.
            if (((bool)value) == false)
                return DependencyProperty.UnsetValue;
            return System.Windows.TextDecorations.Underline;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
