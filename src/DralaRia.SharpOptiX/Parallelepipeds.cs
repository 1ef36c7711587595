/*
 * Keeps a set of parallelepipeds, each a corner point (Positions) with three edge vectors U, V and
 * W, and mirrors them into five named float3 buffers of native OptiX geometry. Register passes the
 * material handles, the bounds and intersection program names and the buffer descriptions to
 * Dll.SetupGeometry, and keeps the returned Handle. Update then sends only the buffers picked by a
 * bitmask, or does a full Upload if nothing has been uploaded yet. The rotate, scale and operator
 * methods edit the managed arrays in place, mostly in parallel over index ranges, and clear
 * IsUpToDate so the next Update resends the data. U, V and W must stay as long as Size: Resize
 * reallocates them and Validate checks them.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

using System.Threading.Tasks;
using System.Collections.Concurrent;

using DralaRia.SharpOptiX.RandomExtensions;

namespace DralaRia.SharpOptiX
{
    public class Parallelepipeds : GeometryPointSet
    {
        /// <summary>
        /// Must equal the lengths of bufferNames and bufferTypes, and it also sizes the name and
        /// pointer arrays in Update, so adding a buffer means changing all three.
        /// </summary>
        private const uint bufferCount = 5;

        public static Parallelepipeds Create(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
        {
            return new Parallelepipeds(context, name, materials, bboxProgram, isecProgram);
        }

        /// <summary>
        /// Registers with the native side first and then sizes the arrays for exactly one
        /// primitive, whose U, V and W start as zero vectors.
        /// </summary>
        public static Parallelepipeds CreateOne(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
        {
            var pp = new Parallelepipeds(context, name, materials, bboxProgram, isecProgram);
            pp.Resize(1);
            return pp;
        }

        public static Parallelepipeds CreateN(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram, int nPrimitives)
        {
            var pp = new Parallelepipeds(context, name, materials, bboxProgram, isecProgram);
            pp.Resize(nPrimitives);
            return pp;
        }

        /// <summary>
        /// The order is fixed by position: 0 is positions, 1 to 3 are U, V and W, and 4 is colors.
        /// Update picks names by these indices, so reordering the array would send the wrong data
        /// under a name.
        /// </summary>
        readonly string[] bufferNames = { "parallelepiped_pos_buffer", "parallelepiped_u_buffer", "parallelepiped_v_buffer", "parallelepiped_w_buffer", "parallelepiped_col_buffer" };
        readonly RTformat[] bufferTypes = { RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3 };

        /// <summary>
        /// Returns false without touching anything if a context is already set, so a second
        /// Register keeps the first handle.
        /// </summary>
        public override unsafe bool Register(uint context, Dictionary<string, Material> materials)
        {
            if (Context != 0)
                return false;

            Context = context;

            // Materials (names) and mats (handles) are filled in one pass over the dictionary, so
            // index i in both lists refers to the same material.
            Materials.Clear();

            var mats = new uint[materials.Count];
            int i = 0;
            foreach (var kvp in materials)
            {
                Materials.Add(kvp.Key);
                mats[i++] = (uint)kvp.Value;
            }

            // Receives error text from the native call, and that text is reported only when setup
            // fails.
            var sb = new StringBuilder(8192);
            // Pins the format and material arrays so the raw pointers stay valid for the whole
            // native call.
            fixed (RTformat* btypes = bufferTypes)
            {
                fixed (uint* m = mats)
                {
                    Handle = Dll.SetupGeometry(context, m, (uint)materials.Count,
                    BBoxProgram, ISecProgram,
                    bufferNames, (uint*)btypes, bufferCount, sb);
                }
            }

            // A zero handle means native setup failed. The native message is appended only when
            // the builder holds more than one character.
            if (Handle == 0)
            {
                var txt = "Parallelepipeds construction failed.";
                if (sb.Length > 1)
                    txt += Environment.NewLine + sb.ToString();
                throw new ApplicationException(txt);
            }

            return true;
        }

        /// <summary>
        /// The base is built with size 0, so a parallelepiped made this way has no primitives until
        /// Resize is called, as CreateOne and CreateN do.
        /// </summary>
        protected Parallelepipeds(uint context, string name, Dictionary<string, Material> materials,
            string bboxProgram, string isecProgram)
            : base(name, 0, bboxProgram, isecProgram)
        {
            Type = GeometryType.Parallelepipeds;
            Register(context, materials);
        }

        //for Newtonsoft.Json deserialization
        [JsonConstructor]
        public Parallelepipeds(string name, long size, string bboxProgram, string isecProgram)
            : base(name, size, bboxProgram, isecProgram)
        {
            // This deserialization path does not call Register, so the object has no native
            // geometry until Register is called with a context.
            Type = GeometryType.Parallelepipeds;
        }

        public static Parallelepipeds Create(string name)
        {
            return new Parallelepipeds(name);
        }

        //for custom json deserialization
        protected Parallelepipeds(string name)
            : base(name)
        {
            Type = GeometryType.Parallelepipeds;
        }

        /// <summary>
        /// Replaces U, V and W with new zero-filled arrays of the new size, so earlier edge vectors
        /// are discarded rather than kept.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            U = new Vector3[size];
            V = new Vector3[size];
            W = new Vector3[size];
        }

        /// <summary>
        /// Before the first upload the mask is ignored and everything is sent through Upload. After
        /// that, only the flagged buffers are gathered.
        /// </summary>
        public override unsafe bool Update(uint mask, bool updateAccel)
        {
            if (!IsUploaded)
                return Upload();

            uint updateAccelFlag = updateAccel ? 1u : 0u;
            var names = new string[bufferCount];
            var optrs = new void*[bufferCount];

            // All five arrays are pinned even when only some are selected. The pointers are valid
            // only inside this block, so the native call has to happen here.
            fixed (Vector3* ptr1 = Positions, ptr5 = Colors, ptr2 = U, ptr3 = V, ptr4 = W)
            {
                // The selected buffers are packed from the front and nb counts them. For example,
                // a mask of Positions and W gives names = [pos, w] and nb = 2, and the remaining
                // slots go unused.
                uint nb = 0;
                Buffers bMask = (Buffers)mask;

                if (bMask.HasFlag(Buffers.Positions))
                {
                    names[nb] = bufferNames[0];
                    optrs[nb++] = ptr1;
                }

                if (bMask.HasFlag(Buffers.U))
                {
                    names[nb] = bufferNames[1];
                    optrs[nb++] = ptr2;
                }

                if (bMask.HasFlag(Buffers.V))
                {
                    names[nb] = bufferNames[2];
                    optrs[nb++] = ptr3;
                }

                if (bMask.HasFlag(Buffers.W))
                {
                    names[nb] = bufferNames[3];
                    optrs[nb++] = ptr4;
                }

                if (bMask.HasAnyFlag(Buffers.Colors))
                {
                    names[nb] = bufferNames[4];
                    optrs[nb++] = ptr5;
                }

                fixed (void** ptrs = optrs)
                {
                    // Size is passed as the element count of every buffer sent. The native return
                    // value becomes IsUpToDate, so a failed update leaves the geometry marked
                    // stale.
                    IsUpToDate = Dll.UpdateGeometryBuffers(Context, Handle, (uint)Size, names, ptrs, nb, updateAccelFlag);
                }
            }

            return IsUpToDate;
        }

        /// <summary>
        /// Runs op once per index at the same time on worker threads, so op should write only to
        /// its own index. The geometry is then marked stale whatever op changed.
        /// </summary>
        public void ApplyOperator(Action<Parallelepipeds, long, float> op, float dt)
        {
            Parallel.For(0, Size, (i) => { op(this, i, dt); });
            IsUpToDate = false;
        }

        /// <summary>
        /// The same p array is shared by every parallel call of op.
        /// </summary>
        public void ApplyOperator(Action<Parallelepipeds, long, float, float[]> op, float dt, params float[] p)
        {
            Parallel.For(0, Size, (i) => { op(this, i, dt, p); });
            IsUpToDate = false;
        }

        // GEOMETRY DATA

        [JsonIgnore]
        public Vector3[] U { get; private set; }

        public float[] UArray
        {
            get
            {
                return SerializeHelper.ToArray(U, true);
            }
            set
            {
                U = SerializeHelper.Vector3FromArray(value, Size);
            }
        }

        [JsonIgnore]
        public Vector3[] V { get; private set; }

        public float[] VArray
        {
            get
            {
                return SerializeHelper.ToArray(V, true);
            }
            set
            {
                V = SerializeHelper.Vector3FromArray(value, Size);
            }
        }

        [JsonIgnore]
        public Vector3[] W { get; private set; }

        public float[] WArray
        {
            get
            {
                return SerializeHelper.ToArray(W, true);
            }
            set
            {
                W = SerializeHelper.Vector3FromArray(value, Size);
            }
        }

        /// <summary>
        /// Program identifiers in the form file::function, used as the bboxProgram and isecProgram
        /// arguments of the factories.
        /// </summary>
        public static readonly string DefaultBBoxProgram = "parallelogram_geometry.cu::parallelepipeds_bounds";
        public static readonly string DefaultISecProgram = "parallelogram_geometry.cu::parallelepipeds_intersect";
        public static readonly string ShadedISecProgram = "parallelogram_geometry.cu::parallelepipeds_bumped_intersect";

        [JsonIgnore]
        public override unsafe Vector3 Min
        {
            get
            {
                // An empty set reports the origin instead of the float.MaxValue seed.
                if (Size == 0)
                    return new Vector3(0f);

                var minPoint = new Vector3(float.MaxValue);

                fixed (Vector3* p = Positions)
                fixed (Vector3* q = U)
                fixed (Vector3* r = V)
                fixed (Vector3* s = W)
                {
                    // Builds all eight corners from P: a = P, b = P+U, c = P+V, d = P+W, e =
                    // P+U+V, f = P+U+W, g = P+V+W, h = P+U+V+W, then takes the minimum per
                    // component. For example, P = 0, U = (1,0,0), V = (0,2,0) and W = (0,0,-1)
                    // give (0,0,-1).
                    for (long i = 0; i < Size; i++)
                    {
                        var a = *(p + i);
                        var b = a + *(q + i);
                        var c = a + *(r + i);
                        var d = a + *(s + i);
                        var e = b + *(r + i);
                        var f = b + *(s + i);
                        var g = d + *(r + i);
                        var h = e + *(s + i);

                        minPoint = Vector3.Min(minPoint,
                            Vector3.Min(Vector3.Min(Vector3.Min(a, d), Vector3.Min(b, f)),
                                Vector3.Min(Vector3.Min(c, g), Vector3.Min(e, h))));
                    }
                }

                return minPoint;
            }
        }

        [JsonIgnore]
        public override unsafe Vector3 Max
        {
            get
            {
                if (Size == 0)
                    return new Vector3(0f);

                var maxPoint = new Vector3(float.MinValue);

                fixed (Vector3* p = Positions)
                fixed (Vector3* q = U)
                fixed (Vector3* r = V)
                fixed (Vector3* s = W)
                {
                    // Uses the same eight corners as Min but keeps the largest value per
                    // component. For the example there, the result is (1,2,0).
                    for (long i = 0; i < Size; i++)
                    {
                        var a = *(p + i);
                        var b = a + *(q + i);
                        var c = a + *(r + i);
                        var d = a + *(s + i);
                        var e = b + *(r + i);
                        var f = b + *(s + i);
                        var g = d + *(r + i);
                        var h = e + *(s + i);

                        maxPoint = Vector3.Max(maxPoint,
                            Vector3.Max(Vector3.Max(Vector3.Max(a, d), Vector3.Max(b, f)),
                                Vector3.Max(Vector3.Max(c, g), Vector3.Max(e, h))));
                    }
                }

                return maxPoint;
            }
        }

        [JsonIgnore]
        public override unsafe Vector3 Center
        {
            get
            {
                var center = new Vector3(0f);
                if (Size == 0)
                    return center;

                fixed (Vector3* p = Positions)
                fixed (Vector3* q = U)
                fixed (Vector3* r = V)
                fixed (Vector3* s = W)
                {
                    // Averages the centers of all primitives, where each center is P + 0.5(U+V+W).
                    // For example, P = 0 with U, V and W all of length 2 along the axes gives
                    // (1,1,1). It is not the middle of the bounding box.
                    for (long i = 0; i < Size; i++)
                    {
                        center += *(p + i) + 0.5f * (*(q + i) + *(r + i) + *(s + i));
                    }
                }
                return center / Size;
            }
        }

        public override Vector3 GetCenter(long idx)
        {
            // The center of one primitive, worked out the same way as in Center, and it throws for
            // an index outside the arrays.
            return Positions[idx] + 0.5f * (U[idx] + V[idx] + W[idx]);
        }

        public override unsafe void RotateBy(Matrix4x4 m)
        {
            if (Size == 0)
                return;

            // The whole set turns around the average center. Each primitive's corner and its three
            // neighbouring corners are moved relative to that center.
            var cc = Center;
            var range = Partitioner.Create(0, Size);
            // The fixed pointers are copied into plain locals because C# does not let a lambda
            // capture fixed locals. Parallel.ForEach returns only after every range is done, so
            // the arrays stay pinned for the whole loop.
            Vector3* pp, pu, pv, pw;
            fixed (Vector3* fp = Positions)
            fixed (Vector3* fu = U)
            fixed (Vector3* fv = V)
            fixed (Vector3* fw = W)
            {
                pp = fp;
                pu = fu;
                pv = fv;
                pw = fw;
                Parallel.ForEach(range, (rng) =>
                {
                    for (long i = rng.Item1; i < rng.Item2; i++)
                    {
                        // Transforms the four corners and then rebuilds the edges as differences.
                        // Any translation in m therefore cancels out of U, V and W and moves only
                        // the positions.
                        var v1 = *(pp + i) - cc;
                        var v2 = v1 + *(pu + i);
                        var v3 = v1 + *(pv + i);
                        var v4 = v1 + *(pw + i);

                        var tv1 = Vector3.Transform(v1, m);
                        var tv2 = Vector3.Transform(v2, m);
                        var tv3 = Vector3.Transform(v3, m);
                        var tv4 = Vector3.Transform(v4, m);

                        *(pp + i) = tv1 + cc;
                        *(pu + i) = tv2 - tv1;
                        *(pv + i) = tv3 - tv1;
                        *(pw + i) = tv4 - tv1;
                    }
                });
            }

            IsUpToDate = false;
        }

        public override void RotateBy(Matrix4x4 m, long idx)
        {
            // Turns one primitive around its own center. There is no Size check, so a bad index
            // throws.
            var cc = Positions[idx] + 0.5f * (U[idx] + V[idx] + W[idx]);
            var v1 = Positions[idx] - cc;
            var v2 = v1 + U[idx];
            var v3 = v1 + V[idx];
            var v4 = v1 + W[idx];

            var tv1 = Vector3.Transform(v1, m);
            var tv2 = Vector3.Transform(v2, m);
            var tv3 = Vector3.Transform(v3, m);
            var tv4 = Vector3.Transform(v4, m);

            Positions[idx] = tv1 + cc;
            U[idx] = tv2 - tv1;
            V[idx] = tv3 - tv1;
            W[idx] = tv4 - tv1;

            IsUpToDate = false;
        }

        public override unsafe void RotateBy(Matrix4x4 m, Vector3 cc)
        {
            if (Size == 0)
                return;

            // Works like RotateBy(m), except that the pivot is cc, given by the caller, instead of
            // the set's center.
            var range = Partitioner.Create(0, Size);
            Vector3* pp, pu, pv, pw;
            fixed (Vector3* fp = Positions)
            fixed (Vector3* fu = U)
            fixed (Vector3* fv = V)
            fixed (Vector3* fw = W)
            {
                pp = fp;
                pu = fu;
                pv = fv;
                pw = fw;
                Parallel.ForEach(range, (rng) =>
                {
                    for (long i = rng.Item1; i < rng.Item2; i++)
                    {
                        var v1 = *(pp + i) - cc;
                        var v2 = v1 + *(pu + i);
                        var v3 = v1 + *(pv + i);
                        var v4 = v1 + *(pw + i);

                        var tv1 = Vector3.Transform(v1, m);
                        var tv2 = Vector3.Transform(v2, m);
                        var tv3 = Vector3.Transform(v3, m);
                        var tv4 = Vector3.Transform(v4, m);

                        *(pp + i) = tv1 + cc;
                        *(pu + i) = tv2 - tv1;
                        *(pv + i) = tv3 - tv1;
                        *(pw + i) = tv4 - tv1;
                    }
                });
            }

            IsUpToDate = false;
        }

        public override void RotateBy(Matrix4x4 m, Vector3 cc, long idx)
        {
            // Turns one primitive around the given point cc rather than around its own center.
            var v1 = Positions[idx] - cc;
            var v2 = v1 + U[idx];
            var v3 = v1 + V[idx];
            var v4 = v1 + W[idx];

            var tv1 = Vector3.Transform(v1, m);
            var tv2 = Vector3.Transform(v2, m);
            var tv3 = Vector3.Transform(v3, m);
            var tv4 = Vector3.Transform(v4, m);

            Positions[idx] = tv1 + cc;
            U[idx] = tv2 - tv1;
            V[idx] = tv3 - tv1;
            W[idx] = tv4 - tv1;

            IsUpToDate = false;
        }

        public override unsafe void ScaleBy(float s)
        {
            // A zero or negative factor, or an empty set, is ignored without any change.
            if (Size == 0 || s <= 0)
                return;

            var cc = Center;

            var range = Partitioner.Create(0, Size);
            Vector3* pos, pu, pv, pw;
            fixed (Vector3* fp = Positions)
            fixed (Vector3* fu = U)
            fixed (Vector3* fv = V)
            fixed (Vector3* fw = W)
            {
                pos = fp;
                pu = fu;
                pv = fv;
                pw = fw;
                // Moves each corner toward or away from the average center and multiplies the
                // edges by s. For example, with cc = 0, P = (2,0,0) and s = 0.5, P becomes
                // (1,0,0).
                Parallel.ForEach(range, (rng) =>
                {
                    for (long i = rng.Item1; i < rng.Item2; i++)
                    {
                        *(pos + i) = cc + s * (*(pos + i) - cc);
                        *(pu + i) *= s;
                        *(pv + i) *= s;
                        *(pw + i) *= s;
                    }
                });
            }

            IsUpToDate = false;
        }

        public override void ScaleBy(float s, long idx)
        {
            // Scales about the primitive's own center, which therefore stays put: the new center
            // is cc + s(P - cc + 0.5(U+V+W)), and since cc equals P + 0.5(U+V+W), that is cc + s·0
            // = cc.
            if (s > 0)
            {
                var cc = Positions[idx] + 0.5f * (U[idx] + V[idx] + W[idx]);
                Positions[idx] = cc + s * (Positions[idx] - cc);
                U[idx] *= s;
                V[idx] *= s;
                W[idx] *= s;

                IsUpToDate = false;
            }
        }

        unsafe private void Complete2(Vector3* a, Vector3* b, Vector3* c, bool rnd)
        {
            // Sets a to +Y and b to +Z, then c to a × b. Without rnd, c becomes (1,0,0). With rnd,
            // the product is per component, so a and b keep their axes and only their lengths
            // change, which leaves c along X.
            var range = Partitioner.Create(0, Size);
            var v2 = new Vector3(0, 1, 0);
            var v3 = new Vector3(0, 0, 1);
            Parallel.ForEach(range, (rng) =>
            {
                for (long i = rng.Item1; i < rng.Item2; i++)
                {
                    *(a + i) = rnd ? v2 * RandomGen.NextVector3() : v2;
                    *(b + i) = rnd ? v3 * RandomGen.NextVector3() : v3;
                    *(c + i) = Vector3.Cross(*(a + i), *(b + i));
                }
            });
        }

        unsafe private void Complete1(Vector3* a, Vector3* b, Vector3* c)
        {
            // Fills only the missing vector c as the cross product of the two given edges, for
            // each index.
            var range = Partitioner.Create(0, Size);
            Parallel.ForEach(range, (rng) =>
            {
                for (long i = rng.Item1; i < rng.Item2; i++)
                {
                    *(c + i) = Vector3.Cross(*(a + i), *(b + i));
                }
            });
        }

        public unsafe void CompleteUVW(bool rnd)
        {
            // Only element 0 is checked, and its pattern of zero edges is applied to every
            // primitive. An empty set throws here. If none of the three is zero, nothing changes.
            bool ux = U[0].LengthSquared() == 0;
            bool vx = V[0].LengthSquared() == 0;
            bool wx = W[0].LengthSquared() == 0;

            fixed (Vector3* pu = U)
            fixed (Vector3* pv = V)
            fixed (Vector3* pw = W)
            {
                // When all three are zero, this first branch wins: W becomes +Y, U becomes +Z and
                // V becomes Y × Z = +X.
                if (ux && vx)
                {
                    Complete2(pw, pu, pv, rnd);
                }
                else if (ux && wx)
                {
                    Complete2(pv, pu, pw, rnd);
                }
                else if (vx && wx)
                {
                    Complete2(pu, pv, pw, rnd);
                }
                else if (ux)
                {
                    // Each missing vector is the cross product of the other two taken in cyclic
                    // order (U = V×W, V = W×U, W = U×V), so the completed frame keeps the same
                    // handedness.
                    Complete1(pv, pw, pu);
                }
                else if (vx)
                {
                    Complete1(pw, pu, pv);
                }
                else if (wx)
                {
                    Complete1(pu, pv, pw);
                }

            }
        }

        /// <summary>
        /// radii must point to at least Size floats, one per primitive, and the pointer is read
        /// directly with no bounds check. Each primitive gets three orthogonal edges of length r,
        /// so it becomes a cube with side r.
        /// </summary>
        public unsafe void CompleteUVW(IntPtr radii, bool rnd)
        {
            var v1 = new Vector3(1, 0, 0);
            var v2 = new Vector3(0, 1, 0);
            var v3 = new Vector3(0, 0, 1);
            var range = Partitioner.Create(0, Size);

            var rs = (float*)radii.ToPointer();
            Vector3* pu, pv, pw;
            fixed (Vector3* fu = U)
            fixed (Vector3* fv = V)
            fixed (Vector3* fw = W)
            {
                pu = fu;
                pv = fv;
                pw = fw;
                Parallel.ForEach(range, (rng) =>
                {
                    for (long i = rng.Item1; i < rng.Item2; i++)
                    {
                        // With rnd set, the same random rotation is applied to all three unit axes
                        // of a primitive, so its edges stay orthogonal while the whole frame is
                        // turned at random.
                        if (rnd)
                        {
                            var alpha = 2 * (float)Math.PI * RandomGen.NextFloat();
                            var beta = 2 * (float)Math.PI * RandomGen.NextFloat();
                            var gamma = 2 * (float)Math.PI * RandomGen.NextFloat();
                            var mtx = Matrix4x4.CreateFromYawPitchRoll(beta, alpha, gamma);

                            *(pu + i) = *(rs + i) * Vector3.Transform(v1, mtx);
                            *(pv + i) = *(rs + i) * Vector3.Transform(v2, mtx);
                            *(pw + i) = *(rs + i) * Vector3.Transform(v3, mtx);
                        }
                        else
                        {
                            *(pu + i) = *(rs + i) * v1;
                            *(pv + i) = *(rs + i) * v2;
                            *(pw + i) = *(rs + i) * v3;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Keeps the direction of each edge and sets its length to the radius at the same index. A
        /// zero edge cannot be normalized and gives NaN components. IsUpToDate is not changed here,
        /// so an Update with the U, V and W mask is what sends the new edges.
        /// </summary>
        public unsafe void RescaleTo(IntPtr radii)
        {
            var range = Partitioner.Create(0, Size);

            var rs = (float*)radii.ToPointer();
            Vector3* pu, pv, pw;
            fixed (Vector3* fu = U)
            fixed (Vector3* fv = V)
            fixed (Vector3* fw = W)
            {
                pu = fu;
                pv = fv;
                pw = fw;
                Parallel.ForEach(range, (rng) =>
                {
                    for (long i = rng.Item1; i < rng.Item2; i++)
                    {
                        *(pu + i) = *(rs + i) * Vector3.Normalize(*(pu + i));
                        *(pv + i) = *(rs + i) * Vector3.Normalize(*(pv + i));
                        *(pw + i) = *(rs + i) * Vector3.Normalize(*(pw + i));
                    }
                });
            }
        }

        protected override bool Validate(out string message)
        {
            // The base checks run first. After that, the first edge array whose length differs
            // from Size sets the message.
            if (!base.Validate(out message))
                return false;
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
            return true;
        }

        public override string Description(long index)
        {
            // An index out of range returns a message instead of throwing.
            if (index < 0 || index >= Size)
                return "primitive index out of range";

            // Adds the three edge vectors to the base text, with each component rounded to three
            // decimals.
            return base.Description(index) +
                String.Format("\nU:\t{0}, {1}, {2}" +
                "\nV:\t{3}, {4}, {5}" +
                "\nW:\t{6}, {7}, {8}",
                Math.Round(U[index].X, 3), Math.Round(U[index].Y, 3), Math.Round(U[index].Z, 3),
                Math.Round(V[index].X, 3), Math.Round(V[index].Y, 3), Math.Round(V[index].Z, 3),
                Math.Round(W[index].X, 3), Math.Round(W[index].Y, 3), Math.Round(W[index].Z, 3));
        }
    }
}
