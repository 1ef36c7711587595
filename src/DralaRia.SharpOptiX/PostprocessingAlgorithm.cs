/*
 * Kinds of postprocessing stage; values start at 1, so default 0 matches none.
 */
namespace DralaRia.SharpOptiX
{
    public enum PostprocessingAlgorithm
    {
        Levels = 1, Gamma, CurveGray, CurveRgb, Mask, Denoiser, Overlay
    }

}
