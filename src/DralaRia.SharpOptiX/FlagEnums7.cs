/*
 * Bit-flag enums for choosing geometry buffers, denoiser inputs, geometry options and material
 * properties. Single-bit members combine with bitwise OR, and some members are predefined
 * combinations of others.
 */
using System;

namespace DralaRia.SharpOptiX 
{
    [Flags]
    public enum Buffers : uint
    {
        Positions   = 1,
        Velocities  = 2,
        Colors0     = 4,
        Colors1     = 8,
        /// <summary>
        /// Combines Colors0 and Colors1: 4 | 8 = 12.
        /// </summary>
        Colors      = 12,
        Radii       = 16,
        U           = 32,
        V           = 64,
        W           = 128,
        Vectors     = 224, // [U , V , W]
        V0          = 256,
        V1          = 512,
        V2          = 1024,
        V3          = 2048,
        VNodes      = 3840,  // [V0, V1, V2, V3]
        VertexIdx   = 4096,
        NormalIdx   = 8192,
        TextureMap  = 16384,
        Edges = 32768
    };
    /// <summary>
    /// Rgb, Albedo and Normal are single bits, so RgbAlbedo is 3 and RgbAlbedoNormal is 7; Prev
    /// adds bit 8.
    /// </summary>
    [Flags]
    public enum DenoiserKind
    {
        Rgb             = 1,
        Albedo          = 2,
        Normal          = 4,
        Prev            = 8,
        RgbAlbedo       = Rgb | Albedo,
        RgbAlbedoNormal = Rgb | Albedo | Normal,
    };
    [Flags]
    public enum GeometryFlags : uint 
    {
        /// <summary>
        /// These flags occupy only bits 16 and 17, leaving the low 16 bits free of geometry flags.
        /// </summary>
        FLAG_CONST_COLOR    = 1u << 16,
        FLAG_CONST_SIZE     = 1u << 17,
    }
    [Flags]
    public enum MaterialFlags
    {
        FLAG_CNT_TRANSM     = 1 << 0,
        FLAG_DIFFUSE        = 1 << 1,
        FLAG_REFLECTION     = 1 << 2,
        FLAG_REFRACTION     = 1 << 3,
        /// <summary>
        /// No member uses bit 4 (value 16), so the values jump from 8 to 32.
        /// </summary>
        FLAG_THINWALLED     = 1 << 5,
    }  
}
