/*
 * Scene object kinds stored in a single byte, numbered 0 to 4.
 */
namespace DralaRia.SharpOptiX
{
    public enum ObjectType : byte
    {
        Unknown,
        Camera,
        Geometry,
        ParallelogramLight,
        SphericalLight
    }
}
