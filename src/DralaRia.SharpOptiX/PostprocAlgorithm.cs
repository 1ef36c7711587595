/*
 * Post-processing algorithm codes as unsigned values starting at 1. Value 7 is not named, so the
 * denoiser codes run from 8 to 11.
 */
namespace DralaRia.SharpOptiX
{
    public enum PostprocAlgorithm : uint
    {
        Levels                      = 1,
        Gamma                       = 2,
        TonemapGray                 = 3,
        TonemapRgb                  = 4,
        TextureMul                  = 5,
        TextureAdd                  = 6,
        DenoiserHDR                 = 8,
        DenoiserUp2                 = 9,
        OIDenoiserLDR               = 10,
        OIDenoiserHDR               = 11,
    }
}
