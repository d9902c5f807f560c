using System;
using System.Globalization;
using MvvmCross.Platform.Converters;

namespace TorvoVik.Core.Converters
{
    /// <summary>
    /// The theme list preference stores a mode as its number in text, for example "2" for Dark.
    /// </summary>
    public class DayNightModeThemeConverter : MvxValueConverter<DayNightMode, string>
    {
        protected override string Convert(DayNightMode value, Type targetType, object parameter, CultureInfo culture)
            => ((int)value).ToString(CultureInfo.InvariantCulture);

        protected override DayNightMode ConvertBack(string value, Type targetType, object parameter, CultureInfo culture)
            => (DayNightMode)int.Parse(value, CultureInfo.InvariantCulture);
    }
}
