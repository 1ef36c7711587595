/*
 * Flattens a Matrix4x4 into a sixteen-float array, row by row, from M11 through M44.
 */
using System.Numerics;

namespace DralaRia.SharpOptiX
{
  public static class Matrix4x4Helper
  {
    public static float[] RowMajorData(this Matrix4x4 m)
    {
      return new float[] {
        m.M11, m.M12, m.M13, m.M14,
        m.M21, m.M22, m.M23, m.M24,
        m.M31, m.M32, m.M33, m.M34,
        m.M41, m.M42, m.M43, m.M44
      };
    }
  }
}
