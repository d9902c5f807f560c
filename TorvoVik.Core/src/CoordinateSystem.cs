/*
 * Coordinate system setting, kept in preferences as its number's text.
 */
namespace TorvoVik.Core
{
    public enum CoordinateSystem
    {
        Wgs84 = 0,
        Wgs84Utm = 1,
        Mgrs = 2,
    }
}
