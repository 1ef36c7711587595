/*
 * Light shapes: Parallelogram is 0, Spherical is 1.
 */
namespace DralaRia.SharpOptiX
{
    public enum LightType
    {
        Parallelogram = 0,
        Spherical
    }
}
