 

/*
 * Lists four guide directions; DoPulseGuide maps each by name onto the matching GuideDirections
 * value.
 */
namespace RalviLor.Devices
{
    public enum PulseGuideDirection
    {
        guideNorth,
        guideWest,
        guideSouth,
        guideEast
    };
}
