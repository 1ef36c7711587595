/*
 * Texture mapping kinds numbered from 1, so 0 has no member.
 */
namespace DralaRia.SharpOptiX 
{
    public enum TextureMapping
    {
        Flat = 1,
        Spherical = 2
    }
}
