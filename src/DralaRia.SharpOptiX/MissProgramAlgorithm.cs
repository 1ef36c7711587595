/*
 * Miss program choices, numbered 0 to 4 starting from Default.
 */
namespace DralaRia.SharpOptiX 
{
    public enum MissProgramAlgorithm
    {
        Default,
        AmbientLight,
        AmbientAndVolume,
        TextureFixed,
        TextureEnvironment
    };
}
