/*
 * Picks a geometry attributes program; the values are sparse: 0, 2 and 5.
 */
namespace DralaRia.SharpOptiX
{
    public enum GeometryAttributesProgram
    {
        Default = 0,
        DisplacedSurface = 2,
        Custom = 5,
    }
}
