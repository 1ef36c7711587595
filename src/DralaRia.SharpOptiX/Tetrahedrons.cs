/*
 * Holds a set of tetrahedra, each stored as an apex in the inherited Positions array plus three
 * edge vectors U, V and W that run from that apex to the other three corners. Register hands the
 * material handles and a single float3 buffer description to the native Dll.SetupTriGeometry call
 * and throws if no handle comes back. Resize sizes the edge arrays and the internal corner and
 * index arrays together, and Validate checks that these sizes still agree with Size. The bounds,
 * rotation, scaling and completion methods read or rewrite Positions and U/V/W in place, mostly in
 * parallel over pinned arrays, and the methods that change geometry set IsUpToDate to false.
 */
using System;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    public class Tetrahedrons : GeometryPointSet
    {
        /// <summary>
        /// Program identifiers take the form "source file::function". One of them is passed as the
        /// attribute or intersection program argument of the constructors.
        /// </summary>
        public static readonly string DefaultAttrProgram = "tetrahedron_geometry.cu::tetrahedron_attributes";
        public static readonly string ShadedAttrProgram = "tetrahedron_geometry.cu::tetrahedron_shaded_attributes";

        /// <summary>
        /// bufferCount has to equal the lengths of bufferNames and bufferTypes, because Register
        /// passes all three to the native setup together.
        /// </summary>
        const uint bufferCount = 1;
        readonly string[] bufferNames = { "tetrahedron_col_buffer" };
        readonly RTformat[] bufferTypes = { RTformat.RT_FORMAT_FLOAT3 };

        /// <summary>
        /// Creates an empty tetrahedron-set. Need to call Resize before use.
        /// </summary>
        /// <param name="context"></param>
        public static Tetrahedrons Create(uint context, string name, 
            Dictionary<string, Material> materials, string attrProgram)
        {
            return new Tetrahedrons(context, name, materials, attrProgram);
        }

        /// <summary>
        /// Builds an instance that holds exactly one zeroed tetrahedron, ready for writing.
        /// </summary>
        public static Tetrahedrons CreateOne(uint context, string name, 
            Dictionary<string, Material> materials, string attrProgram)
        {
            Tetrahedrons ps = new Tetrahedrons(context, name, materials, attrProgram);
            ps.Resize(1);
            return ps;
        }

        /// <summary>
        /// Same as CreateOne but with nPrimitives slots, all allocated by Resize.
        /// </summary>
        public static Tetrahedrons CreateN(uint context, string name, 
            Dictionary<string, Material> materials, string attrProgram, int nPrimitives)
        {
            Tetrahedrons ps = new Tetrahedrons(context, name, materials, attrProgram);
            ps.Resize(nPrimitives);
            return ps;
        }

        /// <summary>
        /// Passes size 0 to the base, then registers with the native context straight away. An
        /// instance built here therefore needs Resize before its arrays exist.
        /// </summary>
        protected Tetrahedrons(uint context, string name, Dictionary<string, Material> materials, string isecProgram) 
            : base(name, 0, string.Empty, isecProgram)
        {
            Type = GeometryType.Tetrahedrons;
            Register(context, materials);
        }

        /// <summary>
        /// JSON deserialization enters here. Only Vertices and Indexes are allocated. U, V and W
        /// are filled afterwards through the UArray, VArray and WArray setters, which reshape the
        /// flat arrays using Size.
        /// </summary>
        [JsonConstructor]
        public Tetrahedrons(string name, long size, string isecProgram)
            : base(name, size, string.Empty, isecProgram)
        {
            Type = GeometryType.Tetrahedrons;
            InitInternalBuffers(size);
        }

        public static Tetrahedrons Create(string name)
        {
            return new Tetrahedrons(name);
        }

        /// <summary>
        /// Sets only the type. No arrays are allocated and no context is registered.
        /// </summary>
        protected Tetrahedrons(string name) : base(name) { Type = GeometryType.Tetrahedrons; }

        /// <summary>
        /// Each tetrahedron needs 4 corner vertices and 12 indexes, which is 4 triangular faces of
        /// 3 indexes each. Size 10 gives 40 vertices and 120 indexes.
        /// </summary>
        void InitInternalBuffers(long size)
        {
            Vertices = new Vector3[4 * size];
            Indexes = new UInt32[12 * size];
        }

        /// <summary>
        /// Replaces U, V and W with new zero-filled arrays, so any existing edge data is discarded
        /// rather than kept.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);

            U = new Vector3[size];
            V = new Vector3[size];
            W = new Vector3[size];
            InitInternalBuffers(size);
        }
        /// <summary>
        /// Registration happens once. A nonzero Context means the instance is already registered,
        /// so the call returns false and does nothing.
        /// </summary>
        public override bool Register(uint context, Dictionary<string, Material> materials)
        {
            if (Context != 0)
            {
                return false;
            }

            Context = context;

            /// Clear materials and add
            /// the material names because
            /// the constructor does not
            /// have access yet to the OptiX
            /// API to get the material.
            Materials.Clear();
            // Each material's handle comes from an explicit uint conversion, in the dictionary's
            // enumeration order. Only matHandles[0] is given to the native setup.
            uint[] matHandles = new uint[materials.Count];
            int m = 0;
            foreach (var mat in materials)
            {
                Materials.Add(mat.Key);
                matHandles[m++] = (uint)mat.Value;
            }

            // The native call writes any diagnostic text into this builder, and the text is
            // appended to the exception message below.
            StringBuilder sb = new StringBuilder(8192);
            unsafe
            {
                // bufferTypes is pinned so that its address stays valid for the whole native call.
                fixed (RTformat* ptr = bufferTypes)
                {
                    Handle = Dll.SetupTriGeometry(context, matHandles[0], ISecProgram, bufferNames, (uint*)ptr, bufferCount, sb);
                }
            }

            if (Handle == 0) /// bad handle means setup failed.
            {
                string message = "Tetrahedrons construction failed.";
                if(sb.Length > 1) { message += (Environment.NewLine + sb.ToString()); }
                throw new ApplicationException(message);
            }

            return true;
        }


        [JsonIgnore]
        Vector3[] Vertices { get; set; }
        [JsonIgnore]
        UInt32[] Indexes { get; set; }
        [JsonIgnore]
        public Vector3[] U { get; private set; }
        public float[] UArray
        {
            get { return SerializeHelper.ToArray(U, true); }
            set { U = SerializeHelper.Vector3FromArray(value, Size); }
        }

        [JsonIgnore]
        public Vector3[] V { get; private set; }
        public float[] VArray
        {
            get { return SerializeHelper.ToArray(V, true); }
            set { V = SerializeHelper.Vector3FromArray(value, Size); }
        }

        [JsonIgnore]
        public Vector3[] W { get; private set; }
        public float[] WArray
        {
            get { return SerializeHelper.ToArray(W, true); }
            set { W = SerializeHelper.Vector3FromArray(value, Size); }
        }

        /// <summary>
        /// The box is taken over all four corners of every tetrahedron, and each non-apex corner is
        /// the apex plus its edge vector. An empty set returns the zero vector.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Min
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0f);
                }

                // Starting at float.MaxValue means the first corner compared always replaces the
                // seed. With one tetrahedron at apex (1,1,1) and U=(-2,0,0), V=(0,3,0), W=(0,0,1),
                // the corners are (1,1,1), (-1,1,1), (1,4,1) and (1,1,2), so min is (-1,1,1).
                Vector3 min = new Vector3(float.MaxValue);
                unsafe
                {
                    fixed (Vector3* pV0 = Positions, pV1 = U, pV2 = V, pV3 = W)
                    {
                        for (long i = 0; i < Size; ++i)
                        {
                            Vector3 p0 = *(pV0 + i);
                            Vector3 p1 = p0 + (*(pV1 + i));
                            Vector3 p2 = p0 + (*(pV2 + i));
                            Vector3 p3 = p0 + (*(pV3 + i));

                            min = Vector3.Min(min,
                                Vector3.Min(Vector3.Min(p0, p1), Vector3.Min(p2, p3)));
                        }
                    }
                }

                return min;
            }
        }

        /// <summary>
        /// Return the top right front corner of the bounding box around the set.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Max
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0f);
                }

                // This seed is the most negative float, so any real corner raises it. For the
                // example tetrahedron under Min, max comes out as (1,4,2).
                Vector3 max = new Vector3(float.MinValue);
                unsafe
                {
                    fixed (Vector3* pV0 = Positions, pV1 = U, pV2 = V, pV3 = W)
                    {
                        for (long i = 0; i < Size; ++i)
                        {
                            Vector3 p0 = *(pV0 + i);
                            Vector3 p1 = p0 + (*(pV1 + i));
                            Vector3 p2 = p0 + (*(pV2 + i));
                            Vector3 p3 = p0 + (*(pV3 + i));
                            max = Vector3.Max(max, Vector3.Max(Vector3.Max(p0, p1), Vector3.Max(p2, p3)));
                        }
                    }
                }

                return max;
            }
        }


        /// <summary>
        /// Return the center of the bounding box around the set.
        /// </summary>
        [JsonIgnore]
        public override Vector3 Center
        {
            // The result is the mean of the per-tetrahedron centroids, where each centroid is apex
            // + (U+V+W)/4, and not the midpoint of Min and Max. Apex (0,0,0) with U=(4,0,0),
            // V=(0,4,0), W=(0,0,4) gives a centroid of (1,1,1).
            get
            {
                Vector3 center = new Vector3(0f);
                if (Size == 0)
                {
                    return center;
                }

                unsafe
                {
                    fixed (Vector3* pV0 = Positions, pV1 = U, pV2 = V, pV3 = W)
                    {
                        for (long i = 0; i < Size; ++i)
                        {
                            center += ((*(pV0 + i)) + 0.25f * ((*(pV1 + i)) + (*(pV2 + i)) + (*(pV3 + i))));
                        }
                    }
                }

                return (center / Size);
            }
        }
        /// <summary>
        /// Returns the center of the primitive at 'index'
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public override Vector3 GetCenter(long idx)
        {
            // This is the average of the four corners: (p0 + (p0+U) + (p0+V) + (p0+W)) / 4
            // simplifies to p0 + (U+V+W)/4.
            return Positions[idx] + 0.25f * (U[idx] + V[idx] + W[idx]);
        }
        /// <summary>
        /// Rotate points by a transformation matrix with respect ot the 'Center'
        /// </summary>
        /// <param name="m"></param>
        public override void RotateBy(Matrix4x4 m)
        {
            if (Size == 0)
            {
                return;
            }

            // Center is read once, before any writes, so every tetrahedron turns about the same
            // point even while the loop changes the positions.
            var center = Center;
            var partition = Partitioner.Create(0, Size);

            unsafe
            {
                fixed (Vector3* fPos = Positions, fU = U, fV = V, fW = W)
                {
                    // The fixed pointers are copied into ordinary locals because C# does not allow
                    // fixed locals to be captured by a lambda. Parallel.ForEach returns only when
                    // every range has finished, so the arrays stay pinned for all of the writes.
                    Vector3* pPos = fPos, pU = fU, pV = fV, pW = fW;
                    Parallel.ForEach(partition, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            // All four corners are moved to the center's frame and transformed.
                            // The edges are then rebuilt as differences of the transformed
                            // corners, so a translation in m cancels out of U, V and W but still
                            // moves the apex.
                            Vector3 p0 = *(pPos + i) - center;
                            Vector3 p1 = p0 + (*(pU + i));
                            Vector3 p2 = p0 + (*(pV + i));
                            Vector3 p3 = p0 + (*(pW + i));
                            Vector3 vTransf0 = Vector3.Transform(p0, m);
                            Vector3 vTransf1 = Vector3.Transform(p1, m);
                            Vector3 vTransf2 = Vector3.Transform(p2, m);
                            Vector3 vTransf3 = Vector3.Transform(p3, m);

                            *(pPos + i) = vTransf0 + center;
                            *(pU + i) = vTransf1 - vTransf0;
                            *(pV + i) = vTransf2 - vTransf0;
                            *(pW + i) = vTransf3 - vTransf0;
                        }
                    });
                }
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Turns one tetrahedron about its own centroid, so its centroid stays where it is whenever
        /// m has no translation.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, long idx)
        {
            Vector3 c = Positions[idx] + 0.25f * (U[idx] + V[idx] + W[idx]);

            Vector3 ro = Positions[idx] - c;
            Vector3 pU = ro + U[idx];
            Vector3 pV = ro + V[idx];
            Vector3 pW = ro + W[idx];
            Vector3 vTr0 = Vector3.Transform(ro, m);
            Vector3 vTrU = Vector3.Transform(pU, m);
            Vector3 vTrV = Vector3.Transform(pV, m);
            Vector3 vTrW = Vector3.Transform(pW, m);

            Positions[idx] = vTr0 + c;
            U[idx] = vTrU - vTr0;
            V[idx] = vTrV - vTr0;
            W[idx] = vTrW - vTr0;

            IsUpToDate = false;
        }

        /// <summary>
        /// Rotate points by a transformation matrix with respect ot the 'center'
        /// </summary>
        /// <param name="m"></param>
        public override void RotateBy(Matrix4x4 m, Vector3 center)
        {
            // Works like the Center-based overload, except the caller's pivot is used, so the
            // Center computation is skipped.
            if (Size == 0)
            {
                return;
            }

            var partition = Partitioner.Create(0, Size);

            unsafe
            {
                fixed (Vector3* fPos = Positions, fU = U, fV = V, fW = W)
                {
                    Vector3* pPos = fPos, pU = fU, pV = fV, pW = fW;
                    Parallel.ForEach(partition, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            // Each partition range covers a distinct interval of indexes, so
                            // parallel writes never touch the same element.
                            Vector3 p0 = *(pPos + i) - center;
                            Vector3 p1 = p0 + (*(pU + i));
                            Vector3 p2 = p0 + (*(pV + i));
                            Vector3 p3 = p0 + (*(pW + i));
                            Vector3 vTransf0 = Vector3.Transform(p0, m);
                            Vector3 vTransf1 = Vector3.Transform(p1, m);
                            Vector3 vTransf2 = Vector3.Transform(p2, m);
                            Vector3 vTransf3 = Vector3.Transform(p3, m);

                            *(pPos + i) = vTransf0 + center;
                            *(pU + i) = vTransf1 - vTransf0;
                            *(pV + i) = vTransf2 - vTransf0;
                            *(pW + i) = vTransf3 - vTransf0;
                        }
                    });
                }
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Turns one tetrahedron about a pivot given by the caller and leaves every other element
        /// untouched.
        /// </summary>
        public override void RotateBy(Matrix4x4 m, Vector3 center, long idx)
        {
            Vector3 ro = Positions[idx] - center;
            Vector3 pU = ro + U[idx];
            Vector3 pV = ro + V[idx];
            Vector3 pW = ro + W[idx];
            Vector3 vTr0 = Vector3.Transform(ro, m);
            Vector3 vTrU = Vector3.Transform(pU, m);
            Vector3 vTrV = Vector3.Transform(pV, m);
            Vector3 vTrW = Vector3.Transform(pW, m);

            Positions[idx] = vTr0 + center;
            U[idx] = vTrU - vTr0;
            V[idx] = vTrV - vTr0;
            W[idx] = vTrW - vTr0;

            IsUpToDate = false;
        }

        /// <summary>
        /// Change all primitives size by scaling factor.
        /// </summary>
        /// <param name="s"></param>
        public override void ScaleBy(float s)
        {
            // Zero, negative and empty cases return before any work, so mirroring or collapsing
            // through s <= 0 cannot happen here.
            if (Size == 0 || s <= 0f)
            {
                return; /// nop
            }

            // Positions are pushed away from the set's Center by s and the edges are multiplied by
            // s. With s=2, center (0,0,0), apex (1,0,0) and U=(1,0,0), the apex becomes (2,0,0)
            // and U becomes (2,0,0).
            var center = Center;
            var partition = Partitioner.Create(0, Size);

            unsafe
            {
                fixed (Vector3* fPos = Positions, fU = U, fV = V, fW = W)
                {
                    Vector3* posPtr = fPos, pU = fU, pV = fV, pW = fW;
                    Parallel.ForEach(partition, (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            *(posPtr + i) = center + s * (*(posPtr + i) - center);
                            *(pU + i) *= s;
                            *(pV + i) *= s;
                            *(pW + i) *= s;
                        }
                    });
                }
            }

            IsUpToDate = false;
        }


        /// <summary>
        /// Change size of the primitive at 'idx' by scaling factor.
        /// </summary>
        /// <param name="s"></param>
        public override void ScaleBy(float s, long idx)
        {
            // A non-positive factor leaves the primitive unchanged, and IsUpToDate is not touched
            // either.
            if (s > 0f)
            {
                // Scaling about the centroid c keeps c fixed. The new apex c + s(p-c) plus
                // s(U+V+W)/4 is c + s(p-c) + s(c-p), which equals c.
                Vector3 c = Positions[idx] + 0.25f * (U[idx] + V[idx] + W[idx]);

                Positions[idx] = c + s * (Positions[idx] - c);
                U[idx] *= s;
                V[idx] *= s;
                W[idx] *= s;

                IsUpToDate = false;
            }
        }

        /// <summary>
        /// The first pointer supplies only a length l. All three arrays are overwritten with the
        /// unit edges of a regular tetrahedron scaled to l, so the result has three equal edges 60
        /// degrees apart. A zero-length first vector yields three zero vectors.
        /// </summary>
        private unsafe void Complete2(Vector3* a, Vector3* b, Vector3* c, bool rnd)
        {
            // The four points (±1,0,-s) and (0,±1,s) with s=1/√2 are all 2 apart, so together they
            // form a regular tetrahedron. vin is one corner, and v1, v2 and v3 are the unit
            // directions from it to the other three.
            float s = 1f / (float)Math.Sqrt(2.0);
            Vector3 vin = new Vector3(-1, 0, -s);
            Vector3 v1 = Vector3.Normalize(new Vector3(1, 0, -s) - vin);
            Vector3 v2 = Vector3.Normalize(new Vector3(0, 1, s) - vin);
            Vector3 v3 = Vector3.Normalize(new Vector3(0, -1, s) - vin);
            Parallel.ForEach(Partitioner.Create(0, Size),
                (range) =>
                {
                    for (long i = range.Item1; i < range.Item2; ++i)
                    {
                        float l = (*(a + i)).Length();
                        // A rotation built from three angles, each 2π times a value from
                        // RandomGen, turns all three directions together. This keeps their mutual
                        // angles while the orientation changes per tetrahedron.
                        if (rnd)
                        {
                            const float C = (float)(2 * Math.PI);
                            float r = C * RandomGen.NextFloat();
                            float p = C * RandomGen.NextFloat();
                            float z = C * RandomGen.NextFloat();
                            var transf = Matrix4x4.CreateFromYawPitchRoll(p, r, z);
                            *(a + i) = l * Vector3.Transform(v1, transf);
                            *(b + i) = l * Vector3.Transform(v2, transf);
                            *(c + i) = l * Vector3.Transform(v3, transf);
                        }
                        else
                        {
                            *(a + i) = l * v1;
                            *(b + i) = l * v2;
                            *(c + i) = l * v3;
                        }
                    }
                });
        }
        /// <summary>
        /// a stays fixed. b is replaced by the direction perpendicular to a within the plane of a
        /// and b, and c becomes a × b_new. The result is three mutually perpendicular vectors, each
        /// as long as a. With a=(2,0,0) and b=(1,1,0), b becomes (0,2,0) and c becomes (0,0,2).
        /// </summary>
        private unsafe void Complete1(Vector3* a, Vector3* b, Vector3* c) {
            Parallel.ForEach(Partitioner.Create(0, Size),
                (range) =>
                {
                    for (long i = range.Item1; i < range.Item2; ++i)
                    {
                        *(b + i) = Vector3.Normalize(Vector3.Cross(*(a + i),
                            Vector3.Normalize(Vector3.Cross(*(a + i), *(b + i))))) * (*(a + i)).Length();

                        *(c + i) = Vector3.Normalize(Vector3.Cross(*(a + i), *(b + i))) * (*(a + i)).Length();
                    }
                });
        } 
        /// <summary>
        /// Whether an array counts as empty is decided only from its element 0, and the chosen
        /// branch is then applied to every index. Two empty arrays get the regular-tetrahedron fill
        /// based on the third. One empty array gets the perpendicular fill based on the other two.
        /// With none empty, nothing happens.
        /// </summary>
        public unsafe void CompleteUVW(bool rnd)
        {
            bool cU = U[0].LengthSquared() == 0 ? true : false;
            bool cV = V[0].LengthSquared() == 0 ? true : false;
            bool cW = W[0].LengthSquared() == 0 ? true : false;
            fixed (Vector3 *pU = U, pV = V, pW = W)
            {
                // If all three element-0 vectors are zero, this first branch runs with W as the
                // length source, and every element of that array is then treated as length 0.
                if (cU && cV) { Complete2(pW, pU, pV, rnd); } 
                else if(cU && cW) { Complete2(pV, pU, pW, rnd); }
                else if (cV && cW) { Complete2(pU, pV, pW, rnd); }
                else if (cU) { Complete1(pV, pW, pU); }
                else if (cV) { Complete1(pU, pW, pV); }
                else if (cW) { Complete1(pU, pV, pW); }
            }
        }

        /// <summary>
        /// Unlike the parameterless overload, this one overwrites all three edge arrays
        /// unconditionally. Edge length comes from radii[i], so radii has to point at Size readable
        /// floats.
        /// </summary>
        public unsafe void CompleteUVW(System.IntPtr radii, bool rnd)
        {
            float s = 1f / (float)Math.Sqrt(2.0);
            Vector3 vin = new Vector3(-1, 0, -s);
            Vector3 v1 = Vector3.Normalize(new Vector3(1, 0, -s) - vin);
            Vector3 v2 = Vector3.Normalize(new Vector3(0, 1, s) - vin);
            Vector3 v3 = Vector3.Normalize(new Vector3(0, -1, s) - vin);
            // The raw pointer is used without pinning because it already refers to memory the
            // caller owns. It is read concurrently but never written.
            float* pR = (float*)radii.ToPointer();
            fixed (Vector3* fU = U, fV = V, fW = W)
            {
                Vector3* pU = fU, pV = fV, pW = fW;
                Parallel.ForEach(Partitioner.Create(0, Size),
                    (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            if (rnd)
                            {
                                const float C = (float)(2 * Math.PI);
                                float r = C * RandomGen.NextFloat();
                                float p = C * RandomGen.NextFloat();
                                float z = C * RandomGen.NextFloat();
                                var transf = Matrix4x4.CreateFromYawPitchRoll(p, r, z);
                                *(pU + i) = *(pR + i) * Vector3.Transform(v1, transf);
                                *(pV + i) = *(pR + i) * Vector3.Transform(v2, transf);
                                *(pW + i) = *(pR + i) * Vector3.Transform(v3, transf);
                            }
                            else
                            {
                                *(pU + i) = *(pR + i) * v1;
                                *(pV + i) = *(pR + i) * v2;
                                *(pW + i) = *(pR + i) * v3;
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Keeps each edge's direction and sets its length to radii[i]. For example, U=(3,0,0) with
        /// radius 2 becomes (2,0,0). Vector3.Normalize on a zero-length edge gives NaN components,
        /// so the edges need to be nonzero first.
        /// </summary>
        public unsafe void RescaleTo(System.IntPtr radii)
        {
            float* pR = (float*)radii.ToPointer();
            fixed (Vector3* fU = U, fV = V, fW = W)
            {
                Vector3* pU = fU, pV = fV, pW = fW;
                Parallel.ForEach(Partitioner.Create(0, Size),
                    (range) =>
                    {
                        for (long i = range.Item1; i < range.Item2; ++i)
                        {
                            *(pU + i) = *(pR + i) * Vector3.Normalize(*(pU + i));
                            *(pV + i) = *(pR + i) * Vector3.Normalize(*(pV + i));
                            *(pW + i) = *(pR + i) * Vector3.Normalize(*(pW + i));
                        }
                    });
            }
        }


        /// <summary>
        /// op is called concurrently for each index from 0 to Size-1. It has to tolerate concurrent
        /// calls and should write only to its own index.
        /// </summary>
        public void ApplyOperator(Action<Tetrahedrons, long, float> op, float dt)
        {
            Parallel.For(0, Size, (i) => { op(this, i, dt); });
            IsUpToDate = false;
        }
        /// <summary>
        /// The same p array is shared by every concurrent call, so op should treat it as read-only.
        /// </summary>
        public void ApplyOperator(Action<Tetrahedrons, long, float, float[]> op, float dt, params float[] p)
        {
            Parallel.For(0, Size, (i) => { op(this, i, dt, p); });
            IsUpToDate = false;
        }

        /// <summary>
        /// Checks run in a fixed order (base first, then null arrays, then lengths), and message
        /// reports the first failure found. U, V and W must hold exactly Size elements, while the
        /// internal buffers must hold 4·Size and 12·Size.
        /// </summary>
        protected override bool Validate(out string message)
        {
            bool ok = base.Validate(out message);
            if (!ok)
            {
                return false;
            }

            if (U == null || V == null || W == null)
            {
                message = "Vector array(s) not initialized.";
                return false;
            }

            if (U.Length != Size)
            {
                message = "U array size does not match Size.";
                return false;
            }
            if (V.Length != Size)
            {
                message = "V array size does not match Size.";
                return false;
            }
            if (W.Length != Size)
            {
                message = "W array size does not match Size.";
                return false;
            }
            if (Vertices.Length != 4 * Size)
            {
                message = "Vertices array size does not match Size.";
                return false;
            }
            if (Indexes.Length != 12 * Size)
            {
                message = "Indexes array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method return information about the primitive.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override string Description(long index)
        {
            // Out-of-range indexes return a notice string and do not throw.
            if (index < 0 || index >= Size)
            {
                return "primitive index out of range";
            }
            string msg = base.Description(index);
            // Each component is rounded to three decimals, and the three edge vectors are appended
            // on separate lines after the base description.
            msg += string.Format("\nU:\t{0}, {1}, {2}\nV:\t{3}, {4}, {5}\nW:\t{6}, {7}, {8}",
                Math.Round(U[index].X, 3), Math.Round(U[index].Y, 3), Math.Round(U[index].Z, 3),
                Math.Round(V[index].X, 3), Math.Round(V[index].Y, 3), Math.Round(V[index].Z, 3),
                Math.Round(W[index].X, 3), Math.Round(W[index].Y, 3), Math.Round(W[index].Z, 3));
            return msg;
        }
    }
}
