// ReSharper disable IdentifierTypo
// ReSharper disable InconsistentNaming

namespace DralaRia.SharpEncoder
{
    /// <summary>
    /// Every value except UNDEFINED is a distinct single bit, so several formats can be ORed into
    /// one uint mask without collision. Any added value needs an unused bit.
    /// </summary>
    public enum NvEncBufferFormat : uint
    {
        UNDEFINED               = 0x00000000,
        NV12                    = 0x00000001, /* Semi-Planar YUV [Y plane followed by interleaved UV plane]                   */
        YV12                    = 0x00000010, /* Planar YUV [Y plane followed by V and U planes]                              */
        IYUV                    = 0x00000100, /* Planar YUV [Y plane followed by U and V planes]                              */
        YUV444                  = 0x00001000, /* Planar YUV [Y plane followed by U and V planes]                              */
        YUV420_10BIT            = 0x00010000, /* 10 bit Semi-Planar YUV [Y plane followed by interleaved UV plane]. Each pixel of size 2 bytes. Most Significant 10 bits contain pixel data. */
        YUV444_10BIT            = 0x00100000, /* 10 bit Planar YUV444 [Y plane followed by U and V planes]. Each pixel of size 2 bytes. Most Significant 10 bits contain pixel data.          */
        /// <summary>
        /// Because the layout is defined on a 32-bit word, a little-endian machine stores each
        /// pixel's bytes as B, G, R, A.
        /// </summary>
        ARGB                    = 0x01000000, /* 8 bit Packed A8R8G8B8. This is a word-ordered format where a pixel is represented by a 32-bit word with B in the lowest 8 bits, G in the next 8 bits, R in the 8 bits after that and A in the highest 8 bits. */
        ARGB10                  = 0x02000000, /* 10 bit Packed A2R10G10B10. This is a word-ordered format where a pixel is represented by a 32-bit word with B in the lowest 10 bits, G in the next 10 bits, R in the 10 bits after that and A in the highest 2 bits. */
        AYUV                    = 0x04000000, /* 8 bit Packed A8Y8U8V8. This is a word-ordered format where a pixel is represented by a 32-bit word with V in the lowest 8 bits, U in the next 8 bits, Y in the 8 bits after that and A in the highest 8 bits. */
        ABGR                    = 0x10000000, /* 8 bit Packed A8B8G8R8. This is a word-ordered format where a pixel is represented by a 32-bit word with R in the lowest 8 bits, G in the next 8 bits, B in the 8 bits after that and A in the highest 8 bits. */
        ABGR10                  = 0x20000000, /* 10 bit Packed A2B10G10R10. This is a word-ordered format where a pixel is represented by a 32-bit word with R in the lowest 10 bits, G in the next 10 bits, B in the 10 bits after that and A in the highest 2 bits. */
    }

    public enum NvEncCodec
    {
        /// <summary>
        /// Default is listed first so it gets value 0, which means an unset field of this type
        /// reads as Default.
        /// </summary>
        Default,
        H264,
        HEVC,
        AV1,
    }

    public enum NvEncPreset
    {
        Default,
        /// <summary>
        /// Declaration order fixes the numbers, so P1 through P7 hold 1 through 7. Reordering would
        /// change stored or passed values.
        /// </summary>
        P1, P2, P3, P4, P5, P6, P7,
    }

    public enum NvEncProfile
    {
        Default,
        Baseline, Main, High, High444, HevcMain, HevcMain10, HevcFrext,
    }
}
