/*
 * Converts between WGS84 latitude/longitude, UTM and MGRS positions using ProjNet coordinate
 * systems. Each UTM conversion builds a fresh transformation between geographic WGS84 and the UTM
 * zone for the chosen hemisphere, so no state is shared between calls. MGRS conversions go through
 * UTM in both directions, with MgrsPosition doing the UTM-to-MGRS step itself.
 */
using TorvoVik.Core.Models;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace TorvoVik.Core.Helpers
{
    [Preserve]
    public static class GeoConversions
    {
        public static UtmPosition LatLonToUtm(GeoPosition gp)
        {
            return LatLonToUtm(gp.Latitude, gp.Longitude);
        }

        public static UtmPosition LatLonToUtm(double latitude, double longitude)
        {
            // The zone comes only from longitude, so a position's zone is fixed before the
            // projection is chosen.
            var zone = CalcUtmZone(longitude);
            // The equator (latitude 0) counts as northern, so it gets the northern UTM system with
            // no false northing offset.
            var north = latitude >= 0;
            var utmCoordSys = ProjectedCoordinateSystem.WGS84_UTM(zone, north);
            var geoCoordSys = GeographicCoordinateSystem.WGS84;

            var transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(geoCoordSys, utmCoordSys);
            // ProjNet takes and returns coordinates in x,y order, so longitude goes first and the
            // result is easting then northing.
            double[] utmPos = transform.MathTransform.Transform(new[] { longitude, latitude });
            // The latitude band letter is worked out from the input latitude, separately from the
            // projection.
            var letter = UtmPosition.GetUtmLatitudeZoneLetter(latitude);
            return new UtmPosition(utmPos[0], utmPos[1], zone, letter);
        }

        public static GeoPosition UtmToLatLon(UtmPosition position)
        {
            return UtmToLatLon(position.X, position.Y, position.Zone, position.IsNorthernHemisphere);
        }

        public static GeoPosition UtmToLatLon(double x, double y, int zone, bool isNorthernHemisphere)
        {
            var utmCoordSys = ProjectedCoordinateSystem.WGS84_UTM(zone, isNorthernHemisphere);
            var geoCoordSys = GeographicCoordinateSystem.WGS84;

            var transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(utmCoordSys, geoCoordSys);
            double[] result = transform.MathTransform.Transform(new[] { x, y });
            // The inverse transform returns longitude then latitude, so the two values are passed
            // in reverse order.
            return new GeoPosition(result[1], result[0]);
        }

        public static MgrsPosition LatLonToMgrs(GeoPosition gp)
        {
            var utm = LatLonToUtm(gp);
            return new MgrsPosition(utm);
        }

        public static MgrsPosition LatLonToMgrs(double latitude, double longitude)
        {
            var utm = LatLonToUtm(latitude, longitude);
            return new MgrsPosition(utm);
        }

        public static GeoPosition MgrsToLatLon(MgrsPosition mgrs)
        {
            return UtmToLatLon(mgrs.ToUtmPosition());
        }

        static int CalcUtmZone(double lon)
        {
            // Zones are 6 degrees wide starting at 180°W, and the cast truncates, e.g. longitude
            // 10.75 gives 190.75 / 6 = 31.79, plus 1 = 32.79, which becomes zone 32.
            return (int)((lon + 180.0) / 6 + 1);
        }
    }
}
