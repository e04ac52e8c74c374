/*
 * Roles a power port can fill; SetRCUMode looks up one port for each value.
 */
namespace RalviLor.Devices
{
    public enum RCUPortType
    {
        ThAr = 0,
        Flat = 1,
        FlipMirror = 2
    }
}
