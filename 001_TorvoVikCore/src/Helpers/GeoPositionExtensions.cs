namespace TorvoVik.Core.Helpers
{
    using TorvoVik.Core.Models;
    using NetTopologySuite.Geometries;

    public static class GeoPositionExtensions
    {
        /// <summary>
        /// Planar distance between UTM easting/northing pairs. Each point is projected with its own
        /// zone and hemisphere.
        /// </summary>
        public static double DistanceBetweenInMeters(this GeoPosition start, GeoPosition end)
        {
            var startUtm = GeoConversions.LatLonToUtm(start);
            var endUtm = GeoConversions.LatLonToUtm(end);

            var startCoordUtm = new Coordinate(startUtm.X, startUtm.Y);
            var endCoordUtm = new Coordinate(endUtm.X, endUtm.Y);

            return startCoordUtm.Distance(endCoordUtm);
        }
    }
}
