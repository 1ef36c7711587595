/*
 * Buckets point indices of a point set into a uniform 3D grid of cubic cells so that neighbourhood
 * queries scan only nearby cells instead of every point. Redo sizes the grid from the set's bounds
 * and brick size, allocates one list per cell and fills them through UpdateIdx. UpdateIdx can be
 * called again on its own to rebin moved points, keeping the grid built by Redo. Both Apply
 * overloads map a query position to its cell the same way and visit every index stored in the
 * surrounding block of cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DralaRia.SharpOptiX {
    /// <summary>
    /// regular grid indexing data structure for 3D points used for fast spatial queries and operations
    /// indexes the positions of a geometry7 point set
    /// </summary>
    public class Atlas {
        #region geometrical attributes
        /// <summary>
        /// One list of point indices per cell, indexed [i, j, k] within Kx, Ky, Kz; after UpdateIdx
        /// each point index sits in exactly one cell.
        /// </summary>
        private List<long>[,,] _idx;
        
        public Vector3 Min { get; private set; }
        public Vector3 Max { get; private set; }

        public float BrickSize { get; private set; }
        public long Kx { get; private set; }
        public long Ky { get; private set; }
        public long Kz { get; private set; }
        #endregion

        #region construction

        public Atlas(Geometry7PointSet pset, float brickSize) {
            Redo(pset, brickSize);
        }

        public void Redo(Geometry7PointSet pset, float brickSize) {

            BrickSize = brickSize;
            Min = pset.Min;
            Max = pset.Max;

            // Counts round up so the cells cover the whole extent, with a floor of one so a flat
            // or single-point set still gets a cell; extent 10 with brick size 3 gives ceil(3.33)
            // = 4 cells.
            Kx = Math.Max(1, (long) Math.Ceiling((Max.X - Min.X) / BrickSize));
            Ky = Math.Max(1, (long) Math.Ceiling((Max.Y - Min.Y) / BrickSize));
            Kz = Math.Max(1, (long) Math.Ceiling((Max.Z - Min.Z) / BrickSize));

            _idx = new List<long>[Kx, Ky, Kz];
            for (long i = 0; i < Kx; i++) {
                for (long j = 0; j < Ky; j++) {
                    for (long k = 0; k < Kz; k++) {
                        _idx[i, j, k] = new List<long>(4);
                    }
                }
            }
            UpdateIdx(pset);
        }

        public unsafe void UpdateIdx(Geometry7PointSet pset) {
            for (long i = 0; i < Kx; i++) {
                for (long j = 0; j < Ky; j++) {
                    for (long k = 0; k < Kz; k++) {
                        // Lists are cleared rather than reallocated so their capacity is reused
                        // between rebinnings.
                        _idx[i, j, k].Clear();
                    }
                }
            }
            fixed (Vector3* p = pset.Positions){
                var ptr = p;
                var sc = 1f / BrickSize;
                var lowerBound = new Vector3(0);
                var upperBound = new Vector3(Kx - 1,Ky-1,Kz-1);
                
                for (long sphereIdx = 0; sphereIdx < pset.Size; sphereIdx++) {
                    // Scaling by the inverse brick size turns offsets from Min into cell
                    // coordinates, and clamping pushes points on Max or outside the bounds into
                    // edge cells; extent 9 with brick 3 gives 3 cells, and a point at Max maps to
                    // 3.0, clamped to 2.
                    var clampedP = Vector3.Clamp(sc * (ptr[sphereIdx] - Min), lowerBound, upperBound);
                    var i = (long) Math.Floor(clampedP.X);
                    var j = (long) Math.Floor(clampedP.Y);
                    var k = (long) Math.Floor(clampedP.Z);
                    _idx[i, j, k].Add(sphereIdx);
                }
            }
        }

        /// <summary>
        /// Runs Op on every index in the cells within margin cells of p's cell on each axis,
        /// clipped to the grid, so margin 1 covers up to 27 cells; indices are not filtered by
        /// distance.
        /// </summary>
        public void Apply(Vector3 p, Action<long> Op, long margin = 1) {

            var sc = 1f / BrickSize;
            var lowerBound = new Vector3(0);
            var upperBound = new Vector3(Kx - 1, Ky - 1, Kz - 1);
            var clampedP = Vector3.Clamp(sc * (p - Min), lowerBound, upperBound);

            var ci = (long) Math.Floor(clampedP.X);
            var cj = (long) Math.Floor(clampedP.Y);
            var ck = (long) Math.Floor(clampedP.Z);

            var iiStart = Math.Max(0,ci - margin);
            // Stop bounds are exclusive, hence the +1, and clipping to Kx keeps windows near the
            // edge inside the array.
            var iiStop = Math.Min(Kx, ci + margin + 1);

            var jjStart = Math.Max(0, cj - margin);
            var jjStop = Math.Min(Ky, cj + margin + 1);

            var kkStart = Math.Max(0, ck - margin);
            var kkStop = Math.Min(Kz, ck + margin + 1);
            
            for (long i = iiStart; i < iiStop; i++) {
                for (long j = jjStart; j < jjStop; j++) {
                    for (long k = kkStart; k < kkStop; k++) {
                        var lst = _idx[i, j, k];
                        for (long l = 0; l < lst.Count; l++) {
                            Op(lst[(int)l]);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Walks the same cells as the Action overload but returns false as soon as Op returns
        /// false, and true if every visited index passes or none are found.
        /// </summary>
        public bool Apply(Vector3 p, Func<long, bool> Op, long margin = 1) {

            var sc = 1f / BrickSize;
            var lowerBound = new Vector3(0);
            var upperBound = new Vector3(Kx - 1, Ky - 1, Kz - 1);
            var clampedP = Vector3.Clamp(sc * (p - Min), lowerBound, upperBound);

            var ci = (long) Math.Floor(clampedP.X);
            var cj = (long) Math.Floor(clampedP.Y);
            var ck = (long) Math.Floor(clampedP.Z);

            var iiStart = Math.Max(0,ci - margin);
            var iiStop = Math.Min(Kx, ci + margin + 1);

            var jjStart = Math.Max(0, cj - margin);
            var jjStop = Math.Min(Ky, cj + margin + 1);

            var kkStart = Math.Max(0, ck - margin);
            var kkStop = Math.Min(Kz, ck + margin + 1);
            
            for (long i = iiStart; i < iiStop; i++) {
                for (long j = jjStart; j < jjStop; j++) {
                    for (long k = kkStart; k < kkStop; k++) {
                        var lst = _idx[i, j, k];
                        for (long l = 0; l < lst.Count; l++) {
                            if(!Op(lst[(int)l]))
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        #endregion
    }
}
