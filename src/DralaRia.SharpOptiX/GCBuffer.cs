/*
 * Holds a GC handle to buffer data, together with the buffer's shape array, a handle for that
 * shape array, and the element type.
 */
using System.Runtime.InteropServices;

namespace DralaRia.SharpOptiX
{
    public struct GCBuffer
    {
        public GCHandle BufferHandle;
        public uint[] Shape;
        public GCHandle ShapeHandle;
        public DataType Type;
    }
}
