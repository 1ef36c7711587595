/*
 * Light shading modes: Soft is 0, Hard is 1.
 */
namespace DralaRia.SharpOptiX
{
    public enum LightShading { Soft = 0, Hard }
}
