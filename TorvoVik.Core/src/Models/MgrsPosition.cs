using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TorvoVik.Core.Helpers;

namespace TorvoVik.Core.Models
{
    /// <summary>
    /// A Military Grid Reference System position to the metre, for example "32U MU 12345 67890":
    /// UTM zone, latitude band, the 100 km square's column and row letters, then easting and
    /// northing within that square.
    /// </summary>
    public class MgrsPosition
    {
        /// <summary>
        /// Column letters repeat every three zones; rows repeat every 2000 km, and even zones start
        /// five letters later.
        /// </summary>
        static readonly string[] ColumnLetters = { "STUVWXYZ", "ABCDEFGH", "JKLMNPQR" };
        const string RowLetters = "ABCDEFGHJKLMNPQRSTUV";

        static readonly Regex Pattern = new Regex(
            @"^\s*(\d{1,2})\s*([C-HJ-NP-X])\s*([A-HJ-NP-Z])([A-HJ-NP-V])\s*(\d{0,10})\s*(\d{0,5})\s*$",
            RegexOptions.IgnoreCase);

        public int Zone { get; }
        public char LatitudeBand { get; }
        public char Column { get; }
        public char Row { get; }
        public int Easting { get; }
        public int Northing { get; }

        public MgrsPosition(UtmPosition utm)
        {
            Zone = utm.Zone;
            LatitudeBand = utm.LatitudeZoneLetter
                           ?? UtmPosition.GetUtmLatitudeZoneLetter(GeoConversions.UtmToLatLon(utm).Latitude);
            var columnIndex = (int)Math.Floor(utm.X / 100000) - 1;
            var rowIndex = (int)Math.Floor(utm.Y / 100000) + (Zone % 2 == 0 ? 5 : 0);
            Column = ColumnLetters[Zone % 3][Mod(columnIndex, 8)];
            Row = RowLetters[Mod(rowIndex, 20)];
            Easting = (int)Math.Floor(Mod(utm.X, 100000));
            Northing = (int)Math.Floor(Mod(utm.Y, 100000));
        }

        MgrsPosition(int zone, char band, char column, char row, int easting, int northing)
        {
            Zone = zone;
            LatitudeBand = band;
            Column = column;
            Row = row;
            Easting = easting;
            Northing = northing;
        }

        /// <summary>
        /// Reads MGRS text with or without spaces and with 1 to 5 digits each for easting and
        /// northing; null when the text is not a valid reference.
        /// </summary>
        public static MgrsPosition FromString(string text)
        {
            if (text == null)
                return null;
            var match = Pattern.Match(text);
            if (!match.Success)
                return null;

            var zone = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var band = char.ToUpperInvariant(match.Groups[2].Value[0]);
            var column = char.ToUpperInvariant(match.Groups[3].Value[0]);
            var row = char.ToUpperInvariant(match.Groups[4].Value[0]);
            if (zone < 1 || zone > 60 || ColumnLetters[zone % 3].IndexOf(column) < 0)
                return null;

            string eastDigits, northDigits;
            if (match.Groups[6].Value.Length > 0)
            {
                eastDigits = match.Groups[5].Value;
                northDigits = match.Groups[6].Value;
            }
            else
            {
                var digits = match.Groups[5].Value;
                if (digits.Length % 2 != 0)
                    return null;
                eastDigits = digits.Substring(0, digits.Length / 2);
                northDigits = digits.Substring(digits.Length / 2);
            }

            if (eastDigits.Length != northDigits.Length || eastDigits.Length > 5)
                return null;

            return new MgrsPosition(zone, band, column, row, ToMetres(eastDigits), ToMetres(northDigits));
        }

        /// <summary>
        /// The 2000 km cycle of the row letters is resolved by the latitude band: the northing
        /// closest to the middle of the band is taken.
        /// </summary>
        public UtmPosition ToUtmPosition()
        {
            var easting = (ColumnLetters[Zone % 3].IndexOf(Column) + 1) * 100000 + Easting;
            var rowIndex = Mod(RowLetters.IndexOf(Row) - (Zone % 2 == 0 ? 5 : 0), 20);
            var northingInCycle = rowIndex * 100000 + Northing;

            var bandIndex = UtmPosition.LatitudeBands.IndexOf(LatitudeBand);
            var bandMiddle = LatitudeBand == 'X' ? 78 : -80 + bandIndex * 8 + 4;
            var middleNorthing = GeoConversions.LatLonToUtm(bandMiddle, Zone * 6 - 183).Y;
            var cycles = Math.Round((middleNorthing - northingInCycle) / 2000000);
            var northing = northingInCycle + cycles * 2000000;

            return new UtmPosition(easting, northing, Zone, LatitudeBand);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}{1} {2}{3} {4:00000} {5:00000}",
                Zone, LatitudeBand, Column, Row, Easting, Northing);
        }

        static int ToMetres(string digits)
        {
            if (digits.Length == 0)
                return 0;
            return int.Parse(digits.PadRight(5, '0'), CultureInfo.InvariantCulture);
        }

        static int Mod(int value, int modulus) => ((value % modulus) + modulus) % modulus;

        static double Mod(double value, double modulus) => ((value % modulus) + modulus) % modulus;
    }
}
