/*
 * Texture sampling filters: Nearest is 0, Trilinear is 1.
 */
namespace DralaRia.SharpOptiX 
{
    public enum TextureFilterMode
    {
        Nearest,
        Trilinear
    }
}
