/*
 * Keeps an indexed triangle mesh on the CPU and mirrors it into a native ray-tracing context
 * through Dll7 calls. Its vertex data comes from the base point set; this type adds vertex
 * indices, optional per-corner normal and texture-coordinate indices, and a derived edge list.
 * Arrays must be sized in the order Resize, ResizeIdx, then ResizeNormals or ResizeTextureMap,
 * because each step clears or sizes the arrays after it. Upload sends every buffer and marks the
 * mesh uploaded, Update resends only the buffers named in a mask, and SyncToGpuData copies
 * GPU-modified buffers back. Other members build topology (grids, OBJ import, cloning, edge
 * splitting, normals, edges) and nudge Velocities with edge springs and inverse-square attraction.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Class for managing unstructured triangle 3D mesh geometry for OptiX 7 ray tracer.
    /// </summary>
    public class Mesh7 : Geometry7PointSet
    {
        /// <summary>
        /// Paired entry by entry with bufferSizes and passed, pinned, to ApiSetupTrianglesGeometry
        /// in Register along with bufferCount, so both arrays must keep exactly bufferCount entries
        /// in matching order.
        /// </summary>
        private readonly uint[] bufferTypes = new uint[] { 1, 0, 2, 3, 4, 5, 6 };
        /// <summary>
        /// Sizes line up position by position with bufferTypes; 12 equals three 4-byte components
        /// (as in a Vector3 or a UIntVector3 triangle) and 8 equals two (as in a Vector2).
        /// </summary>
        private readonly uint[] bufferSizes = new uint[] { 12,           // position(float 4)
                                                                    12, // user data (float 4)
                                                                    12,  // normal(float 4)
                                                                    12, // vertex index(uint 4)
                                                                    12, // normal index(uint 4)
                                                                    8,  // texture coordinates(float 2)
                                                                    12 // texture coordinates indices(uint 4)
                                                                    };
        /// <summary>
        /// Translates the public Buffers flags into native buffer slots; Buffers.Vectors resolves
        /// to the normals slot, and only these three flags have an entry.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        {
            {Buffers.Positions, GeometryBufferIndex.Positions },
            {Buffers.Vectors, GeometryBufferIndex.Normals },
            {Buffers.Colors, GeometryBufferIndex.Colors }
        };

        /// <summary>
        /// Element count handed to ApiSetupTrianglesGeometry for the two pinned arrays above; it
        /// must equal their length or the native side reads past them.
        /// </summary>
        private const uint bufferCount = 7;

        /// <summary>
        /// Left out of JSON, so a deserialized mesh starts with the default SurfaceProperties
        /// created by the initializer.
        /// </summary>
        [JsonIgnore]
        public SurfaceProperties Surface { get; private set; } = new SurfaceProperties();

        /// <summary>
        /// Normals as they are uploaded: either a separate buffer holding rotated copies, or the
        /// Normals array itself when ApplyRotation finds no rotation to apply.
        /// </summary>
        private Vector3[] _normalsRotated;

        /// <summary>
        /// Looks the flag up in bufferIndexMap; any Buffers value other than Positions, Vectors or
        /// Colors raises the dictionary's KeyNotFoundException.
        /// </summary>
        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Builds and immediately registers the mesh in the given native context, so a missing
        /// material or failed native setup surfaces here as an exception.
        /// </summary>
        public static Mesh7 Create(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new Mesh7(context, name, material, materials, textures);
        }

        /// <summary>
        /// Registers like Create and then calls Resize, which sizes the vertex-based arrays of the
        /// base class to nPrimitives and leaves Indexes, Normals, NormalsIndexes and Edges null
        /// until they are set up separately.
        /// </summary>
        public static Mesh7 CreateN(uint context, string name, string material, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            Mesh7 m = new Mesh7(context, name, material, materials, textures);
            m.Resize(nPrimitives);

            return m;
        }

        /// <summary>
        /// Binds the mesh to a native context once and stores the native handle; returns false
        /// without doing anything when a context is already set, true after a successful setup, and
        /// throws otherwise.
        /// </summary>
        public override unsafe bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // A nonzero Context means an earlier Register succeeded or at least started, so a
            // second call is refused rather than creating another native geometry.
            if (Context != 0)
            {
                return false;
            }
            // Context is stored before the material lookup, so if the lookup throws, the mesh
            // still reports this context and later Register calls return false.
            Context = context;
            // The material name is resolved against the supplied dictionary; an unknown name
            // aborts registration with an exception naming the material.
            if (!materials.TryGetValue(Material, out Material7 material))
            {
                throw new ApplicationException(string.Format("Material {0} not found.", Material));
            }

            StringBuilder log = new StringBuilder(8192);

            // Both buffer descriptor arrays are pinned only for the duration of the native call
            // that reads them.
            fixed (uint* tptr = bufferTypes, sptr = bufferSizes)
            {
                // The native call returns a positive geometry handle on success; zero or a
                // negative value is treated as failure below.
                int result = Dll7.ApiSetupTrianglesGeometry(context, (uint)GeometryType.Mesh, 0, tptr, sptr, bufferCount, (uint)material, null);
                // A positive result doubles as the handle, so it is cast to uint and kept for
                // every later upload, update and download call.
                if (result > 0)
                {
                    Handle = (uint)result;
                }
                else
                {
                    string msg = "Mesh construction failed.";
                    // Log text is appended to the exception message only when the builder holds
                    // more than one character.
                    if (log.Length > 1)
                        msg += Environment.NewLine + log.ToString();
                    throw new ApplicationException(msg);
                }

            }

            return true;
        }

        /// <summary>
        /// Registers right away, so an instance built through this constructor is already bound to
        /// the native context when construction finishes, or construction throws.
        /// </summary>
        protected Mesh7(uint context, string name, string material, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures) : base(name, 0, material)
        {
            Type = GeometryType.Mesh;

            Register(context, materials, textures);
        }

        #region deserialization constructors
        /// <summary>
        /// Used by Json.NET; no registration happens here, so Context stays 0 and Register has to
        /// be called before any upload.
        /// </summary>
        [JsonConstructor]
        public Mesh7(string name, long size, string material) : base(name, size, material)
        {
            Type = GeometryType.Mesh;
        }

        /// <summary>
        /// Creates an unregistered mesh with only a name; Register must follow before the mesh can
        /// be uploaded.
        /// </summary>
        public static Mesh7 Create(string name)
        {
            return new Mesh7(name);
        }
        /// <summary>
        /// Does not register, leaving Context at 0 for a later Register call.
        /// </summary>
        protected Mesh7(string name) : base(name)
        {
            Type = GeometryType.Mesh;
        }
        #endregion
        /// <summary>
        /// Only the vertex index array decides this; Upload returns false while Indexes is null,
        /// even if positions exist.
        /// </summary>
        public override bool IsInitialized
        {
            get { return Indexes != null; }
        }
        /// <summary>
        /// After the base resizes the vertex arrays, every array that indexes into vertices or
        /// depends on them is dropped, because its indices may no longer fit the new vertex count.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            Indexes = null;
            Normals = null;
            NormalsIndexes = null;
            Edges = null;
        }
        /// <summary>
        /// Replaces Indexes with a zero-filled array of idxSize entries, discarding its old
        /// contents; callers such as Grow and CreateClone copy data back in afterwards.
        /// </summary>
        public void ResizeIdx(long idxSize)
        {
            Indexes = new uint[idxSize];
            Edges = null;
            // NormalsIndexes is kept only when its length still matches the new index array
            // one-to-one; otherwise it is cleared, which also turns HasNormals false.
            if (NormalsIndexes != null && idxSize != NormalsIndexes.Length)
            {
                NormalsIndexes = null;
            }
            IsUploaded = false;
            IsUpToDate = false;
        }
        /// <summary>
        /// Allocates nSize normal vectors and one normal index per vertex index; when Indexes is
        /// null the normal index array stays null, so ResizeIdx has to run first for HasNormals to
        /// become true.
        /// </summary>
        public void ResizeNormals(long nSize)
        {
            Normals = new Vector3[nSize];
            // Normal indices are per corner, not per vertex, so their count follows Indexes.Length
            // rather than nSize.
            NormalsIndexes = Indexes == null ? null : new uint[Indexes.Length];
            IsUploaded = false;
            IsUpToDate = false;
        }
        /// <summary>
        /// Same per-corner scheme as ResizeNormals: nSize texture coordinates plus one texture
        /// index per vertex index, which stays null when Indexes is null.
        /// </summary>
        public void ResizeTextureMap(long nSize)
        {
            TextureMap = new Vector2[nSize];
            TextureMapIndexes = Indexes == null ? null : new uint[Indexes.Length];
            IsUploaded = false;
            IsUpToDate = false;
        }
        /// <summary>
        /// Fills Indexes for a width by height grid of vertices stored row by row (vertex index =
        /// row * width + column), two triangles per cell, and returns how many indices were
        /// written; any tail slots after them are left zero.
        /// </summary>
        public unsafe long InitIdxFromPlane(long width, long height, long tail = 0)
        {
            // The size check applies only without a tail; with a tail the vertex count is not
            // compared to width * height.
            if (tail == 0 && width * height != Size)
            {
                throw new ArgumentException(string.Format("Plane width({0}) * height({1}) does not mach Vertices array size({2}).", width, height, Size));
            }

            // The tail has to hold whole triangles; for example a tail of 6 reserves room for two
            // extra triangles.
            if (tail % 3 != 0)
            {
                throw new ArgumentException("Tail is not multiplicity of 3.");
            }
            // Each cell yields 6 indices; for width 3 and height 2 that is 6 * 2 * 1 = 12 indices
            // plus the tail.
            ResizeIdx(6 * (width - 1) * (height - 1) + tail);
            long m = 0;
            fixed (uint* idx = Indexes)
            {
                for (long i = 0; i < height - 1; i++)
                {
                    // z0 is the first vertex of row i and z1 the first vertex of the row below it.
                    long z0 = i * width;
                    long z1 = (i + 1) * width;
                    for (long j = 0; j < width - 1; j++)
                    {
                        // For width 3 the first cell gives triangles (0, 3, 4) and (0, 4, 1), both
                        // with the same winding.
                        idx[m++] = (uint)(z0 + j);
                        idx[m++] = (uint)(z1 + j);
                        idx[m++] = (uint)(z1 + j + 1);
                        idx[m++] = (uint)(z0 + j);
                        idx[m++] = (uint)(z1 + j + 1);
                        idx[m++] = (uint)(z0 + j + 1);
                    }
                }
            }
            // m equals 6 * (width - 1) * (height - 1), which is also the offset at which the tail
            // slots begin.
            return m;
        }

        /// <summary>
        /// Indexes a width by height vertex grid like InitIdxFromPlane and can close the surface by
        /// adding seam triangles: wrapU joins the last column to the first in every row pair, wrapV
        /// joins the last row to the first row.
        /// </summary>
        public unsafe void InitIdxFromParamSurface(long width, long height, bool wrapU = false, bool wrapV = false)
        {
            long m = 0;

            // m first collects the seam sizes: wrapV needs one pair of triangles per column gap (6
            // * (width - 1) indices) and wrapU one pair per row gap (6 * (height - 1)).
            if (wrapV)
            {
                m += 6 * (width - 1);
            }

            if (wrapU)
            {
                m += 6 * (height - 1);
            }

            // For width 4, height 3 and both wraps the total is 6 * 3 * 2 + 6 * 2 + 6 * 3 = 36 +
            // 12 + 18 = 66 indices; no check against Size is made here.
            ResizeIdx(6 * (width - 1) * (height - 1) + m);
            // m is reused as the write cursor, so the seam loops below continue right after the
            // grid triangles.
            m = 0;
            fixed (uint* idx = Indexes)
            {
                for (long i = 0; i < height - 1; i++)
                {
                    long z0 = i * width;
                    long z1 = (i + 1) * width;
                    for (long j = 0; j < width - 1; j++)
                    {
                        idx[m++] = (uint)(z0 + j);
                        idx[m++] = (uint)(z1 + j);
                        idx[m++] = (uint)(z1 + j + 1);
                        idx[m++] = (uint)(z0 + j);
                        idx[m++] = (uint)(z1 + j + 1);
                        idx[m++] = (uint)(z0 + j + 1);
                    }
                }

                // The wrapU seam is written before the wrapV seam, so the wrapU triangles occupy
                // the slots right after the grid.
                if (wrapU)
                {
                    for (long i = 0; i < height - 1; i++)
                    {
                        long z0 = i * width;
                        // z01 is the last vertex of row i and z11 the last vertex of row i + 1;
                        // the cell is closed between them and the first vertices z0 and z1 of the
                        // same rows.
                        long z01 = (i + 1) * width - 1;
                        long z1 = (i + 1) * width;
                        long z11 = (i + 2) * width - 1;
                        // For width 4 and row 0 this writes (3, 7, 4) and (3, 4, 0).
                        idx[m++] = (uint)(z01);
                        idx[m++] = (uint)(z11);
                        idx[m++] = (uint)(z1);
                        idx[m++] = (uint)(z01);
                        idx[m++] = (uint)(z1);
                        idx[m++] = (uint)(z0);

                    }
                }

                if (wrapV)
                {
                    // zm1 is the first vertex of the last row; each column gap is bridged to the
                    // same columns of row 0.
                    long zm1 = (height - 1) * width;
                    for (long j = 0; j < width - 1; j++)
                    {
                        // For width 4 and height 3 the first wrapV pair is (8, 0, 9) and (9, 0,
                        // 1).
                        idx[m++] = (uint)(zm1 + j);
                        idx[m++] = (uint)(j);
                        idx[m++] = (uint)(zm1 + j + 1);
                        idx[m++] = (uint)(zm1 + j + 1);
                        idx[m++] = (uint)(j);
                        idx[m++] = (uint)(j + 1);
                    }
                }
            }


        }

        /// <summary>
        /// Splits triangle edges longer than minL at their midpoint, one vertex per pass, and
        /// returns how many vertices were added; a split triangle is examined again, so it keeps
        /// splitting until all three of its edges are at most minL long.
        /// </summary>
        public unsafe long Grow(float minL)
        {
            // Squared lengths are compared against minL squared so no square roots are needed;
            // minL 0.5 gives a threshold of 0.25.
            float l2 = minL * minL;
            List<UIntVector2> newEdges = new List<UIntVector2>();
            // Local copy of the edge list; its null state decides whether edge bookkeeping is done
            // at all, and it is refreshed after every split because Edges gets replaced.
            UIntVector2[] edges = Edges;
            long i = 0;
            long n = 0;
            // Indexes.Length is re-read on every pass, so triangles appended by a split are
            // themselves visited and can be split further.
            while (i < Indexes.Length)
            {

                uint i0 = Indexes[i];
                uint i1 = Indexes[i + 1];
                uint i2 = Indexes[i + 2];

                Vector3 p0 = Positions[i0];
                Vector3 p1 = Positions[i1];
                Vector3 p2 = Positions[i2];

                // Texture indices of the current triangle's corners; they stay 0 and are not used
                // when the mesh has no texture map.
                uint t00 = 0;
                uint t01 = 0;
                uint t02 = 0;
                if (HasTexture)
                {
                    t00 = TextureMapIndexes[i];
                    t01 = TextureMapIndexes[i + 1];
                    t02 = TextureMapIndexes[i + 2];
                }
                // Triangles created by this pass: idx gets three vertex indices per new triangle
                // and texIdx the matching texture indices; an empty idx after the checks means
                // nothing was split.
                List<uint> idx = new List<uint>();
                List<uint> texIdx = new List<uint>();

                // Midpoint attributes for the single new vertex; color and velocity stay zero
                // vectors when the mesh has constant color or no velocity array.
                Vector3 mp = default(Vector3);
                Vector3 mv = default(Vector3);
                Vector3 mc = default(Vector3);
                Vector2 mt = default(Vector2);
                // Only the first long edge in the order p0-p1, p0-p2, p1-p2 is split in a pass;
                // the remaining long edges are handled when the same triangle is revisited.
                fixed (UIntVector2* edgesPtr = Edges)
                {
                    if ((p1 - p0).LengthSquared() > l2)
                    {
                        // The new vertex sits halfway along edge p0-p1, for example (0,0,0) and
                        // (2,0,0) give (1,0,0).
                        mp = 0.5f * (p0 + p1);
                        if (!IsConstantColor)
                        {
                            Vector3 c00 = Colors[i0];
                            Vector3 c01 = Colors[i1];
                            mc = 0.5f * (c00 + c01);
                        }
                        if (HasVelocitiesArray)
                        {
                            Vector3 v0 = Velocities[i0];
                            Vector3 v1 = Velocities[i1];
                            mv = 0.5f * (v0 + v1);
                        }
                        // t03 is the index that the midpoint texture coordinate will have once
                        // TextureMap grows by one entry at the end of this pass.
                        uint t03 = 0;
                        if (HasTexture)
                        {
                            Vector2 t10 = TextureMap[t00];
                            Vector2 t11 = TextureMap[t01];
                            mt = 0.5f * (t10 + t11);
                            // TextureMap.Length is the next free slot, because exactly one
                            // coordinate is appended after the split.
                            t03 = (uint)TextureMap.Length;
                            TextureMapIndexes[i + 1] = t03;
                            texIdx.Add(t03);
                            texIdx.Add(t01);
                            texIdx.Add(t02);
                        }
                        // The new vertex takes the next free vertex index, Size, since the vertex
                        // arrays are grown by one after the scan; a mesh with 10 vertices gets
                        // vertex 10.
                        uint i01 = (uint)Size;
                        // The current triangle (i0, i1, i2) becomes (i0, i01, i2) and the other
                        // half (i01, i1, i2) is queued in idx, both keeping the original winding.
                        Indexes[i + 1] = i01;
                        idx.Add(i01);
                        idx.Add(i1);
                        idx.Add(i2);

                        // Edge bookkeeping runs only when an edge list existed at the start; the
                        // split edge is shortened in place and the two new edges from the midpoint
                        // are appended.
                        if (edges != null)
                        {
                            // The matching edge is searched in parallel; whichever way it is
                            // stored, its i1 end is replaced by i01 so it becomes the half from i0
                            // to the midpoint.
                            var edgeRanges = Partitioner.Create(0, Edges.Length);
                            Parallel.ForEach(edgeRanges, (range, loopState) =>
                            {
                                for (long j = range.Item1; j < range.Item2; j++)
                                {
                                    var e = Edges[j];
                                    if (e.X == i0 && e.Y == i1)
                                    {
                                        Edges[j].Y = i01;
                                        loopState.Break();
                                        return;
                                    }
                                    else if (e.X == i1 && e.Y == i0)
                                    {
                                        Edges[j].X = i01;
                                        loopState.Break();
                                        return;
                                    }
                                }
                            });
                            // The midpoint gets edges to i1 (the other half of the split edge) and
                            // to i2 (the diagonal that cut the triangle in two).
                            newEdges.Add(new UIntVector2(i01, i1));
                            newEdges.Add(new UIntVector2(i01, i2));
                        }
                        // Only triangles after the current one are scanned, and the scan stops at
                        // the first one sharing the split edge; that neighbour is cut the same way
                        // so no vertex is left hanging on its edge.
                        for (long j = i + 3; j < Indexes.Length; j += 3)
                        {

                            uint j0 = Indexes[j];
                            uint j1 = Indexes[j + 1];
                            uint j2 = Indexes[j + 2];
                            uint j3 = 0;
                            uint j4 = 0;
                            uint j5 = 0;
                            if (HasTexture)
                            {
                                j3 = TextureMapIndexes[j];
                                j4 = TextureMapIndexes[j + 1];
                                j5 = TextureMapIndexes[j + 2];
                            }
                            // Each of the six cases matches the shared edge at a different pair of
                            // corner slots and orientation; the corner holding i1 gets the
                            // midpoint and the removed half is queued as a new triangle with the
                            // neighbour's winding.
                            if (j0 == i0 && j1 == i1)
                            {
                                Indexes[j + 1] = i01;
                                idx.Add(i01);
                                idx.Add(j1);
                                idx.Add(j2);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i01, j2));
                                }

                                // Without a texture map the neighbour's texture indices need no
                                // change, so the scan ends here.
                                if (!HasTexture)
                                {
                                    break;
                                }

                                // The neighbour's texture corner at the same slot is pointed to
                                // the shared midpoint coordinate t03, so both triangles use one
                                // texture vertex.
                                TextureMapIndexes[j + 1] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j4);
                                texIdx.Add(j5);
                                break;
                            }
                            // Neighbour stored as (i1, i0, j2): it becomes (i01, i0, j2) and the
                            // new triangle is (i01, j2, i1).
                            if (j1 == i0 && j0 == i1)
                            {
                                Indexes[j] = i01;
                                idx.Add(i01);
                                idx.Add(j2);
                                idx.Add(j0);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i01, j2));
                                }
                                if (!HasTexture)
                                {
                                    break;
                                }
                                TextureMapIndexes[j] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j5);
                                texIdx.Add(j3);
                                break;
                            }
                            // Neighbour with the edge across its first and third slots, (i0, j1,
                            // i1): it becomes (i0, j1, i01) and the new triangle is (i01, i1,
                            // i0)'s missing half (i01, j1, i1).
                            if (j0 == i0 && j2 == i1)
                            {
                                Indexes[j + 2] = i01;
                                idx.Add(i01);
                                idx.Add(j1);
                                idx.Add(j2);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i01, j1));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 2] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j4);
                                texIdx.Add(j5);
                                break;
                            }
                            if (j2 == i0 && j0 == i1)
                            {
                                Indexes[j] = i01;
                                idx.Add(i01);
                                idx.Add(j0);
                                idx.Add(j1);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i01, j1));
                                }
                                if (!HasTexture)
                                {
                                    break;
                                }
                                TextureMapIndexes[j] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j3);
                                texIdx.Add(j4);
                                break;
                            }
                            if (j1 == i0 && j2 == i1)
                            {
                                Indexes[j + 2] = i01;
                                idx.Add(i01);
                                idx.Add(j2);
                                idx.Add(j0);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i01, j0));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 2] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j5);
                                texIdx.Add(j3);
                                break;
                            }
                            if (j2 == i0 && j1 == i1)
                            {
                                Indexes[j + 1] = i01;
                                idx.Add(i01);
                                idx.Add(j0);
                                idx.Add(j1);
                                if (edges != null) 
                                {
                                    newEdges.Add(new UIntVector2(i01, j0));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 1] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j3);
                                texIdx.Add(j4);
                                break;
                            }

                        }


                    }
                    else if ((p2 - p0).LengthSquared() > l2)
                    {
                        // Edge p0-p2 is split: the current triangle becomes (i0, i1, i02) and the
                        // other half (i02, i1, i2) is queued.
                        mp = 0.5f * (p0 + p2);
                        if (!IsConstantColor)
                        {
                            Vector3 c00 = Colors[i0];
                            Vector3 c01 = Colors[i2];
                            mc = 0.5f * (c00 + c01);
                        }
                        if (HasVelocitiesArray)
                        {
                            Vector3 v0 = Velocities[i0];
                            Vector3 v1 = Velocities[i2];
                            mv = 0.5f * (v0 + v1);
                        }
                        uint t03 = 0;
                        if (HasTexture)
                        {
                            Vector2 t10 = TextureMap[t00];
                            Vector2 t11 = TextureMap[t02];
                            mt = 0.5f * (t10 + t11);
                            t03 = (uint)TextureMap.Length;
                            TextureMapIndexes[i + 2] = t03;
                            texIdx.Add(t03);
                            texIdx.Add(t01);
                            texIdx.Add(t02);
                        }
                        // Same free-index rule as the first branch: the midpoint vertex is
                        // numbered Size.
                        uint i02 = (uint)Size;
                        Indexes[i + 2] = i02;
                        idx.Add(i02);
                        idx.Add(i1);
                        idx.Add(i2);

                        // The stored edge between i0 and i2 is shortened to end at i02, and edges
                        // from i02 to i1 and to i2 are added.
                        if (edges != null)
                        {
                            var edgeRanges = Partitioner.Create(0, Edges.Length);
                            Parallel.ForEach(edgeRanges, (range, loopState) =>
                            {
                                for (long j = range.Item1; j < range.Item2; j++)
                                {
                                    var e = Edges[j];
                                    if (e.X == i0 && e.Y == i2)
                                    {
                                        Edges[j].Y = i02;
                                        loopState.Break();
                                        return;
                                    }

                                    if (e.X == i2 && e.Y == i0)
                                    {
                                        Edges[j].X = i02;
                                        loopState.Break();
                                        return;
                                    }
                                }

                            });

                            newEdges.Add(new UIntVector2(i02, i1));
                            newEdges.Add(new UIntVector2(i02, i2));
                        }
                        // Same neighbour search as for edge p0-p1, with i2 taking the place of i1
                        // as the corner that moves to the midpoint.
                        for (long j = i + 3; j < Indexes.Length; j += 3)
                        {

                            uint j0 = Indexes[j];
                            uint j1 = Indexes[j + 1];
                            uint j2 = Indexes[j + 2];
                            uint j3 = 0;
                            uint j4 = 0;
                            uint j5 = 0;
                            if (HasTexture)
                            {
                                j3 = TextureMapIndexes[j];
                                j4 = TextureMapIndexes[j + 1];
                                j5 = TextureMapIndexes[j + 2];
                            }
                            if (j0 == i0 && j1 == i2)
                            {
                                Indexes[j + 1] = i02;
                                idx.Add(i02);
                                idx.Add(j1);
                                idx.Add(j2);

                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i02, j2));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 1] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j4);
                                texIdx.Add(j5);
                                break;
                            }
                            if (j1 == i0 && j0 == i2)
                            {
                                Indexes[j] = i02;
                                idx.Add(i02);
                                idx.Add(j2);
                                idx.Add(j0);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i02, j2));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }
                                TextureMapIndexes[j] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j5);
                                texIdx.Add(j3);
                                break;
                            }
                            if (j0 == i0 && j2 == i2)
                            {
                                Indexes[j + 2] = i02;
                                idx.Add(i02);
                                idx.Add(j1);
                                idx.Add(j2);

                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i02, j1));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 2] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j4);
                                texIdx.Add(j5);
                                break;
                            }
                            if (j2 == i0 && j0 == i2)
                            {

                                Indexes[j] = i02;
                                idx.Add(i02);
                                idx.Add(j0);
                                idx.Add(j1);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i02, j1));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }
                                TextureMapIndexes[j] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j3);
                                texIdx.Add(j4);
                                break;
                            }
                            if (j1 == i0 && j2 == i2)
                            {
                                Indexes[j + 2] = i02;
                                idx.Add(i02);
                                idx.Add(j2);
                                idx.Add(j0);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i02, j0));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 2] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j5);
                                texIdx.Add(j3);
                                break;
                            }
                            if (j2 == i0 && j1 == i2)
                            {
                                Indexes[j + 1] = i02;
                                idx.Add(i02);
                                idx.Add(j0);
                                idx.Add(j1);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i02, j0));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 1] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j3);
                                texIdx.Add(j4);
                                break;
                            }

                        }

                    }
                    else if ((p2 - p1).LengthSquared() > l2)
                    {
                        // Edge p1-p2 is split: the current triangle becomes (i0, i1, i12) and the
                        // other half (i0, i12, i2) is queued.
                        mp = 0.5f * (p1 + p2);
                        if (!IsConstantColor)
                        {
                            Vector3 c00 = Colors[i1];
                            Vector3 c01 = Colors[i2];
                            mc = 0.5f * (c00 + c01);
                        }
                        if (HasVelocitiesArray)
                        {
                            Vector3 v0 = Velocities[i1];
                            Vector3 v1 = Velocities[i2];
                            mv = 0.5f * (v0 + v1);
                        }
                        uint t03 = 0;
                        if (HasTexture)
                        {
                            Vector2 t10 = TextureMap[t01];
                            Vector2 t11 = TextureMap[t02];
                            mt = 0.5f * (t10 + t11);
                            t03 = (uint)TextureMap.Length;
                            // Here the texture index at corner 2 moves to the midpoint, and the
                            // queued texture triple (t00, t03, t02) mirrors the queued vertex
                            // triple.
                            TextureMapIndexes[i + 2] = t03;
                            texIdx.Add(t00);
                            texIdx.Add(t03);
                            texIdx.Add(t02);
                        }
                        uint i12 = (uint)Size;
                        Indexes[i + 2] = i12;
                        idx.Add(i0);
                        idx.Add(i12);
                        idx.Add(i2);

                        // The stored edge between i1 and i2 is shortened to end at i12; the new
                        // edges run from i12 to i2 and from i12 to i0.
                        if (edges != null)
                        {
                            var edgeRanges = Partitioner.Create(0, Edges.Length);
                            Parallel.ForEach(edgeRanges, (range, loopState) =>
                            {
                                for (long j = range.Item1; j < range.Item2; j++)
                                {
                                    var e = Edges[j];
                                    if (e.X == i1 && e.Y == i2)
                                    {
                                        Edges[j].Y = i12;
                                        loopState.Break();
                                        return;
                                    }

                                    if (e.X == i2 && e.Y == i1)
                                    {
                                        Edges[j].X = i12;
                                        loopState.Break();
                                        return;
                                    }
                                }

                            });

                            newEdges.Add(new UIntVector2(i12, i2));
                            newEdges.Add(new UIntVector2(i12, i0));
                        }
                        // Same neighbour search, with i1 and i2 as the shared pair and the corner
                        // holding i2 moving to the midpoint.
                        for (long j = i + 3; j < Indexes.Length; j += 3)
                        {
                            uint j0 = Indexes[j];
                            uint j1 = Indexes[j + 1];
                            uint j2 = Indexes[j + 2];
                            uint j3 = 0;
                            uint j4 = 0;
                            uint j5 = 0;
                            if (HasTexture)
                            {
                                j3 = TextureMapIndexes[j];
                                j4 = TextureMapIndexes[j + 1];
                                j5 = TextureMapIndexes[j + 2];
                            }
                            if (j0 == i1 && j1 == i2)
                            {
                                Indexes[j + 1] = i12;
                                idx.Add(i12);
                                idx.Add(j1);
                                idx.Add(j2);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i12, j2));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 1] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j4);
                                texIdx.Add(j5);
                                break;
                            }
                            if (j1 == i1 && j0 == i2)
                            {
                                Indexes[j] = i12;
                                idx.Add(i12);
                                idx.Add(j2);
                                idx.Add(j0);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i12, j2));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }
                                TextureMapIndexes[j] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j5);
                                texIdx.Add(j3);
                                break;
                            }
                            if (j0 == i1 && j2 == i2)
                            {
                                Indexes[j + 2] = i12;
                                idx.Add(i12);
                                idx.Add(j1);
                                idx.Add(j2);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i12, j1));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 2] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j4);
                                texIdx.Add(j5);
                                break;
                            }
                            if (j2 == i1 && j0 == i2)
                            {
                                Indexes[j] = i12;
                                idx.Add(i12);
                                idx.Add(j0);
                                idx.Add(j1);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i12, j1));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }
                                TextureMapIndexes[j] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j3);
                                texIdx.Add(j4);
                                break;
                            }
                            if (j1 == i1 && j2 == i2)
                            {
                                Indexes[j + 2] = i12;
                                idx.Add(i12);
                                idx.Add(j2);
                                idx.Add(j0);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i12, j0));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 2] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j5);
                                texIdx.Add(j3);
                                break;
                            }
                            if (j2 == i1 && j1 == i2)
                            {
                                Indexes[j + 1] = i12;
                                idx.Add(i12);
                                idx.Add(j0);
                                idx.Add(j1);
                                if (edges != null)
                                {
                                    newEdges.Add(new UIntVector2(i12, j0));
                                }

                                if (!HasTexture)
                                {
                                    break;
                                }

                                TextureMapIndexes[j + 1] = t03;
                                texIdx.Add(t03);
                                texIdx.Add(j3);
                                texIdx.Add(j4);
                                break;
                            }

                        }


                    }
                }

                // A split happened; all arrays are grown by one vertex and the queued triangles
                // appended, and the loop index is not advanced so this triangle is checked again.
                if (idx.Count > 0)
                {
                    // References to the current arrays are taken first because Resize and
                    // ResizeIdx replace them and clear Indexes, Normals, NormalsIndexes and Edges.
                    Vector3[] p = Positions;
                    uint[] id = Indexes;
                    Vector3[] col = IsConstantColor ? null : Colors;
                    bool[] fix = HasFixedArray ? Fixed : null;
                    Vector3[] velocities = HasVelocitiesArray ? Velocities : null;
                    Vector2[] t0 = TextureMap;
                    uint[] ti0 = TextureMapIndexes;
                    // Growing through Resize drops the normals, so after any split the mesh has no
                    // normals until MakeNormals is run again.
                    Resize(Size + 1);
                    // Old positions are copied into the front of the new array and the midpoint
                    // goes into the last slot, Size - 1, matching the index handed out earlier.
                    p.CopyTo(Positions, 0);
                    Positions[Size - 1] = mp;
                    if (HasVelocitiesArray)
                    {
                        velocities.CopyTo(Velocities, 0);
                        Velocities[Size - 1] = mv;
                    }
                    if (!IsConstantColor)
                    {
                        col.CopyTo(Colors, 0);
                        Colors[Size - 1] = mc;
                    }
                    if (HasFixedArray)
                    {
                        fix.CopyTo(Fixed, 0);
                        // A vertex created by splitting starts as not fixed, whatever its edge's
                        // end vertices are.
                        Fixed[Size - 1] = false;
                    }
                    // The old index array (already edited in place for the current triangle and
                    // its neighbour) is copied first and the new triangles follow it.
                    uint[] nidx = idx.ToArray();
                    // ResizeIdx runs after Resize, since Resize would null Indexes again; it also
                    // clears Edges, which the block below restores.
                    ResizeIdx(id.Length + nidx.Length);
                    id.CopyTo(Indexes, 0);
                    nidx.CopyTo(Indexes, id.Length);
                    // ResizeTextureMap sizes TextureMapIndexes from the new Indexes length, so old
                    // texture indices and the queued ones fill it exactly when a neighbour was
                    // split too.
                    if (HasTexture)
                    {
                        ResizeTextureMap(t0.Length + 1);
                        t0.CopyTo(TextureMap, 0);
                        TextureMap[t0.Length] = mt;
                        uint[] tti = texIdx.ToArray();
                        ti0.CopyTo(TextureMapIndexes, 0);
                        tti.CopyTo(TextureMapIndexes, ti0.Length);
                    }

                    // The edge list is rebuilt from the old edges plus the new ones, and the local
                    // copy is pointed at it for the next pass.
                    if (edges != null)
                    {
                        Edges = new UIntVector2[edges.Length + newEdges.Count];
                        edges.CopyTo(Edges, 0);
                        newEdges.CopyTo(Edges, edges.Length);
                        newEdges.Clear();
                        edges = Edges;
                    }

                    // n counts splits, which equals the number of vertices added.
                    n++;
                }
                else
                {
                    // No edge of this triangle exceeds minL, so the scan moves to the next
                    // triangle.
                    i += 3;
                }
            }
            // Returns 0 when no edge was longer than minL, in which case no array was touched.
            return n;
        }

        /// <summary>
        /// True once MakeEdges, Grow's bookkeeping or CreateClone has produced an edge list;
        /// ResizeIdx and Resize clear it again.
        /// </summary>
        public bool HasEdges { get { return Edges != null; } }

        /// <summary>
        /// Unique undirected edges of the triangles as vertex index pairs, excluded from JSON; the
        /// private setter means only this class builds or replaces it.
        /// </summary>
        [JsonIgnore]
        public UIntVector2[] Edges { get; private set; }

        /// <summary>
        /// Collects every triangle edge once: the three edges per triangle are keyed by their
        /// sorted vertex pair so that an edge shared by two triangles collapses into one entry.
        /// </summary>
        public unsafe void MakeEdges()
        {
            // Partitions triangle numbers, not index positions; triangle t covers Indexes[3t] to
            // Indexes[3t + 2].
            var ranges = Partitioner.Create(0L, Indexes.Length / 3);

            // Capacity hint of one entry per triangle; the merged dictionary ends up with the
            // number of distinct edges.
            Dictionary<long, UIntVector2> dict = new Dictionary<long, UIntVector2>(Indexes.Length / 3);
            // Per-thread dictionaries start at the triangle share of one processor, at least 16;
            // 3000 indices on 8 processors give 1000 / 8 = 125.
            long cap0 = Math.Max(16, Indexes.Length / (3 * Environment.ProcessorCount));
            fixed (uint* idx = Indexes)
            {
                // Each worker fills its own dictionary without locking and hands it to the merge
                // step when its ranges are done.
                Parallel.ForEach(ranges, () => new Dictionary<long, UIntVector2>((int)cap0),
                    (range, loopState, dictL) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            long j = 3 * i;
                            UIntVector2 p0 = new UIntVector2(Indexes[j], Indexes[j + 1]);
                            // Smaller index in the high 32 bits and larger in the low 32 bits, so
                            // (7, 3) and (3, 7) both give the key 3 << 32 | 7 and the shared edge
                            // is stored once.
                            long hash = p0.X < p0.Y ? ((long)p0.X << 32 | p0.Y) : ((long)p0.Y << 32 | p0.X);
                            dictL[hash] = p0;

                            UIntVector2 p1 = new UIntVector2(Indexes[j], Indexes[j + 2]);
                            long hash1 = p1.X < p1.Y ? ((long)p1.X << 32 | p1.Y) : ((long)p1.Y << 32 | p1.X);
                            dictL[hash1] = p1;

                            // The third edge joins the second and third corners, reusing the
                            // indices already read for the first two edges.
                            UIntVector2 p2 = new UIntVector2(p0.Y, p1.Y);
                            long hash2 = p2.X < p2.Y ? ((long)p2.X << 32 | p2.Y) : ((long)p2.Y << 32 | p2.X);
                            dictL[hash2] = p2;


                        }
                        return dictL;
                    },

                    dictL =>
                    {
                        // Merging is serialized because several workers finish concurrently; for a
                        // duplicate key the later write keeps its orientation.
                        lock (dict)
                        {
                            dictL.ToList().ForEach(x => dict[x.Key] = x.Value);
                        }
                    });
            }

            // The order of Edges follows the dictionary, not the triangle order, and each pair
            // keeps the orientation of whichever triangle wrote it last.
            Edges = dict.Values.ToArray();
        }

        /// <summary>
        /// Builds one normal per vertex by adding the unit face normals of all triangles that use
        /// the vertex and normalizing the sums; leaves everything unchanged when positions or
        /// indices are missing.
        /// </summary>
        public unsafe void MakeNormals()
        {
            if (Positions == null || Indexes == null)
            {
                return;
            }
            // ResizeNormals also allocates NormalsIndexes with one entry per corner, which is
            // filled right after.
            ResizeNormals(Size);
            // Normal indices are set equal to vertex indices, so each corner uses the normal of
            // its own vertex.
            Indexes.CopyTo(NormalsIndexes, 0);

            var ranges = Partitioner.Create(0, Indexes.Length / 3);
            var ranges1 = Partitioner.Create(0, Size);
            Vector3* pos;
            Vector3* normal;
            uint* idx;
            fixed (Vector3* posFixed = Positions, normalFixed = Normals)
            {
                fixed (uint* idxFixed = Indexes)
                {
                    pos = posFixed;
                    normal = normalFixed;
                    idx = idxFixed;

                    // Triangles are processed in parallel, but different triangles share vertices,
                    // so the additions below have to be serialized.
                    Parallel.ForEach(ranges, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {

                            long j = 3 * i;
                            uint i0 = *(idx + j);
                            uint i1 = *(idx + j + 1);
                            uint i2 = *(idx + j + 2);
                            Vector3 p0 = *(pos + i0);
                            Vector3 p1 = *(pos + i1);
                            Vector3 p2 = *(pos + i2);
                            // The cross product follows the winding: (0,0,0), (1,0,0), (0,1,0)
                            // gives (0,0,1).
                            Vector3 N = Vector3.Cross(p1 - p0, p2 - p0);

                            float l2 = N.LengthSquared();
                            // Triangles whose cross product has a squared length of at most
                            // float.Epsilon are skipped, so degenerate faces add nothing.
                            if (l2 > float.Epsilon)
                            {
                                // Normalizing before adding makes every face count equally,
                                // independent of its area.
                                N *= (float)(1 / Math.Sqrt(l2));
                                // A single lock on the Normals array guards the three additions,
                                // since two triangles sharing a vertex can run on different
                                // threads.
                                lock (Normals)
                                {
                                    *(normal + i0) += N;
                                    *(normal + i1) += N;
                                    *(normal + i2) += N;
                                }
                            }
                        }
                    });
                    // Runs only after all faces have been added; each vertex is touched by exactly
                    // one range, so no lock is needed here.
                    Parallel.ForEach(ranges1, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            (*(normal + i)).NormalizeSafe();
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Parses one face corner in v, v/t, v//n or v/t/n form into zero-based indices local to
        /// the current object; a part that is absent or not an unsigned integer leaves its field
        /// null.
        /// </summary>
        internal static Token ParseFaceToken(string t, uint v0, uint t0, uint n0)
        {
            Token token = new Token(null, null, null);
            // Splitting on '/' keeps empty parts, so "3//4" gives a vertex and a normal but no
            // texture index.
            string[] st = t.Split('/');
            if (st.Length > 0 && uint.TryParse(st[0].Trim(), out uint vtx))
            {
                // The one-based index is made relative to the object by subtracting the count of
                // earlier vertices and 1; "12" with v0 = 10 gives 1.
                token.vtx = vtx - v0 - 1;

            }
            // Texture indices are offset by t0, the texture coordinates read for earlier objects.
            if (st.Length > 1 && uint.TryParse(st[1].Trim(), out uint tex))
            {
                token.tex = tex - t0 - 1;

            }
            if (st.Length > 2 && uint.TryParse(st[2].Trim(), out uint normal))
            {
                token.normal = normal - n0 - 1;
            }
            return token;
        }

        /// <summary>
        /// Lists the object and group names of an OBJ file in file order, with repeated names
        /// suffixed "__c_1", "__c_2" and so on exactly as LoadObjects names them.
        /// </summary>
        public static string[] EnumerateObjects(string fileName)
        {
            List<string> l = new List<string>();
            using (System.IO.StreamReader sr = FileIO.GetStreamReader(fileName))
            {
                // i counts lines read and is not used in this method.
                long i = -1;
                while (!sr.EndOfStream)
                {
                    i++;
                    string line = sr.ReadLine().Trim();
                    // Lines shorter than three characters cannot hold a keyword, a space and a
                    // name.
                    if (line.Length < 3)
                        continue;
                    string[] el = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A keyword without an argument is skipped, so a bare "o" or "g" does not add
                    // a name.
                    if (el.Length < 2)
                    {
                        continue;
                    }
                    switch (el[0])
                    {
                        case "#":
                            continue;
                        case "o":
                        case "g":
                            {
                                string name = el[1];
                                int cnt = 1;
                                // A repeated name gets the first free counter suffix; the third
                                // "body" becomes "body__c_2".
                                while (l.Contains(name))
                                {
                                    name = el[1] + "__c_" + cnt;
                                    cnt++;
                                }
                                l.Add(name);
                            }
                            break;
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Reads the whole OBJ file into a single mesh named objName with the given material,
        /// ignoring object and group boundaries; returns null when no valid mesh came out.
        /// </summary>
        public static Mesh7 LoadMergedObjects(SceneRaytracer7 scene, string fileName, string objName, string material, bool makeNormals = true)
        {
            // An empty selection array switches LoadObjects to merged mode, and objName becomes
            // the name prefix, which is then the whole mesh name.
            Mesh7[] meshes = LoadObjects(scene, fileName, new Dictionary<string, string>(), Array.Empty<string>(), objName, material, makeNormals);
            // No mesh is returned when the merged data has fewer than three vertices or an index
            // count that is not a multiple of three.
            if (meshes.Length == 0)
            {
                return null;
            }
            return meshes[0];
        }
        /// <summary>
        /// Reads an OBJ file line by line, collecting vertices, texture coordinates, normals and
        /// faces into lists, and turns each selected object or group into a mesh created through
        /// the scene; invalid objects are deleted from the scene again.
        /// </summary>
        public static Mesh7[] LoadObjects(SceneRaytracer7 scene, string fileName, Dictionary<string, string> materials, string[] selectedNames = null,
            string namePrefix = "", string defaultMaterial = "diffuse", bool makeNormals = true)
        {
            // Every loaded mesh gets this constant light gray, so per-vertex colors are never read
            // from the file.
            Vector3 grayColor = new Vector3(0.94f);
            List<Mesh7> meshes = new List<Mesh7>();
            List<string> names = new List<string>();
            List<Vector3> p = new List<Vector3>();
            List<uint> idx = new List<uint>();
            List<Vector2> texMap = new List<Vector2>();
            List<uint> texIdx = new List<uint>();
            bool isTex = false;
            List<Vector3> nv = new List<Vector3>();
            List<uint> nvIdx = new List<uint>();
            bool isNorm = false;
            NumberStyles styles = NumberStyles.Float;
            // A fixed '.' decimal separator keeps number parsing independent of the current
            // culture.
            NumberFormatInfo nfi = new NumberFormatInfo() { NumberDecimalSeparator = "." };
            // Running totals of vertices, texture coordinates and normals from objects already
            // closed; OBJ indices count across the whole file while each object's lists restart at
            // zero, so these offsets convert between the two.
            uint posC = 0;
            uint texVtxC = 0;
            uint normC = 0;
            Mesh7 mesh = null;
            // noSelect means merged mode: an empty, non-null selection array keeps all objects in
            // one mesh, while null selects every object separately.
            bool noSelect = selectedNames != null && selectedNames.Length == 0;
            // Stays true while no "o" or "g" line has been seen, which decides after reading
            // whether the whole file becomes one mesh.
            bool firstObjectName = true;
            using (System.IO.StreamReader sr = FileIO.GetStreamReader(fileName))
            {
                // i counts every line read, including skipped ones, and is the zero-based line
                // number reported in error messages.
                long i = -1;
                while (!sr.EndOfStream)
                {
                    i++;
                    string line = sr.ReadLine().Trim();
                    if (line.Length < 3)
                        continue;
                    string[] el = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (el.Length < 2)
                    {
                        continue;
                    }
                    switch (el[0])
                    {
                        case "#":
                            continue;
                        case "o":
                        case "g":
                            // In separate mode every "o" or "g" line closes the running object,
                            // even when it was not selected, so the offsets keep matching the
                            // file's global numbering.
                            firstObjectName = false;
                            if (!noSelect)
                            {
                                if (mesh != null)
                                {

                                    // A mesh is kept only with at least three vertices and at
                                    // least one full triangle; anything else is removed from the
                                    // scene again.
                                    if (p.Count >= 3 && idx.Count >= 3 && idx.Count % 3 == 0)
                                    {
                                        // Resize comes first because it clears the index and
                                        // normal arrays; ResizeIdx follows so that ResizeNormals
                                        // and ResizeTextureMap can size their index arrays from
                                        // it.
                                        mesh.Resize(p.Count);
                                        p.CopyTo(mesh.Positions);
                                        mesh.ResizeIdx(idx.Count);
                                        idx.CopyTo(mesh.Indexes);
                                        // File normals are used only when the object started with
                                        // complete normal indices and every corner got one, which
                                        // the equal counts confirm.
                                        if (isNorm && idx.Count == nvIdx.Count)
                                        {
                                            mesh.ResizeNormals(nv.Count);
                                            nv.CopyTo(mesh.Normals);
                                            nvIdx.CopyTo(mesh.NormalsIndexes);

                                        }
                                        // Texture coordinates are used only when every corner
                                        // received a texture index, again confirmed by equal
                                        // counts.
                                        if (isTex && idx.Count == texIdx.Count)
                                        {
                                            mesh.ResizeTextureMap(texMap.Count);
                                            texMap.CopyTo(mesh.TextureMap);
                                            texIdx.CopyTo(mesh.TextureMapIndexes);
                                        }
                                        mesh.SetColor(grayColor);
                                        // When no file normals were attached and makeNormals is
                                        // set, smooth normals are computed from the geometry.
                                        if (!mesh.HasNormals & makeNormals)
                                        {
                                            mesh.MakeNormals();
                                        }
                                        meshes.Add(mesh);

                                    }
                                    else
                                    {
                                        scene.DeleteGeometry(mesh.Name);
                                    }
                                    mesh = null;
                                }
                                // Counters advance and lists empty whether or not the closed
                                // object was kept, because its vertices still occupy global index
                                // numbers.
                                posC += (uint)p.Count;
                                p.Clear();
                                idx.Clear();

                                texVtxC += (uint)texMap.Count;
                                texMap.Clear();
                                texIdx.Clear();
                                isTex = false;

                                normC += (uint)nv.Count;
                                nv.Clear();
                                nvIdx.Clear();
                                isNorm = false;
                            }

                            // Selection and material lookup use the raw name; the counter suffix
                            // is only added for names already used.
                            string name = el[1];
                            // Names are selected by prefix, so "wheel" picks "wheel_front" and
                            // "wheel_rear"; with a null array every object qualifies.
                            if (selectedNames == null || selectedNames.Any(s => name.StartsWith(s)))
                            {
                                int cnt = 1;
                                while (names.Contains(name))
                                {
                                    name = el[1] + "__c_" + cnt;
                                    cnt++;
                                }
                                names.Add(name);
                                // The first dictionary entry whose key is a prefix of the name
                                // supplies the material; with no match, or an empty value,
                                // defaultMaterial is used.
                                string mat = materials.FirstOrDefault(m => name.StartsWith(m.Key)).Value;
                                if (string.IsNullOrEmpty(mat))
                                {
                                    mat = defaultMaterial;
                                }
                                mesh = scene.SetupTriGeometry<Mesh7>(namePrefix + name, mat, Mesh7.Create);
                            }
                            else if (noSelect && mesh == null)
                            {
                                // In merged mode the single mesh is created at the first object
                                // line and reused for the rest of the file.
                                mesh = scene.SetupTriGeometry<Mesh7>(namePrefix, defaultMaterial, Mesh7.Create);
                            }


                            break;
                        case "v":
                            // A vertex line needs the keyword plus three coordinates; extra values
                            // after them are ignored.
                            if (el.Length < 4)
                            {
                                throw new System.FormatException(string.Format("Vertex line {0} broken.", i));
                            }

                            // All three coordinates must parse, otherwise the zero-based line
                            // number is reported.
                            if (float.TryParse(el[1], styles, nfi, out float x) & float.TryParse(el[2], styles, nfi, out float y) & float.TryParse(el[3], styles, nfi, out float z))
                            {
                                p.Add(new Vector3(x, y, z));
                            }
                            else
                            {
                                throw new System.FormatException(string.Format("Number format in line {0} broken.", i));
                            }
                            break;
                        case "vt":
                            if (el.Length < 3)
                            {
                                throw new System.FormatException(string.Format("Texture vtx line {0} broken.", i));
                            }

                            if (float.TryParse(el[1], styles, nfi, out float u) & float.TryParse(el[2], styles, nfi, out float v))
                            {
                                // The v coordinate is flipped, so v = 0.25 in the file is stored
                                // as 0.75.
                                Vector2 vt = new Vector2(u, 1 - v);
                                texMap.Add(vt);
                            }
                            else
                            {
                                throw new System.FormatException(string.Format("Texture vtx format in line {0} broken.", i));
                            }
                            break;
                        case "vn":
                            if (el.Length < 4)
                            {
                                throw new System.FormatException(string.Format("Normal line {0} broken.", i));
                            }

                            if (float.TryParse(el[1], styles, nfi, out float nx) & float.TryParse(el[2], styles, nfi, out float ny) & float.TryParse(el[3], styles, nfi, out float nz))
                            {
                                Vector3 n = new Vector3(nx, ny, nz);
                                // File normals are normalized unless they are zero vectors, which
                                // are kept as they are.
                                if (n.LengthSquared() > 0)
                                {
                                    n = Vector3.Normalize(n);
                                }
                                nv.Add(n);
                            }
                            else
                            {
                                throw new System.FormatException(string.Format("Number format in line {0} broken.", i));
                            }
                            break;

                        case "f":
                            // A face needs at least three corners; four or more are triangulated
                            // below.
                            if (el.Length < 4)
                            {
                                throw new System.FormatException(string.Format("Face element line {0} broken.", i));
                            }
                            // Each corner is checked to have a vertex index inside the current
                            // object before any triangle is built.
                            List<Token> tokn = new List<Token>(4);
                            for (int j = 1; j < el.Length; j++)
                            {
                                var f = ParseFaceToken(el[j], posC, texVtxC, normC);

                                if (!f.vtx.HasValue)
                                {
                                    throw new System.FormatException(string.Format("Face vertex {0} index in line {1} broken.", j, i));
                                }
                                // A face pointing to a vertex outside the running object cannot be
                                // stored in a per-object mesh; the merged loader avoids this by
                                // keeping all vertices together.
                                if (f.vtx.Value >= p.Count)
                                {
                                    throw new System.FormatException("Vertex not in this object, try reading merged mesh.");
                                }
                                tokn.Add(f);
                            }
                            // Corner positions of the output triangles; a triangle face uses
                            // corners 0, 1, 2 as given.
                            int[] tri = new[] { 0, 1, 2 };
                            if (tokn.Count > 3)
                            {
                                Vector3[] tp = new Vector3[tokn.Count];
                                for (int j = 0; j < tp.Length; j++)
                                {
                                    tp[j] = p[(int)tokn[j].vtx.Value];
                                }
                                // Polygons are split by the Triangulator over their corner
                                // positions, which returns corner index triples into tokn.
                                tri = new Triangulator(tp).Triangulate();
                            }
                            for (int j = 0; j < tri.Length; j += 3)
                            {
                                var t0 = tokn[tri[j]];
                                var t1 = tokn[tri[j + 1]];
                                var t2 = tokn[tri[j + 2]];
                                // Whether the object uses file normals is decided only at its
                                // first triangle, when idx is still empty.
                                if (idx.Count == 0 && t0.normal.HasValue && t1.normal.HasValue && t2.normal.HasValue)
                                {
                                    isNorm = true;
                                }
                                // Likewise texture indices are switched on while none have been
                                // collected yet, so the first triangle that has them decides.
                                if (texIdx.Count == 0 && t0.tex.HasValue && t1.tex.HasValue && t2.tex.HasValue)
                                {
                                    isTex = true;
                                }
                                // With file normals present, the winding is checked against them
                                // so that the geometric face normal points the same way as the
                                // supplied vertex normals.
                                if (isNorm)
                                {
                                    var n0 = nv[(int)t0.normal.Value];
                                    var n1 = nv[(int)t1.normal.Value];
                                    var n2 = nv[(int)t2.normal.Value];
                                    var n = n0 + n1 + n2;
                                    var p0 = p[(int)t0.vtx.Value];
                                    var p1 = p[(int)t1.vtx.Value];
                                    var p2 = p[(int)t2.vtx.Value];
                                    var pn = Vector3.Cross(p1 - p0, p2 - p0);
                                    // A negative dot product between the summed vertex normals and
                                    // the cross product means opposite directions; swapping two
                                    // corners reverses the winding.
                                    var d = Vector3.Dot(n, pn);
                                    if (d < 0)
                                    {
                                        var t3 = t2;
                                        t2 = t1;
                                        t1 = t3;
                                    }
                                }
                                idx.Add(t0.vtx.Value);
                                idx.Add(t1.vtx.Value);
                                idx.Add(t2.vtx.Value);
                                // nvIdx gets three entries for every triangle in both branches,
                                // which keeps its count equal to idx.Count for the check at flush
                                // time.
                                if (isNorm && t0.normal.HasValue && t1.normal.HasValue && t2.normal.HasValue)
                                {
                                    nvIdx.Add(t0.normal.Value);
                                    nvIdx.Add(t1.normal.Value);
                                    nvIdx.Add(t2.normal.Value);
                                }
                                else
                                {
                                    // A corner without a file normal gets a flat face normal
                                    // appended to nv and shared by all three corners; these are
                                    // discarded at flush time when isNorm is false.
                                    var pa = p[(int)t0.vtx.Value];
                                    var pb = p[(int)t1.vtx.Value];
                                    var pc = p[(int)t2.vtx.Value];
                                    Vector3 N = Vector3.Normalize(Vector3.Cross(pb - pa, pc - pa));
                                    // The appended normal's index is the list count before adding,
                                    // so it points at the vector just stored.
                                    uint ni = (uint)nv.Count;
                                    nv.Add(N);
                                    nvIdx.Add(ni);

                                    nvIdx.Add(ni);


                                    nvIdx.Add(ni);
                                }
                                // Once texture indices are in use, every later triangle in the
                                // object must carry them, or loading stops with an error.
                                if (isTex)
                                {
                                    if (t0.tex.HasValue && t1.tex.HasValue && t2.tex.HasValue)
                                    {
                                        texIdx.Add(t0.tex.Value);
                                        texIdx.Add(t1.tex.Value);
                                        texIdx.Add(t2.tex.Value);
                                    }
                                    else
                                    {
                                        throw new System.FormatException(string.Format("Texture vertex in line {0} broken.", i));
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            // A file without any "o" or "g" line becomes one mesh, named by the prefix or "mesh",
            // unless a non-empty selection was asked for.
            if (firstObjectName)
            {
                if (noSelect || selectedNames == null)
                {
                    if (string.IsNullOrEmpty(namePrefix))
                    {
                        namePrefix = "mesh";
                    }

                    mesh = scene.SetupTriGeometry<Mesh7>(namePrefix, defaultMaterial, Mesh7.Create);

                }
            }
            // Closes the last object the same way an object line closes the previous one.
            if (mesh != null)
            {

                if (p.Count >= 3 && idx.Count >= 3 && idx.Count % 3 == 0)
                {
                    mesh.Resize(p.Count);
                    p.CopyTo(mesh.Positions);
                    mesh.ResizeIdx(idx.Count);
                    idx.CopyTo(mesh.Indexes);
                    if (isNorm && idx.Count == nvIdx.Count)
                    {
                        mesh.ResizeNormals(nv.Count);
                        nv.CopyTo(mesh.Normals);
                        nvIdx.CopyTo(mesh.NormalsIndexes);

                    }
                    if (isTex && idx.Count == texIdx.Count)
                    {
                        mesh.ResizeTextureMap(texMap.Count);
                        texMap.CopyTo(mesh.TextureMap);
                        texIdx.CopyTo(mesh.TextureMapIndexes);
                    }
                    mesh.SetColor(grayColor);
                    if (!mesh.HasNormals & makeNormals)
                    {
                        mesh.MakeNormals();
                    }
                    meshes.Add(mesh);

                }
                else
                {
                    scene.DeleteGeometry(mesh.Name);
                }
            }
            return meshes.ToArray();
        }

        /// <summary>
        /// Creates a new registered mesh through the scene and copies the source's vertices,
        /// indices, normals, texture map, fixed flags, colors, edges and radii into it; velocities
        /// are not copied.
        /// </summary>
        public static Mesh7 CreateClone(string name, SceneRaytracer7 scene, Mesh7 source, string material)
        {
            Mesh7 mesh = scene.SetupTriGeometry<Mesh7>(name, material, Mesh7.Create);

            // Sizing order matters: Resize clears index and normal arrays, ResizeIdx clears edges,
            // and the normal and texture resizes size their index arrays from Indexes, so edges
            // are copied last.
            mesh.Resize(source.Size);
            source.Positions.CopyTo(mesh.Positions, 0);
            // The source index array is copied into a fresh array, so later edits on one mesh do
            // not affect the other.
            mesh.ResizeIdx(source.Indexes.Length);
            source.Indexes.CopyTo(mesh.Indexes, 0);
            if (source.HasNormals)
            {
                mesh.ResizeNormals(source.Normals.Length);
                source.Normals.CopyTo(mesh.Normals, 0);
                source.NormalsIndexes.CopyTo(mesh.NormalsIndexes, 0);
            }
            if (source.HasTexture)
            {
                mesh.ResizeTextureMap(source.TextureMap.Length);
                source.TextureMap.CopyTo(mesh.TextureMap, 0);
                source.TextureMapIndexes.CopyTo(mesh.TextureMapIndexes, 0);
            }
            // Fixed flags are copied into the array that Resize left on the new mesh.
            if (source.HasFixedArray)
            {
                source.Fixed.CopyTo(mesh.Fixed, 0);
            }
            // A constant color is set directly; otherwise per-vertex colors are copied over.
            if (source.IsConstantColor)
            {
                mesh.SetColor(source.ConstantColor);
            }
            else
            {
                source.Colors.CopyTo(mesh.Colors, 0);
            }
            // Edges are copied only when the source has them; otherwise they can be rebuilt later
            // through MakeEdges.
            if (source.HasEdges)
            {
                mesh.Edges = new UIntVector2[source.Edges.Length];
                source.Edges.CopyTo(mesh.Edges, 0);
            }
            // NodeRadius is used by the attraction methods, so the clone interacts with the same
            // contact radius.
            mesh.NodeRadius = source.NodeRadius;
            mesh.WorldRadius = source.WorldRadius;
            return mesh;
        }

        /// <summary>
        /// Rotates normals along with the base rotation; returns the base's result, and when the
        /// base reports no rotation the normals are uploaded as they are.
        /// </summary>
        protected override unsafe bool ApplyRotation()
        {
            if (base.ApplyRotation())
            {
                if (HasNormals)
                {
                    // A new buffer is needed when none exists, its length no longer matches, or it
                    // still aliases Normals, because writing rotated values there would overwrite
                    // the source normals.
                    if (_normalsRotated == null || _normalsRotated.Length != Normals.Length || _normalsRotated == Normals)
                    {
                        _normalsRotated = new Vector3[Normals.Length];
                    }

                    if (Normals.Length > 0)
                    {
                        var ranges = Partitioner.Create(0, Normals.Length);
                        Vector3* dstPtr;
                        Vector3* srcPtr;
                        fixed (Vector3* dstFixed = _normalsRotated, srcFixed = Normals)
                        {
                            dstPtr = dstFixed;
                            srcPtr = srcFixed;
                            // One global rotation matrix is applied to every normal; each index is
                            // written by exactly one range.
                            var m = GetGlobalRotation();
                            Parallel.ForEach(ranges, (range) =>
                            {
                                for (long i = range.Item1; i < range.Item2; i++)
                                {
                                    *(dstPtr + i) = Vector3.Transform(*(srcPtr + i), m);
                                }
                            });
                        }
                    }
                }
                return true;
            }
            // Without a rotation the upload buffer simply refers to Normals itself.
            _normalsRotated = Normals;
            return false;
        }

        /// <summary>
        /// Sends all mesh data to the native geometry and frees buffers the mesh does not use;
        /// returns false before any call when Indexes is null.
        /// </summary>
        public override unsafe bool Upload()
        {
            if (!IsInitialized)
            {
                return false;
            }
            // Each native call returns 1 on success; results are combined with &= so every call
            // still runs after a failure and the result is true only if all succeeded.
            bool success = true;

            StringBuilder log = new StringBuilder(256);

            // With a texture map the coordinates and per-triangle index triples are uploaded;
            // without one both native texture buffers are freed so stale data is not used.
            if (HasTexture)
            {
                fixed (Vector2* texPtr = TextureMap)
                {
                    fixed (uint* texIdxPtr = TextureMapIndexes)
                    {
                        // The index pointer is reinterpreted as one UIntVector3 per triangle, so
                        // the count is the number of indices divided by 3, for example 36 indices
                        // give 12 triangles.
                        success &= Dll7.ApiUploadGeometryMeshTexCoords(Context, Handle,
                                                   texPtr, (uint)TextureMap.Length, (UIntVector3*)texIdxPtr, (uint)TextureMapIndexes.Length / 3, log) == 1;
                    }
                }
            }
            else
            {
                // The mesh has no texture, so both texture buffers are freed on the native side.
                success &= Dll7.ApiFreeGeometryBuffer(Context, Handle, (uint)GeometryBufferIndex.TexCoords) == 1;
                success &= Dll7.ApiFreeGeometryBuffer(Context, Handle, (uint)GeometryBufferIndex.TexCoordsIdx) == 1;
            }

            // Normals are sent as rotated by ApplyRotation, or the unrotated Normals when there is
            // no rotation.
            if (HasNormals)
            {
                ApplyRotation();
                fixed (Vector3* normPtr = _normalsRotated)
                {
                    fixed (uint* normIdxPtr = NormalsIndexes)
                    {
                        success &= Dll7.ApiUploadGeometryMeshNormals(Context, Handle,
                                                   normPtr, (uint)_normalsRotated.Length, (UIntVector3*)normIdxPtr, (uint)NormalsIndexes.Length / 3, log) == 1;
                    }
                }
            }
            else
            {
                success &= Dll7.ApiFreeGeometryBuffer(Context, Handle, (uint)GeometryBufferIndex.Normals) == 1;
                success &= Dll7.ApiFreeGeometryBuffer(Context, Handle, (uint)GeometryBufferIndex.NormalsIdx) == 1;
            }

            // Positions go up transformed; ApplyTransformation refreshes _positionsTransformed
            // before it is pinned here.
            ApplyTransformation();
            fixed (Vector3* posPtr = _positionsTransformed)
            {
                fixed (uint* idxPtr = Indexes)
                {
                    success &= Dll7.ApiUploadGeometryMeshFaces(Context, Handle,
                                                   posPtr, (uint)_positionsTransformed.Length, (UIntVector3*)idxPtr, (uint)Indexes.Length / 3, log) == 1;
                }
            }


            // The constant color is set when the mesh uses one; otherwise per-vertex colors are
            // uploaded.
            if (IsConstantColor)
            {
                success &= Dll7.ApiSetupConstColor(Context, Handle, ConstantColor) == 1;                
            }
            else
            {
                fixed (Vector3* colorPtr = Colors)
                {
                    void*[] sources = new void*[] { colorPtr };
                    uint[] uses = new uint[] { (uint)GeometryBufferIndex.Colors };
                    fixed (uint* usesPtr = uses)
                    {
                        fixed (void** sourcesPtr = sources)
                        {
                            success &= Dll7.ApiUploadGeometryBuffers(Context, Handle, (uint)Size, usesPtr, sourcesPtr, (uint)uses.Length, log) == 1;
                        }
                    }
                }
                // After per-vertex colors are uploaded, a constant color with every channel at -1
                // is sent instead of a real color.
                success &= Dll7.ApiSetupConstColor(Context, Handle, new Vector3(-1)) == 1;
            }

            // IsUploaded reflects whether every call succeeded; when false, the next Update
            // performs a full Upload again.
            IsUploaded = success;
            IsUpToDate = IsUploaded;
            return IsUploaded;
        }

        /// <summary>
        /// Resends only the buffers flagged in mask, falling back to a full Upload when the mesh
        /// has not been uploaded successfully; unlike Upload it frees no buffers.
        /// </summary>
        public override unsafe bool Update(uint mask, bool updateAccel)
        {
            if (!IsUploaded)
            {
                return Upload();
            }

            bool success = true;

            StringBuilder log = new StringBuilder(256);
            // The mask is read as Buffers flags; normals are tested with Vectors and NormalIdx,
            // positions with Positions and VertexIdx.
            Buffers buffers = (Buffers)mask;
            // Texture data is sent only when the mesh has one and the TextureMap flag is set.
            if (HasTexture && buffers.HasFlag(Buffers.TextureMap))
            {
                fixed (Vector2* texPtr = TextureMap)
                {
                    fixed (uint* texIdxPtr = TextureMapIndexes)
                    {
                        success &= Dll7.ApiUploadGeometryMeshTexCoords(Context, Handle,
                                                   texPtr, (uint)TextureMap.Length, (UIntVector3*)texIdxPtr, (uint)TextureMapIndexes.Length / 3, log) == 1;
                    }
                }
            }


            // The normals call is made whenever the mesh has normals, with the counts below
            // deciding which parts carry data.
            if (HasNormals)
            {
                ApplyRotation();
                fixed (Vector3* normPtr = _normalsRotated)
                {
                    fixed (uint* normIdxPtr = NormalsIndexes)
                    {
                        // Passing 0 for the vectors or the indices leaves that part without data
                        // in this call; for example a mask with only NormalIdx sends 0 vectors and
                        // all index triples.
                        uint nVtx = (uint)(buffers.HasAnyFlag(Buffers.Vectors) ? _normalsRotated.Length : 0);
                        uint nIdx = (uint)(buffers.HasFlag(Buffers.NormalIdx) ? NormalsIndexes.Length / 3 : 0);
                        success &= Dll7.ApiUploadGeometryMeshNormals(Context, Handle,
                                                   normPtr, nVtx, (UIntVector3*)normIdxPtr, nIdx, log) == 1;
                    }
                }
            }

            // Positions are transformed again before the faces call, using the same zero-count
            // scheme for positions and vertex indices.
            ApplyTransformation();
            fixed (Vector3* posPtr = _positionsTransformed)
            {
                fixed (uint* idxPtr = Indexes)
                {
                    uint posN = (uint)(buffers.HasAnyFlag(Buffers.Positions) ? _positionsTransformed.Length : 0);
                    uint nIdx = (uint)(buffers.HasFlag(Buffers.VertexIdx) ? (long)Indexes.Length / 3 : 0);
                    success &= Dll7.ApiUploadGeometryMeshFaces(Context, Handle,
                                                   posPtr, posN, (UIntVector3*)idxPtr, nIdx, log) == 1;
                }
            }

            // Colors go up only when the Colors flag is present, in the same constant or
            // per-vertex form as in Upload.
            if (buffers.HasAnyFlag(Buffers.Colors))
            {
                if (IsConstantColor)
                {
                    success &= Dll7.ApiSetupConstColor(Context, Handle, ConstantColor) == 1;
                }
                else
                {
                    fixed (Vector3* colorPtr = Colors)
                    {
                        void*[] sources = new void*[] { colorPtr };
                        uint[] uses = new uint[] { (uint)GeometryBufferIndex.Colors };
                        fixed (uint* usesPtr = uses)
                        {
                            fixed (void** sourcesPtr = sources)
                            {
                                success &= Dll7.ApiUploadGeometryBuffers(Context, Handle, (uint)Size, usesPtr, sourcesPtr, (uint)uses.Length, log) == 1;
                            }
                        }
                    }
                    success &= Dll7.ApiSetupConstColor(Context, Handle, new Vector3(-1)) == 1;
                }
            }
            // Only IsUpToDate reflects this result; IsUploaded stays true, so a failed update does
            // not trigger a full upload next time.
            IsUpToDate = success;
            return IsUpToDate;
        }

        /// <summary>
        /// Copies buffers marked as changed on the GPU back into Positions, Normals and Colors;
        /// before any upload there is nothing to fetch, so it returns true.
        /// </summary>
        public override unsafe bool SyncToGpuData()
        {
            if (!IsUploaded)
            {
                return true;
            }
            // GpuDataModified holds the Buffers flags of the data changed on the device since the
            // last sync.
            Buffers buffers = (Buffers)GpuDataModified;
            StringBuilder log = new StringBuilder(256);

            bool success = true;
            // The download writes straight into the existing Positions array, sized by its current
            // length.
            if (buffers.HasFlag(Buffers.Positions))
            {

                fixed (Vector3* pos = Positions)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle,
                                               (uint)Positions.Length, (uint)GeometryBufferIndex.Positions, pos, log) == 1;
                }
            }
            if (buffers.HasFlag(Buffers.Vectors))
            {

                fixed (Vector3* na = Normals)
                {
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle,
                                               (uint)Normals.Length, (uint)GeometryBufferIndex.Normals, na, log) == 1;
                }
            }
            if (buffers.HasFlag(Buffers.Colors))
            {

                fixed (Vector3* c = Colors)
                {
                    // Colors are fetched with Size as the count, one color per vertex.
                    success &= Dll7.ApiDownloadGeometryBuffer(Context, Handle,
                                               (uint)Size, (uint)GeometryBufferIndex.Colors, c, log) == 1;
                }
            }
            // The flags are cleared whether or not every download succeeded.
            GpuDataModified = 0;
            return success;
        }

        /// <summary>
        /// Pins one mesh array with a GCHandle and describes it as a shape and element type; the
        /// caller owns the handle and has to free it to unpin the array, and kinds not handled here
        /// go to the base class.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            switch (kind)
            {
                case Buffers.VertexIdx:
                    {
                        // Indices are described as 3 by triangle count, for example 36 indices
                        // give the shape {3, 12}.
                        return new GCBuffer()
                        {
                            BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Indexes, System.Runtime.InteropServices.GCHandleType.Pinned),
                            Shape = new uint[] { 3, (uint)Indexes.Length / 3 },
                            Type = DataType.UIntType
                        };
                    }
                // U, V, W and Vectors all pin the whole Normals array as float triples; a mesh
                // without normals throws.
                case Buffers.U:
                case Buffers.V:
                case Buffers.W:
                case Buffers.Vectors:
                    {
                        if (Normals == null)
                        {
                            throw new ArgumentException("Buffer " + kind.ToString() + " not present in this geometry.");
                        }
                        return new GCBuffer()
                        {
                            BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Normals, System.Runtime.InteropServices.GCHandleType.Pinned),
                            Shape = new uint[] { 3, (uint)Normals.Length },
                            Type = DataType.FloatType
                        };
                    }
                case Buffers.NormalIdx:
                    {
                        if (NormalsIndexes == null)
                        {
                            throw new ArgumentException("Buffer " + kind.ToString() + " not present in this geometry.");
                        }
                        return new GCBuffer()
                        {
                            BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(NormalsIndexes, System.Runtime.InteropServices.GCHandleType.Pinned),
                            Shape = new uint[] { 3, (uint)NormalsIndexes.Length / 3 },
                            Type = DataType.UIntType
                        };
                    }
                // Texture coordinates are exposed as 2 floats per entry.
                case Buffers.TextureMap:
                    {
                        return new GCBuffer()
                        {
                            BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(TextureMap, System.Runtime.InteropServices.GCHandleType.Pinned),
                            Shape = new uint[] { 2, (uint)TextureMap.Length },
                            Type = DataType.FloatType
                        };
                    }
                // Edges are built on demand here, so pinning them always succeeds when Indexes is
                // set.
                case Buffers.Edges:
                    {
                        if (Edges == null)
                        {
                            MakeEdges();
                        }
                        return new GCBuffer()
                        {
                            BufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(Edges, System.Runtime.InteropServices.GCHandleType.Pinned),
                            Shape = new uint[] { 2, (uint)Edges.Length },
                            Type = DataType.UIntType
                        };
                    }
                default:
                    return base.PinDataInternal(kind);
            }
        }

        /// <summary>
        /// Treats every edge as a spring of rest length l0 and changes the velocities of its ends;
        /// positions are not moved here.
        /// </summary>
        public unsafe void ApplyStretch(float m, float l0, float dt, float fconst, float lmax = 10.0f)
        {
            Vector3* posPtr;
            Vector3* velPtr;
            // Edges are built from the triangles on first use.
            if (Edges == null)
            {
                MakeEdges();
            }
            // The inverse mass scales every impulse, so m = 2 halves the velocity change.
            float minv = 1 / m;
            fixed (Vector3* posFixed = Positions, velFixed = Velocities)
            {
                posPtr = posFixed;
                velPtr = velFixed;
                if (HasFixedArray)
                {
                    fixed (bool* fixedArrPtr = Fixed)
                    {
                        bool* fixedPtr = fixedArrPtr;
                        Parallel.For(0, Edges.Length, (i) =>
                        {
                            var e = Edges[i];
                            var p = *(posPtr + e.X);

                            var l = *(posPtr + e.Y) - p;
                            // The extension is capped at lmax * l0 but not limited below, so a
                            // compressed edge pushes its ends apart; with l0 = 1 and lmax = 10,
                            // length 1.5 gives 0.5 and length 20 gives 10.
                            float dl = Math.Min(l.Length() - l0, lmax * l0);
                            var Ndl = Vector3.Normalize(l);
                            // With dt = 0.1, fconst = 2, dl = 0.5 and m = 1 the velocity change
                            // has length 0.1, directed from X toward Y.
                            var v = dt * fconst * dl * Ndl * minv;
                            // Edges sharing a vertex can run on different threads, so all velocity
                            // writes go through one lock.
                            lock (Velocities)
                            {
                                // The X end gains v and the Y end loses it, pulling a stretched
                                // edge together; fixed vertices keep their velocity, and each
                                // component is clamped to plus or minus MaxVelocity.
                                if (!*(fixedPtr + e.X))
                                {
                                    *(velPtr + e.X) = Vector3.Clamp(*(velPtr + e.X) + v, -MaxVelocity, MaxVelocity);
                                }
                                if (!*(fixedPtr + e.Y))
                                {
                                    *(velPtr + e.Y) = Vector3.Clamp(*(velPtr + e.Y) - v, -MaxVelocity, MaxVelocity);
                                }
                            }
                        });
                    }
                }
                else
                {
                    // Same spring update without the fixed-vertex check.
                    Parallel.For(0, Edges.Length, (i) =>
                    {
                        var e = Edges[i];
                        var p = *(posPtr + e.X);

                        var l = *(posPtr + e.Y) - p;
                        float dl = Math.Min(l.Length() - l0, lmax * l0);
                        var Ndl = Vector3.Normalize(l);
                        var v = dt * fconst * dl * Ndl * minv;
                        lock (Velocities)
                        {
                            *(velPtr + e.X) = Vector3.Clamp(*(velPtr + e.X) + v, -MaxVelocity, MaxVelocity);
                            *(velPtr + e.Y) = Vector3.Clamp(*(velPtr + e.Y) - v, -MaxVelocity, MaxVelocity);
                        }
                    });
                }
            }
            // Velocities changed, so the mesh is marked as needing an update.
            IsUpToDate = false;
        }
        /// <summary>
        /// Contact radius of each vertex used by the attraction methods to cap the inverse-square
        /// force at short range.
        /// </summary>
        public float NodeRadius { get; set; } = 0f;

        /// <summary>
        /// Pulls every vertex toward all particles of pset with an inverse-square force, capped
        /// once the distance falls below the summed radii; cost is Size times pset.Size.
        /// </summary>
        public unsafe void ApplyAttractionTo(ParticleSet7 pset, float m, float dt, float fconst)
        {
            Vector3* iposPtr;
            Vector3* ivelPtr;
            Vector3* jposPtr;
            float* jrPtr;
            float minv = 1 / m;

            fixed (Vector3* iposFixed = Positions, ivelFixed = Velocities, jposFixed = pset.Positions)
            {
                fixed (float* jrFixed = pset.Radii)
                {
                    iposPtr = iposFixed;
                    ivelPtr = ivelFixed;
                    jposPtr = jposFixed;
                    jrPtr = jrFixed;
                    if (HasFixedArray)
                    {
                        fixed (bool* fixedArrPtr = Fixed)
                        {
                            bool* fixedPtr = fixedArrPtr;
                            // Each iteration writes only the velocity of vertex i, so no lock is
                            // needed.
                            Parallel.For(0, Size, (i) =>
                            {
                                // Fixed vertices are skipped entirely and keep their velocity.
                                if (*(fixedPtr + i))
                                {
                                    return;
                                }
                                var ipos = *(iposPtr + i);
                                var ivel = *(ivelPtr + i);
                                Vector3 f = new Vector3(0);
                                for (long j = 0; j < pset.Size; j++)
                                {
                                    var ab = (*(jposPtr + j) - ipos);
                                    float rab2 = ab.LengthSquared();
                                    // Coincident points have no direction and are skipped.
                                    if (rab2 > 0)
                                    {
                                        var nab = Vector3.Normalize(ab);
                                        float rsum = NodeRadius + *(jrPtr + j);
                                        float rsum2 = rsum * rsum;
                                        // The divisor is the larger of the squared distance and
                                        // the squared radius sum; with radii 0.5 and 0.5 and a
                                        // distance of 0.5 it is 1, not 0.25.
                                        float r = rab2 > rsum2 ? rab2 : rsum2;
                                        f += nab / r;
                                    }
                                }
                                *(ivelPtr + i) = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);

                            });
                        }
                    }
                    else
                    {
                        // Same attraction without the fixed-vertex check.
                        Parallel.For(0, Size, (i) =>
                        {
                            var ipos = *(iposPtr + i);
                            var ivel = *(ivelPtr + i);
                            Vector3 f = new Vector3(0);
                            for (long j = 0; j < pset.Size; j++)
                            {
                                var ab = (*(jposPtr + j) - ipos);
                                float rab2 = ab.LengthSquared();
                                if (rab2 > 0)
                                {
                                    var nab = Vector3.Normalize(ab);
                                    float rsum = NodeRadius + *(jrPtr + j);
                                    float rsum2 = rsum * rsum;
                                    float r = rab2 > rsum2 ? rab2 : rsum2;
                                    f += nab / r;
                                }
                            }

                            *(ivelPtr + i) = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);

                        });
                    }
                }
            }
            IsUpToDate = false;
        }
        /// <summary>
        /// Pulls every vertex of this mesh toward every vertex of the other mesh, with the same
        /// inverse-square rule as for particles.
        /// </summary>
        public unsafe void ApplyAttractionTo(Mesh7 mesh, float m, float dt, float fconst)
        {
            Vector3* iposPtr;
            Vector3* ivelPtr;
            Vector3* jposPtr;
            float minv = 1 / m;
            // Both meshes use a single radius each, so the capping distance is the same for all
            // pairs and computed once.
            float rsum = NodeRadius + mesh.NodeRadius;
            float rsum2 = rsum * rsum;

            fixed (Vector3* iposFixed = Positions, ivelFixed = Velocities, jposFixed = mesh.Positions)
            {
                iposPtr = iposFixed;
                ivelPtr = ivelFixed;
                jposPtr = jposFixed;
                if (HasFixedArray)
                {
                    fixed (bool* fixedArrPtr = Fixed)
                    {
                        bool* fixedPtr = fixedArrPtr;
                        Parallel.For(0, Size, (i) =>
                        {
                            if (*(fixedPtr + i))
                            {
                                return;
                            }
                            var ipos = *(iposPtr + i);
                            var ivel = *(ivelPtr + i);
                            Vector3 f = new Vector3(0);
                            for (long j = 0; j < mesh.Size; j++)
                            {
                                var ab = (*(jposPtr + j) - ipos);
                                float rab2 = ab.LengthSquared();
                                if (rab2 > 0)
                                {
                                    var nab = Vector3.Normalize(ab);
                                    float rv = rab2 > rsum2 ? rab2 : rsum2;
                                    f += nab / rv;
                                }
                            }
                            *(ivelPtr + i) = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);

                        });
                    }
                }
                else
                {
                    Parallel.For(0, Size, (i) =>
                    {
                        var ipos = *(iposPtr + i);
                        var ivel = *(ivelPtr + i);
                        Vector3 f = new Vector3(0);
                        for (long j = 0; j < mesh.Size; j++)
                        {
                            var ab = (*(jposPtr + j) - ipos);
                            float rab2 = ab.LengthSquared();
                            if (rab2 > 0)
                            {
                                var nab = Vector3.Normalize(ab);
                                float rv = rab2 > rsum2 ? rab2 : rsum2;
                                f += nab / rv;
                            }
                        }

                        *(ivelPtr + i) = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);

                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Pulls the vertices of this mesh toward each other with the same inverse-square rule,
        /// over all pairs, so the cost grows with Size squared.
        /// </summary>
        public unsafe void ApplySelfAttraction(float m, float dt, float fconst)
        {
            Vector3* iposPtr;
            Vector3* ivelPtr;
            float minv = 1 / m;
            // The capping distance is two node radii; NodeRadius 0.1 gives a squared cap of 0.04.
            float rsum2 = 4 * NodeRadius * NodeRadius;
            fixed (Vector3* iposFixed = Positions, ivelFixed = Velocities)
            {
                iposPtr = iposFixed;
                ivelPtr = ivelFixed;
                if (HasFixedArray)
                {
                    fixed (bool* fixedArrPtr = Fixed)
                    {
                        bool* fixedPtr = fixedArrPtr;
                        Parallel.For(0, Size, (i) =>
                        {
                            if (*(fixedPtr + i))
                            {
                                return;
                            }

                            var ipos = *(iposPtr + i);
                            var ivel = *(ivelPtr + i);
                            Vector3 f = new Vector3(0);
                            // The inner loop includes the vertex itself, which is skipped by the
                            // zero-distance test below.
                            for (long j = 0; j < Size; j++)
                            {
                                var ab = (*(iposPtr + j) - ipos);
                                float rab2 = ab.LengthSquared();
                                if (rab2 > 0)
                                {
                                    var nab = Vector3.Normalize(ab);
                                    float rv = rab2 > rsum2 ? rab2 : rsum2;
                                    f += nab / rv;
                                }
                            }
                            *(ivelPtr + i) = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);

                        });
                    }
                }
                else
                {
                    Parallel.For(0, Size, (i) =>
                    {

                        var ipos = *(iposPtr + i);
                        var ivel = *(ivelPtr + i);
                        Vector3 f = new Vector3(0);
                        for (long j = 0; j < Size; j++)
                        {
                            var ab = (*(iposPtr + j) - ipos);
                            float rab2 = ab.LengthSquared();
                            if (rab2 > 0)
                            {
                                var nab = Vector3.Normalize(ab);
                                float rv = rab2 > rsum2 ? rab2 : rsum2;
                                f += nab / rv;
                            }
                        }
                        *(ivelPtr + i) = Vector3.Clamp(ivel + dt * fconst * f * minv, -MaxVelocity, MaxVelocity);

                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Runs op once for every vertex index on several threads, passing the mesh, the index and
        /// dt; op calls for different indices run concurrently.
        /// </summary>
        public unsafe void ApplyOperator(Action<Mesh7, long, float> op, float dt)
        {
            var ranges = Partitioner.Create(0, Size);
            // Positions, velocities and indices stay pinned while the operator runs.
            fixed (Vector3* posPtr = Positions, velPtr = Velocities)
            {
                fixed (uint* idxPtr = Indexes)
                {
                    Parallel.ForEach(ranges, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            op(this, i, dt);
                        }
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Like the other overload, but every call receives the same params array p.
        /// </summary>
        public unsafe void ApplyOperator(Action<Mesh7, long, float, float[]> op, float dt, params float[] p)
        {
            var ranges = Partitioner.Create(0, Size);
            fixed (Vector3* posPtr = Positions, velPtr = Velocities)
            {
                fixed (uint* idxPtr = Indexes)
                {
                    Parallel.ForEach(ranges, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; i++)
                        {
                            // p is one array shared by all calls on all threads.
                            op(this, i, dt, p);
                        }
                    });
                }
            }
            IsUpToDate = false;
        }
        #region properties

        /// <summary>
        /// Three vertex indices per triangle; a null value marks the mesh as not initialized.
        /// </summary>
        public uint[] Indexes { get; set; }

        /// <summary>
        /// Normals count only when both the vectors and their per-corner indices exist.
        /// </summary>
        [JsonIgnore]
        public bool HasNormals { get { return Normals != null && NormalsIndexes != null; } }

        [JsonIgnore]
        public Vector3[] Normals { get; set; }

        /// <summary>
        /// Flat float form of Normals for JSON; the getter needs Normals to be non-null.
        /// </summary>
        public float[] NormalsArray
        {
            get { return Normals.ToArray(false); }
            set { Normals = value.Vector3FromArray(0); }
        }

        /// <summary>
        /// Json.NET calls ShouldSerialize methods to decide whether the matching property is
        /// written, so normals are written only when HasNormals is true.
        /// </summary>
        public bool ShouldSerializeNormalsArray()
        {
            return HasNormals;
        }
        /// <summary>
        /// One normal index per entry of Indexes, pointing into Normals.
        /// </summary>
        public uint[] NormalsIndexes { get; set; }
        public bool ShouldSerializeNormalsIndexes()
        {
            return HasNormals;
        }

        /// <summary>
        /// Texture data counts only when both coordinates and per-corner indices exist.
        /// </summary>
        [JsonIgnore]
        public bool HasTexture { get { return TextureMap != null && TextureMapIndexes != null; } }

        [JsonIgnore]
        public Vector2[] TextureMap { get; set; }

        /// <summary>
        /// Flat float form of TextureMap for JSON, written only when HasTexture is true.
        /// </summary>
        public float[] TextureMapArray
        {
            get { return TextureMap.ToArray(false); }
            set { TextureMap = value.Vector2FromArray(0); }
        }

        public bool ShouldSerializeTextureMapArray()
        {
            return HasTexture;
        }

        /// <summary>
        /// One texture index per entry of Indexes, pointing into TextureMap.
        /// </summary>
        public uint[] TextureMapIndexes { get; set; }

        public bool ShouldSerializeTextureMapIndexes()
        {
            return HasTexture;
        }

        #endregion


        /// <summary>
        /// Rotates positions through the base and then every normal in place with the same matrix,
        /// on several threads.
        /// </summary>
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            base.RotateBy(m, c);
            if (HasNormals)
            {
                // The guard tests the vertex count while the loop covers Normals.Length.
                if (Size > 0)
                {
                    var ranges = Partitioner.Create(0, Normals.Length);
                    Vector3* normPtr;
                    fixed (Vector3* normFixed = Normals)
                    {
                        normPtr = normFixed;
                        Parallel.ForEach(ranges, (range) =>
                        {
                            for (long i = range.Item1; i < range.Item2; i++)
                            {
                                *(normPtr + i) = Vector3.Transform(*(normPtr + i), m);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Rotates the normals used by vertex idx and then the vertex through the base; each
        /// distinct normal is turned once even when several corners of that vertex share it.
        /// </summary>
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            if (HasNormals)
            {
                // Remembers normal indices already rotated, so a normal shared by several corners
                // of idx is not turned twice.
                List<uint> norms = new List<uint>(8);
                fixed (uint* pIdx = Indexes, nIdx = NormalsIndexes)
                {
                    for (long i = 0; i < Indexes.Length; i++)
                    {
                        if (*(pIdx + i) == idx)
                        {
                            uint n = *(nIdx + i);
                            // A normal that other vertices also use changes for them too, because
                            // normals are shared by index.
                            if (!norms.Contains(n))
                            {
                                Normals[n] = Vector3.Transform(Normals[n], m);
                                norms.Add(n);
                            }
                        }
                    }
                }
            }
            // The position is rotated after its normals.
            base.RotateBy(m, c, idx);
        }
        public override void ScaleBy(float s, long idx)
        {
        }
        /// <summary>
        /// Scales vertex idx about c; with c at the origin, (2,0,0) and s = 0.5 give (1,0,0).
        /// </summary>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (Size > 0)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                IsUpToDate = false;
            }
        }
        public override void ScaleBy(Vector3 s, long idx)
        {
        }
        /// <summary>
        /// Component-wise version: each axis is scaled by its own factor about c.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            if (Size > 0)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Runs the base checks, then requires Indexes to exist with a length divisible by 3 and
        /// every index inside Positions, and the normal indices to match Indexes in length and stay
        /// inside Normals.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
            {
                return false;
            }

            if (Indexes == null)
            {
                message = "Indexes array is not initialized.";
                return false;
            }
            if (Indexes.Length % 3 != 0)
            {
                message = "Indexes array length should be multiplicity of 3.";
                return false;
            }
            // Every index is checked; the first one out of range ends validation with a message.
            for (long i = 0; i < Indexes.Length; i++)
            {
                if (Indexes[i] >= Positions.Length)
                {
                    message = "Vertex index out of Positions array range.";
                    return false;
                }
            }
            // The normal checks run only when both normal arrays exist.
            if (HasNormals)
            {
                if (NormalsIndexes.Length != Indexes.Length)
                {
                    message = "Normals indexes array size does not match vertex indexes array size.";
                    return false;

                }
                for (long i = 0; i < NormalsIndexes.Length; i++)
                {
                    if (NormalsIndexes[i] >= Normals.Length)
                    {
                        message = "Normal index out of Normals array range.";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects indices outside 0 to Size - 1 with a text message instead of throwing, and
        /// passes valid ones to the base.
        /// </summary>
        public override string Description(long index)
        {
            if (index < 0 || index >= Size)
            {
                return "primitive index out of range";
            }
            return base.Description(index);
        }
    }
}
