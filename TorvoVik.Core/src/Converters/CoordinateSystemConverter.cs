using System;
using System.Globalization;
using MvvmCross.Platform.Converters;

namespace TorvoVik.Core.Converters
{
    /// <summary>
    /// The coordinate-system list preference stores a system as its number in text, for example
    /// "2" for Mgrs.
    /// </summary>
    public class CoordinateSystemConverter : MvxValueConverter<CoordinateSystem, string>
    {
        protected override string Convert(CoordinateSystem value, Type targetType, object parameter, CultureInfo culture)
            => ((int)value).ToString(CultureInfo.InvariantCulture);

        protected override CoordinateSystem ConvertBack(string value, Type targetType, object parameter, CultureInfo culture)
            => (CoordinateSystem)int.Parse(value, CultureInfo.InvariantCulture);
    }
}
