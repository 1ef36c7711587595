/*
 * Readback program names, one per output channel order, taken from the same source file as
 * postprocessing.
 */
namespace DralaRia.SharpOptiX
{
    public static class ReadbackProgram
    {
        public static readonly string Src = "postproc_2d.cu";
        public static readonly string 
            BGRA = Src + "::write_readback_bgra",
            RGBA = Src + "::write_readback_rgba";
    }
}
