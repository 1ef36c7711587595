/*
 * Pixel readback layouts numbered 1 to 6, with Unknown as 0.
 */
namespace DralaRia.SharpOptiX
{
    public enum ReadbackMode
    {
        Unknown = 0,
        RGBA8 = 1,
        BGRA8 = 2,
        RGBA16 = 3,
        BGRA16 = 4,
        RGBA32 = 5,
        BGRA32 = 6
    };
}
