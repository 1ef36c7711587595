/*
 * Names the miss programs as strings, each made by appending '::' and an entry name to the shared
 * source file name.
 */
namespace DralaRia.SharpOptiX
{
  public static class MissProgram
  {
    public static readonly string Src = "path_tracing_miss.cu";
    /// <summary>
    /// Static initializers run in textual order, so Src must stay declared above every field built
    /// from it.
    /// </summary>
    public static readonly string Default = Src + "::miss";
    public static readonly string AmbientLight = Src + "::ambient_miss";
    public static readonly string AmbientAndVolume = Src + "::ambient_and_vol_miss";
    public static readonly string TextureFixed = Src + "::texturecart_miss";
    public static readonly string TextureEnvironment = Src + "::envtexture_miss";
  }
}
