/*
 * Kinds of sensor detection; NotTriggered is first, so it is the default value.
 */
namespace TorvoVik.Core.Models
{
    public enum Detection
    {
        NotTriggered,
        Footsteps,
        Vehicle,
        Activity,
        Tamper,
    }
}
