using System.Runtime.InteropServices;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Two uint32 values, layout of the native uint2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UIntVector2
    {
        /// <summary>
        /// With sequential layout, the field order is the memory order on the native side, so
        /// reordering or adding fields breaks interop.
        /// </summary>
        public uint X;
        public uint Y;

        /// <summary>
        /// Copies the value into both components; for example, new UIntVector2(8) is (8, 8).
        /// </summary>
        public UIntVector2(uint value) : this(value, value) { }

        public UIntVector2(uint x, uint y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Three uint32 values, layout of the native uint3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UIntVector3
    {
        public uint X;
        public uint Y;
        public uint Z;
    }

    /// <summary>
    /// Four uint32 values, layout of the native uint4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UIntVector4
    {
        public uint X;
        public uint Y;
        public uint Z;
        public uint W;
    }

    /// <summary>
    /// Two bytes, layout of the native uchar2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UByteVector2
    {
        public byte X;
        public byte Y;
    }

    /// <summary>
    /// Four bytes, layout of the native uchar4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UByteVector4
    {
        /// <summary>
        /// Four single bytes with no padding, X at the lowest address.
        /// </summary>
        public byte X;
        public byte Y;
        public byte Z;
        public byte W;
    }
}
