/*
 * Work distribution modes: uniform, or balanced by relative or absolute noise, valued 0 to 2.
 */
namespace DralaRia.SharpOptiX
{
    public enum WorkDistribution
    {
        Uniform = 0,
        RelNoiseBalanced = 1,
        AbsNoiseBalanced = 2
    }
}
