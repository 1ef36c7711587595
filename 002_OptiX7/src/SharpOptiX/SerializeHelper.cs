using System;

namespace DralaRia.SharpOptiX
{
    public static class SerializeHelper
    {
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
