using System;
using System.Globalization;
using MvvmCross.Platform.Converters;

namespace TorvoVik.Core.Converters
{
    /// <summary>
    /// Shows a time in the device's local time zone, in the given culture's general format.
    /// </summary>
    public class DateTimeOffsetToLocalStringConverter : MvxValueConverter<DateTimeOffset, string>
    {
        protected override string Convert(DateTimeOffset value, Type targetType, object parameter, CultureInfo culture)
            => value.ToLocalTime().ToString("G", culture);
    }
}
