/*
 * Lists the geometry kinds. Members are numbered from zero in the order written: ParticleSet is 0,
 * BezierCurves is 5, Parallelograms is 16 and Graph is 22, while Unknown is set to -1.
 * Geometry7Converter casts a stored integer straight to this enum, so inserting or reordering
 * members changes which class saved data turns into.
 */
namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// All types of geometry supported.    
    /// </summary>
    public enum GeometryType
    {
        // particle-based systems
        ParticleSet,
        ParticleSetTextured,
        ParticleNetConstL,
        ParticleSetVarL,
        ParticleSetConstSize,

        // graph-based geometries
        BezierCurves,
        BezierChain,
        BSplineLin,
        BSplineQuad,
        BSplineQuadRocaps,
        BSplineCube,
        BSplineCubeRocaps,
        CatmullRom,
        CatmullRomRocaps,
        OptixBezier,
        OptixBezierRocaps,

        // space-filling geometries
        Parallelograms,
        ParallelogramsConstSize,
        Parallelepipeds,
        ParallelepipedsConstSize,
        Tetrahedrons,
        Mesh,
        Graph,

        // default
        Unknown = -1
    };
}
