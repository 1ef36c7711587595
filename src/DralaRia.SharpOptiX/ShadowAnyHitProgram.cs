/*
 * Lists the any-hit programs for shadow rays as materials-file-qualified entry point names.
 */
namespace DralaRia.SharpOptiX
{
  public static class ShadowAnyHitProgram
  {
    public static readonly string Src = "path_tracing_materials.cu";
    public static readonly string Default = Src + "::any_hit";
    public static readonly string TransparencyThr = Src + "::any_hit_shadow_transparency";
  }
}
