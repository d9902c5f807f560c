namespace TorvoVik.Core.Models
{
    /// <summary>
    /// A WGS84 position in degrees.
    /// </summary>
    public class GeoPosition
    {
        public GeoPosition(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }
}
