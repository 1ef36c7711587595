/*
 * Mirrors native buffer type values as flags; input-output is input OR output, 0x03, and
 * progressive stream is 0x10.
 */
using System;

namespace DralaRia.SharpOptiX
{
    // For compatibility with `RTbuffertype` enum
    [Flags]
    public enum RTbuffertype : uint
    {
        RT_BUFFER_INPUT = 0x01,
        RT_BUFFER_OUTPUT = 0x02,
        RT_BUFFER_INPUT_OUTPUT = RTbuffertype.RT_BUFFER_INPUT | RTbuffertype.RT_BUFFER_OUTPUT,
        RT_BUFFER_PROGRESSIVE_STREAM = 0x10
    }
}
