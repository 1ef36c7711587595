using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Light source of the scene: a parallelogram (corner Position, edges U and V) or a sphere (center Position, Radius).
    /// The fields are laid out as the renderer reads them: position, color, u, v, n (3 floats each), radius (float),
    /// type (int32), geometry index (int32).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LightDefinition
    {
        #region Fields

        /// <summary>
        /// Parallelogram corner or sphere center.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 Position;

        /// <summary>
        /// Emitted color.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 Color;

        /// <summary>
        /// First edge of the parallelogram.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 U;

        /// <summary>
        /// Second edge of the parallelogram.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 V;

        /// <summary>
        /// Normal of the parallelogram, normalized U x V (zero for a sphere); set by <see cref="Update"/>.
        /// </summary>
        [JsonIgnore]
        public Vector3 N;

        /// <summary>
        /// Radius of the sphere.
        /// </summary>
        public float Radius;

        /// <summary>
        /// Parallelogram or sphere.
        /// </summary>
        public LightType Type;

        /// <summary>
        /// Index of the primitive showing the light in the scene geometry; -1: not in geometry.
        /// </summary>
        public int GeomIdx;

        #endregion

        #region Constructors

        /// <summary>
        /// Parallelogram light.
        /// </summary>
        public LightDefinition(Vector3 pos, Vector3 color, Vector3 u, Vector3 v)
        {
            Position = pos;
            Color = color;
            U = u;
            V = v;
            N = Vector3.Zero;
            Radius = 0f;
            Type = LightType.Parallelogram;
            GeomIdx = -1;
            Update();
        }

        /// <summary>
        /// Spherical light.
        /// </summary>
        public LightDefinition(Vector3 pos, Vector3 color, float r)
        {
            Position = pos;
            Color = color;
            U = Vector3.Zero;
            V = Vector3.Zero;
            N = Vector3.Zero;
            Radius = r;
            Type = LightType.Spherical;
            GeomIdx = -1;
            Update();
        }

        #endregion

        #region Transformations

        /// <summary>
        /// Recomputes the normal from U and V.
        /// </summary>
        public void Update()
        {
            N = Vector3.Cross(U, V);
            N.NormalizeSafe();
        }

        /// <summary>
        /// Rotates the light about its center.
        /// </summary>
        public void RotateBy(Matrix4x4 m)
        {
            // Center of the parallelogram. For a sphere U and V are zero, so this is Position
            // itself and the sphere stays put.
            Vector3 c = Position + 0.5f * (U + V);
            // TransformNormal ignores the translation part of m, so only the edge directions turn.
            U = Vector3.TransformNormal(U, m);
            V = Vector3.TransformNormal(V, m);
            // The corner is put back so the center stays fixed. Example: Position (0,0,0), U
            // (2,0,0) and V (0,2,0) give center (1,1,0). A 90° turn about Z makes U (0,2,0), V
            // (-2,0,0) and Position (2,0,0).
            Position = c - 0.5f * (U + V);
            Update();
        }

        /// <summary>
        /// Scales the light about its center: the edges of a parallelogram, the radius of a sphere.
        /// </summary>
        public void ScaleBy(float s)
        {
            Vector3 c = Position + 0.5f * (U + V);
            // N is left unchanged because (sU) × (sV) = s²(U × V) keeps its direction for any
            // nonzero s.
            U *= s;
            V *= s;
            Position = c - 0.5f * (U + V);
            Radius *= s;
        }

        #endregion

        #region Marshalling

        /// <summary>
        /// Copies the lights to unmanaged memory, to be freed with <see cref="Marshal.FreeHGlobal"/>.
        /// </summary>
        public static unsafe IntPtr MarshalArray(ref LightDefinition[] lights)
        {
            // The byte count is worked out in 64-bit arithmetic, so two lights take 144 bytes. The
            // caller owns the block.
            long size = (long)lights.Length * sizeof(LightDefinition);
            IntPtr ptr = Marshal.AllocHGlobal((IntPtr)size);
            fixed (LightDefinition* p = lights)
            {
                Buffer.MemoryCopy(p, ptr.ToPointer(), size, size);
            }
            return ptr;
        }

        #endregion
    }
}
