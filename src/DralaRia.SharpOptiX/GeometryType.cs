/*
 * Geometry primitive kinds with explicit, non-sequential values. Implicit members continue
 * counting from the previous explicit value.
 */
namespace DralaRia.SharpOptiX 
{
    public enum GeometryType
    {
        Unknown,   
        ParticleSet,
        ParticleNetConstL,
        ParticleSetVarL,
        ParticleSetTextured,
        /// <summary>
        /// The ConstSize variants take 18, 19 and 20, and BezierCurves resets the count to 5, so
        /// BezierChain is 6 and Parallelograms is 7.
        /// </summary>
        ParticleSetConstSize = 18,
        BezierCurves = 5,
        BezierChain,
        Parallelograms,
        ParallelogramsConstSize = 19,
        Parallelepipeds = 8,
        ParallelepipedsConstSize = 20, 
        Tetrahedrons = 9, 
        Mesh,
        BSplineLin, 
        BSplineQuad,
        BSplineCube,
        /// <summary>
        /// The count jumps from BSplineCube at 13 to 15, so OptixBezier is 16; Graph takes 14
        /// below.
        /// </summary>
        CatmullRom = 15,
        OptixBezier,
        Ribbon = 17,
        /// <summary>
        /// The Rocaps variants run from 22 to 25.
        /// </summary>
        BSplineQuadRocaps = 22,
        BSplineCubeRocaps,
        CatmullRomRocaps,
        OptixBezierRocaps,
        Graph = 14   // this is a meta primitive
    };
}
