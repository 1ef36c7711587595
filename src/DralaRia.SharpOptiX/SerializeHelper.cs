/*
 * Converts between bool arrays and byte arrays and between arrays of vector structs and flat
 * component arrays. Vector conversions reinterpret memory through MemoryMarshal.Cast, with
 * optional compression of uniform arrays to a single element and matching expansion when a size is
 * given. Null input gives null output in both directions.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;

namespace DralaRia.SharpOptiX
{
    public static class SerializeHelper
    {
        /// <summary>
        /// Each true becomes byte 1 and each false byte 0; an empty array gives an empty array.
        /// </summary>
        public static unsafe byte[]? ToByteArray(bool[]? b)
        {
            if (b == null)
            {
                return null;
            }
            byte[] a = new byte[b.LongLength];
            fixed (bool* p = b)
            fixed (byte* q = a)
            {
                for (long i = 0; i < b.LongLength; i++)
                {
                    *(q + i) = Convert.ToByte(*(p + i) ? 1.0 : 0.0);
                }
            }
            return a;
        }

        /// <summary>
        /// Any nonzero byte becomes true; pinning is skipped for an empty array, which gives an
        /// empty bool array.
        /// </summary>
        public static unsafe bool[]? BoolFromArray(byte[]? a)
        {
            if (a == null)
            {
                return null;
            }
            bool[] b = new bool[a.LongLength];
            if (a.Length > 0)
            {
                fixed (bool* p = b)
                fixed (byte* q = a)
                {
                    for (long i = 0; i < b.LongLength; i++)
                    {
                        *(p + i) = Convert.ToBoolean(*(q + i));
                    }
                }
            }
            return b;
        }

        #region Vector arrays

        // Vector arrays are written as flat arrays of their components. With compress set, an array whose
        // elements are all equal is written as its first element; the readers given a size expand it back.

        public static float[] ToArray<T>(T[] a) where T : unmanaged
        {
            return ToArray(a, false);
        }

        public static float[] ToArray<T>(this T[] a, bool compress) where T : unmanaged
        {
            return Cast<T, float>(a, compress);
        }

        public static byte[] ToArray(this UByteVector2[] a, bool compress)
        {
            return Cast<UByteVector2, byte>(a, compress);
        }

        public static byte[] ToArray(this UByteVector4[] a, bool compress)
        {
            return Cast<UByteVector4, byte>(a, compress);
        }

        public static Vector2[] Vector2FromArray(this float[] a, long size = 0)
        {
            return Expand(Cast<float, Vector2>(a, false), size);
        }

        public static Vector3[] Vector3FromArray(this float[] a, long size = 0)
        {
            return Expand(Cast<float, Vector3>(a, false), size);
        }

        public static Vector4[] Vector4FromArray(this float[] a, long size = 0)
        {
            return Expand(Cast<float, Vector4>(a, false), size);
        }

        public static UByteVector2[] UByteVector2FromArray(this byte[] a, long size = 0)
        {
            return Expand(Cast<byte, UByteVector2>(a, false), size);
        }

        public static UByteVector4[] UByteVector4FromArray(this byte[] a, long size = 0)
        {
            return Expand(Cast<byte, UByteVector4>(a, false), size);
        }

        /// <summary>
        /// Reinterprets the raw memory, so two Vector3 values become six floats. With compress on
        /// and two or more elements all equal to the first, only the first is cast, so one Vector3
        /// gives three floats. MemoryMarshal.Cast drops trailing input too short to fill a whole
        /// output element.
        /// </summary>
        static TOut[] Cast<TIn, TOut>(TIn[] a, bool compress) where TIn : unmanaged where TOut : unmanaged
        {
            if (a == null)
            {
                return null;
            }
            if (compress && a.Length > 1 && Array.TrueForAll(a, x => EqualityComparer<TIn>.Default.Equals(x, a[0])))
            {
                return MemoryMarshal.Cast<TIn, TOut>(a.AsSpan(0, 1)).ToArray();
            }
            return MemoryMarshal.Cast<TIn, TOut>(a.AsSpan()).ToArray();
        }

        /// <summary>
        /// Only a one-element array with size above 1 is expanded: [v] with size 4 becomes four
        /// copies of v, and every other input comes back as it was.
        /// </summary>
        static T[] Expand<T>(T[] a, long size)
        {
            if (a != null && a.Length == 1 && size > 1)
            {
                T[] b = new T[size];
                Array.Fill(b, a[0]);
                return b;
            }
            return a;
        }

        #endregion

        /// <summary>
        /// Writes into an existing array instead of allocating one; the two lengths must match
        /// exactly, and any nonzero byte becomes true.
        /// </summary>
        public static unsafe void FillFromArray(bool[] b, byte[] a)
        {
            if (b.LongLength != a.LongLength)
            {
                throw new ArgumentException("Vector and float array sizes do not match.");
            }
            fixed (bool* p = b)
            fixed (byte* q = a)
            {
                for (long i = 0; i < b.LongLength; i++)
                {
                    *(p + i) = Convert.ToBoolean(*(q + i));
                }
            }
        }
    }
}
