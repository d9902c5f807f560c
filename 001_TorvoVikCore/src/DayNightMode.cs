namespace TorvoVik.Core
{
    /// <summary>
    /// The files name each mode under two names; each pair is one value.
    /// </summary>
    public enum DayNightMode
    {
        SystemDefault = 0,
        Default = SystemDefault,
        Light = 1,
        Off = Light,
        Dark = 2,
        On = Dark,
        BatterySaver = 3,
        Auto = BatterySaver,
    }
}
