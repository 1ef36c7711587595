/*
 * Lists the any-hit programs for radiance rays, each identifier joining the materials source file
 * name and an entry point with '::'.
 */
namespace DralaRia.SharpOptiX
{
  /// <see cref="DralaRia.SharpOptiX.path_tracing_materials.cu"/>
  public static class RadianceAnyHitProgram
  {
    public static readonly string Src = "path_tracing_materials.cu";
    public static readonly string TransparencyThr = Src + "::any_hit_transparency";
    public static readonly string FrontFaceOnly = Src + "::any_hit_frontface_only";
    public static readonly string BackFaceOnly = Src + "::any_hit_backface_only";
  }
}
