namespace TorvoVik.Core.Helpers
{
    using TorvoVik.Core.Models;
    using NetTopologySuite.Geometries;
    using ProjNet.CoordinateSystems;
    using ProjNet.CoordinateSystems.Transformations;

    public static class GeoPositionExtensions
    {
        /// <summary>
        /// Planar distance between UTM easting/northing pairs. Both points are projected with the
        /// start's zone and hemisphere, so that their eastings and northings share one frame.
        /// </summary>
        public static double DistanceBetweenInMeters(this GeoPosition start, GeoPosition end)
        {
            var startUtm = GeoConversions.LatLonToUtm(start);
            var toStartZone = new CoordinateTransformationFactory().CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84,
                ProjectedCoordinateSystem.WGS84_UTM(startUtm.Zone, startUtm.IsNorthernHemisphere));
            var endUtm = toStartZone.MathTransform.Transform(new[] { end.Longitude, end.Latitude });

            var startCoordUtm = new Coordinate(startUtm.X, startUtm.Y);
            var endCoordUtm = new Coordinate(endUtm[0], endUtm[1]);

            return startCoordUtm.Distance(endCoordUtm);
        }
    }
}
