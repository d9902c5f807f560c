namespace TorvoVik.Core
{
    /// <summary>
    /// The files name each system under two names; each pair is one value.
    /// </summary>
    public enum CoordinateSystem
    {
        Wgs84 = 0,
        LatLon = Wgs84,
        Wgs84Utm = 1,
        Utm = Wgs84Utm,
        Mgrs = 2,
    }
}
