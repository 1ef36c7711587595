/*
 * Holds the string identifiers for the exception program entry, in file::function form.
 */
namespace DralaRia.SharpOptiX
{
  public static class ExceptionProgram
  {
    /// <see cref="DralaRia.SharpOptiX.default_exception.cu"/>
    public static readonly string Src = "default_exception.cu";
    public static readonly string Default = "default_exception.ptx::exception";
  }
}
