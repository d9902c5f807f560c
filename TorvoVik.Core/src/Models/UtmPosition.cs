using System.Globalization;
using System.Linq;

namespace TorvoVik.Core.Models
{
    /// <summary>
    /// A UTM position: easting X and northing Y in metres within a zone of 1 to 60. The latitude
    /// band letter is known when the position was made from a latitude.
    /// </summary>
    public class UtmPosition
    {
        /// <summary>
        /// Band letters from 80S northwards, 8 degrees each; X covers 72N to 84N.
        /// </summary>
        internal const string LatitudeBands = "CDEFGHJKLMNPQRSTUVWX";

        public static int[] UtmZones { get; } = Enumerable.Range(1, 60).ToArray();

        /// <summary>
        /// The band letter of a latitude, or 'Z' outside the UTM range of 80S to 84N.
        /// </summary>
        public static char GetUtmLatitudeZoneLetter(double latitude)
        {
            if (latitude < -80 || latitude > 84)
                return 'Z';
            var index = (int)((latitude + 80) / 8);
            return LatitudeBands[System.Math.Min(index, LatitudeBands.Length - 1)];
        }

        public UtmPosition(double x, double y, int zone, char latitudeZoneLetter)
            : this(x, y, zone, latitudeZoneLetter >= 'N')
        {
            LatitudeZoneLetter = latitudeZoneLetter;
        }

        public UtmPosition(double x, double y, int zone, bool isNorthernHemisphere)
        {
            X = x;
            Y = y;
            Zone = zone;
            IsNorthernHemisphere = isNorthernHemisphere;
        }

        public double X { get; }
        public double Y { get; }
        public int Zone { get; }
        public bool IsNorthernHemisphere { get; }
        public char? LatitudeZoneLetter { get; }

        /// <summary>
        /// For example "32U 512345 5678901", or "32N 512345 5678901" when only the hemisphere is
        /// known.
        /// </summary>
        public override string ToString()
        {
            var letter = LatitudeZoneLetter ?? (IsNorthernHemisphere ? 'N' : 'S');
            return string.Format(CultureInfo.InvariantCulture, "{0}{1} {2:0} {3:0}", Zone, letter, X, Y);
        }
    }
}
