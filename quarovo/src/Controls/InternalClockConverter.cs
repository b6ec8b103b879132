/*
 * Turns a Boolean binding value into a label for the clock source: true gives the localized
 * internal-clock text and false the external-clock text, while converting back always yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PELNENIX.DGT.Control;

namespace Controls
{
    public class InternalClockConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            String s;

            if ((Boolean)value)
                s = ResourceStrings.Dict["Settings_InternalClock"];
            else
                s = ResourceStrings.Dict["Settings_ExternalClock"];

            return s;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
