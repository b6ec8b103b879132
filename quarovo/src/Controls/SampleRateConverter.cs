using System;
using System.Globalization;
using System.Windows.Data;
using PELNENIX.DGT.Control;

namespace Controls
{
    /// <summary>
    /// Shows the device's uint sample rate as text, e.g. "48000 Hz".
    /// </summary>
    public class SampleRateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return String.Format(ResourceStrings.Dict["NumberHz"], (uint)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
