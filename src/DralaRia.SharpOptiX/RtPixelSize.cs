/*
 * Preset render sizes. NotSpecified is 0, so it is also the default value of this enum.
 */
namespace DralaRia.SharpOptiX
{
    public enum RtPixelSize
    {
        NotSpecified,
        LandscapeHD,
        PortraitHD23,
        PortraitHD34,
        Landscape4K,
        Portrait4K23,
        Portrait4K34,
        Landscape50x36cm,
        Portrait50x36cm
    }
}
