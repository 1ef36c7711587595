/*
 * Adds component-wise extension helpers to the System.Numerics Vector2, Vector3 and Vector4 types.
 * For each size there is a largest and a smallest component, a step threshold, and NaN and
 * infinity checks that are true if any single component matches. Vector3 also gets an in-place
 * normalisation that leaves a zero-length vector untouched.
 */
using System;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public static class VectorHelper
    {
        /// <summary>
        /// Max and Min nest Math.Max and Math.Min calls so that every component is compared.
        /// </summary>
        public static float Max(this Vector2 v)
        {
            return Math.Max(v.X, v.Y);
        }
        public static float Min(this Vector2 v)
        {
            return Math.Min(v.X, v.Y);
        }
        /// <summary>
        /// The comparison is strictly greater than, so a component equal to edge gives 0. Example:
        /// Step((0.5,-1)) with the default edge 0 gives (1,0).
        /// </summary>
        public static Vector2 Step(this Vector2 v, float edge = 0.0f)
        {
            return new Vector2(v.X > edge ? 1.0f : 0.0f, v.Y > edge ? 1.0f : 0.0f);
        }
        public static bool IsNaN(this Vector2 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y);
        }
        public static bool IsInf(this Vector2 v)
        {
            return float.IsInfinity(v.X) || float.IsInfinity(v.Y);
        }

        public static float Max(this Vector3 v)
        {
            return Math.Max(v.X, Math.Max(v.Y, v.Z));
        }
        public static float Min(this Vector3 v)
        {
            return Math.Min(v.X, Math.Min(v.Y, v.Z));
        }
        public static Vector3 Step(this Vector3 v, float edge = 0.0f)
        {
            return new Vector3( v.X > edge ? 1.0f : 0.0f, v.Y > edge ? 1.0f : 0.0f, v.Z > edge ? 1.0f : 0.0f);
        }
        public static bool IsNaN(this Vector3 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z);
        }
        public static bool IsInf(this Vector3 v)
        {
            return float.IsInfinity(v.X) || float.IsInfinity(v.Y) || float.IsInfinity(v.Z);
        }
        /// <summary>
        /// Because the parameter is "ref this", the caller's own variable is rescaled to unit
        /// length. A length of 0 fails the check, so a zero vector stays zero instead of being
        /// divided by zero.
        /// </summary>
        public static void NormalizeSafe(ref this Vector3 v)
        {
            float l = v.Length();
            if (l > 0.0f)
                v /= l;
        }

        public static float Max(this Vector4 v)
        {
            return Math.Max(v.X, Math.Max(v.Y, Math.Max(v.Z, v.W)));
        }
        public static float Min(this Vector4 v)
        {
            return Math.Min(v.X, Math.Min(v.Y, Math.Min(v.Z, v.W)));
        }
        /// <summary>
        /// Like the smaller Step overloads, it uses strict greater than on each of the four
        /// components.
        /// </summary>
        public static Vector4 Step(this Vector4 v, float edge = 0.0f)
        {
            return new Vector4(v.X > edge ? 1.0f : 0.0f,
                v.Y > edge ? 1.0f : 0.0f,
                v.Z > edge ? 1.0f : 0.0f,
                v.W > edge ? 1.0f : 0.0f);
        }
        public static bool IsNaN(this Vector4 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z) || float.IsNaN(v.W);
        }
        public static bool IsInf(this Vector4 v)
        {
            return float.IsInfinity(v.X) || float.IsInfinity(v.Y) || float.IsInfinity(v.Z) || float.IsInfinity(v.W);
        }
    }
}
