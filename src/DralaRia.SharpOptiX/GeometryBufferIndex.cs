/*
 * Maps named geometry buffers to slot indices 0 to 6, and several names share one slot.
 */
namespace DralaRia.SharpOptiX
{
    // must match _geometry_struct_type_::Array.k_positions etc. 
    public enum GeometryBufferIndex : uint
    {
        /// <summary>
        /// The seven slots are 0 to 6, and the named indices below stay in that range;
        /// NotImplemented is uint.MaxValue.
        /// </summary>
        NBuffers        = 7,
        NotImplemented  = uint.MaxValue,

        Positions       = 0,
        Colors          = 1,
        Colors0         = Colors,
        Indices         = 2,
        Edges           = 3,
        Normals         = 3,

        NormalsIdx      = 4,
        TexCoords       = 5,
        TexCoordsIdx    = 6,
        /// <summary>
        /// U, V, W, R, V0 to V3 and Colors1 reuse slots taken by other names; for example, Edges,
        /// Normals, V and V1 are all 3.
        /// </summary>
        U               = 2,
        V               = 3,
        W               = 4,
        R               = 4,
        V0              = 0,
        V1              = 3,
        V2              = 5,
        V3              = 6,
        Colors1         = 2,
    }
}
