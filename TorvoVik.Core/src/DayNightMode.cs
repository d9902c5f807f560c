/*
 * Theme setting, kept in preferences as its number's text, for example "2" for Dark.
 */
namespace TorvoVik.Core
{
    public enum DayNightMode
    {
        SystemDefault = 0,
        Light = 1,
        Dark = 2,
        BatterySaver = 3,
    }
}
