/*
 * Program names for the postprocessing stages, each made of a CUDA source file name and an entry
 * function joined by "::".
 */
namespace DralaRia.SharpOptiX
{
    public static class PostprocessingProgram
    {
        public static readonly string Src = "postproc_2d.cu";
        public static readonly string
            Levels = Src + "::adjust_levels",
            Gamma = Src + "::tone_mapping",
            CurveGray = Src + "::tone_curve_gray_mapping",
            CurveRgb = Src + "::tone_curve_rgb_mapping",
            Mask = Src + "::apply_frame_mask",
            Overlay = Src + "::apply_frame_overlay";
        /// <summary>
        /// Unlike the other stages, the denoiser name has no source file prefix.
        /// </summary>
        public static readonly string Denoiser = "DLDenoiser";
        
    }
}
