/*
 * Element data types stored as 32-bit unsigned values, starting at UByteType = 1, so 0 has no
 * name.
 */
using System;

namespace DralaRia.SharpOptiX
{
    public enum DataType : UInt32
    {
        UByteType = 1,
        IntType,
        UIntType,
        FloatType,
    }
}
