/*
 * Lists the closest-hit material and light programs for radiance rays as strings of the form
 * source file, '::', entry point.
 */
namespace DralaRia.SharpOptiX
{
  public static class RadianceClosestHitProgram
  {
    /// <summary>
    /// Repeats the file name used by RadianceAnyHitProgram and ShadowAnyHitProgram; changing it
    /// here leaves theirs unchanged.
    /// </summary>
    public static readonly string Src = "path_tracing_materials.cu";
    public static readonly string Flat = Src + "::flat_closest_hit";
    public static readonly string Cos = Src + "::cos_closest_hit";
    public static readonly string Dot = Src + "::blurred_dot_closest_hit";
    public static readonly string Diffuse = Src + "::diffuse_closest_hit";
    public static readonly string Reflective = Src + "::reflective_closest_hit";
    public static readonly string Glass = Src + "::glass_closest_hit";
    public static readonly string SoftLight = Src + "::closesthit_light_soft";
    public static readonly string HardLight = Src + "::closesthit_light_hard";
  }
}
