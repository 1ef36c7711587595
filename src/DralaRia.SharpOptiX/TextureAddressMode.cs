/*
 * Texture address modes numbered 0 to 3, from Wrap to Border.
 */
namespace DralaRia.SharpOptiX 
{
    public enum TextureAddressMode
    {
        Wrap,
        Clamp,
        Mirror,
        Border      // not implemented
    }
}
