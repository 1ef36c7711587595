/*
 * Mirrors native buffer flag values as bit flags that combine by bitwise OR into one uint.
 */
using System;

namespace DralaRia.SharpOptiX
{
    // For compatibility with `RTbufferflag` enum
    [Flags]
    public enum RTbufferflag : uint
    {
        RT_BUFFER_GPU_LOCAL = 4,
        RT_BUFFER_COPY_ON_DIRTY = 8,
        RT_BUFFER_DISCARD_HOST_MEMORY = 32,
        RT_BUFFER_LAYERED = 1 << 21,
        RT_BUFFER_CUBEMAP = 1 << 22
    }
}
