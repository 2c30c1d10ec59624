/*
 * A WPF value converter makes an element visible only when an int value equals the integer given
 * as the converter parameter; for example, value 2 with parameter "2" is Visible, and value 3 is
 * Hidden, which keeps its layout space.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Utils.Controls
{
    public class SDPC_IndexToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int)
            {
                int answer = (int)value;
                var ed = parameter as string;
                if (ed != null)
                {
                    int wantedAnswer;
                    // A parameter that does not parse as an int counts as 0; a non-int value or a
                    // missing string parameter gives Hidden.
                    wantedAnswer = int.TryParse(ed, out wantedAnswer) ? wantedAnswer : 0;
                    return (answer == wantedAnswer) ? Visibility.Visible : Visibility.Hidden;
                }
            }
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
