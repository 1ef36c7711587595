/*
 * Stores a set of cubic Bezier segments as parallel per-segment arrays: four control points, two
 * colors, a radius pair, endpoint velocities, fixed flags and a rest length. Register creates the
 * native geometry with seven named, typed buffers. Update then sends only the buffers picked by a
 * bit mask, and calls Upload instead while IsUploaded is false. Resize reallocates every array and
 * clears IsUploaded, so it has to come before filling and uploading. The transform and simulation
 * methods edit the managed arrays in place, mostly in parallel, and clear IsUpToDate so that a
 * later Update pushes the change. For JSON, each array is exposed as a flat float or byte array;
 * FinalizeDeserialization fills in the optional ones and Validate compares lengths against Size.
 */
using System;
using System.Numerics;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    public class BezierCurves : Geometry, IDescribablePrimitives
    {
        /// <summary>
        /// Each program identifier joins a source file and an entry function with "::"; the
        /// constructors receive the pair to use as bboxProgram and isecProgram.
        /// </summary>
        public static readonly string DefaultBBoxProgram = "bezier_geometry.cu::bezier_bounds";
        public static readonly string DefaultISecProgram = "bezier_geometry.cu::bezier_intersect";
        public static readonly string NoEndpointISecProgram = "bezier_geometry.cu::bezier_noendpt_intersect";

        /// <summary>
        /// bufferNames and bufferTypes are parallel: index i gives a buffer's name and its format.
        /// Update relies on indices 0 to 6 mapping to V0, V1, V2, V3, Colors0, Colors1 and Radii in
        /// that order, and r_buffer is FLOAT2 because each Radii entry is a Vector2.
        /// </summary>
        readonly string[] bufferNames = new string[] { "v0_buffer", "v1_buffer", "v2_buffer", "v3_buffer", "c0_buffer", "c1_buffer", "r_buffer" };
        readonly RTformat[] bufferTypes = new RTformat[] { RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT3, RTformat.RT_FORMAT_FLOAT2};
        /// <summary>
        /// Must equal the length of both arrays above; it sizes the native setup call and the name
        /// and pointer arrays in Update.
        /// </summary>
        const uint bufferCount = 7;

        #region [  PROPERTIES  ]

        /// <summary>
        /// Per-component velocity bound: velocities are clamped to the box from -MaxVelocity to
        /// MaxVelocity, 1000 on each axis by default.
        /// </summary>
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 MaxVelocity { get; set; } = new Vector3(1000f);
        /// <summary>
        /// Radius of the origin-centred sphere that MoveForward keeps the segment endpoints inside.
        /// </summary>
        public float WorldRadius { get; set; } = 10f;

        #endregion
        #region [  CTOR  ]
        
        /// <summary>
        /// Creates an instance of BezierCurve Geometry. Optional programs names as string, putting null as one will use the default ones.
        /// Alternative ISecProgram: geometry.cu::bezier_noendpt_intersect that does not intersect endpoints for merging segments.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="name"></param>
        /// <param name="materials"></param>
        /// <param name="bboxProgram"></param>
        /// <param name="isecProgram"></param>
        protected BezierCurves(uint context, string name, Dictionary<string, Material> materials, string bboxProgram, string isecProgram) : base(name, bboxProgram, isecProgram) 
        {
            // Registration happens here while Size is still 0, so n_primitives is first sent as 0.
            // CreateOne and CreateN then call Resize, which clears IsUploaded, so the next Update
            // goes through Upload.
            Type = GeometryType.BezierCurves;
            Register(context, materials);
        }

        /// <summary>
        /// Creates an instance to deserialize Optix Curves
        /// </summary>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <param name="bboxProgram"></param>
        /// <param name="isecProgram"></param>
        [JsonConstructor]
        public BezierCurves(string name, long size, string bboxProgram, string isecProgram) : base(name, bboxProgram, isecProgram)
        {
            // Size is assigned in the constructor, before JSON sets any property, because the
            // Colors and Radii array setters pass Size to their converters. No arrays are
            // allocated here; they come from the *Array setters and FinalizeDeserialization.
            Type = GeometryType.BezierCurves;
            Size = size;
        }

        public static BezierCurves Create(uint context, string name, Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
        {
            return new BezierCurves(context, name, materials, bboxProgram, isecProgram);
        }

        public static BezierCurves CreateOne(uint context, string name, Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
        {
            var curve = new BezierCurves(context, name, materials, bboxProgram, isecProgram);
            // Allocates exactly one zeroed segment.
            curve.Resize(1);
            return curve;
        }

        public static BezierCurves CreateN(uint context, string name, Dictionary<string, Material> materials, string bboxProgram, string isecProgram, int nPrimitives)
        {
            var curve = new BezierCurves(context, name, materials, bboxProgram, isecProgram);
            // Resize throws when nPrimitives is below 1, so the instance is registered but never
            // returned in that case.
            curve.Resize(nPrimitives);
            return curve;
        }

        public static BezierCurves Create(string name)
        {
            // Builds an instance that is neither registered nor sized; its arrays stay null until
            // Resize or deserialization fills them.
            return new BezierCurves(name);
        }

        /// <summary>
        /// This is used only for the deserialization of the geometry.
        /// </summary>
        /// <param name="name"></param>
        protected BezierCurves(string name) : base(name)
        {
            Type = GeometryType.BezierCurves;
        }

        #endregion
        #region [  METHODS   ]

        public override unsafe bool Register(uint context, Dictionary<string, Material> materials)
        {
            // A geometry already bound to a context is left unchanged and false is returned, so
            // registration happens at most once per instance.
            if (Context != 0) return false;

            Context = context;
            // Material names and handles are filled in the same enumeration order, so Materials[k]
            // and materialHandles[k] refer to the same material.
            Materials.Clear();
            uint[] materialHandles = new uint[materials.Count];
            int mi = 0;
            foreach (KeyValuePair<string, Material> entry in materials)
            {
                Materials.Add(entry.Key);
                materialHandles[mi++] = (uint)entry.Value;
            }

            // Receives native error text; the 8192 capacity bounds how much of the log comes back.
            StringBuilder log = new StringBuilder(8192);
            // Pinning keeps both arrays at fixed addresses while the native call reads them; the
            // RTformat values are passed as raw uint.
            fixed (RTformat* ptypes = bufferTypes)
            fixed (uint* pmaterials = materialHandles)
            {
                Handle = Dll.SetupGeometry(context, pmaterials, materials.Count, BBoxProgram, ISecProgram, bufferNames, (uint*)ptypes, bufferCount, log);
            }

            // A zero handle signals failure. The log is appended to the message only when it holds
            // more than one character.
            if (Handle == 0)
            {
                string message = "BezierCurve construction failed.";
                if (log.Length > 1)
                    message = message + Environment.NewLine + log.ToString();
                throw new ApplicationException(message);
            }
            // Publishes the current segment count to the native program; the result of this call
            // is not checked here.
            Dll.SetGeometryInt(Context, Handle, "n_primitives", (int)Size, 0);
            return true;
        }

        public override long Size { get; protected set; }

        /// <summary>
        /// Discards all existing data. All twelve per-segment arrays are recreated zero-filled, so
        /// positions, colors, radii, velocities, fixed flags and rest lengths all reset.
        /// </summary>
        public void Resize(long size)
        {
            if (size < 1)
                throw new ArgumentOutOfRangeException("size", "BeizerCurve needs min 1 segment.");

            V0 = new Vector3[size];
            V1 = new Vector3[size];
            V2 = new Vector3[size];
            V3 = new Vector3[size];
            L = new float[size];
            Colors0 = new Vector3[size];
            Colors1 = new Vector3[size];
            Radii = new Vector2[size];
            VelocitiesStart = new Vector3[size];
            VelocitiesEnd = new Vector3[size];
            FixedStart = new bool[size];
            FixedEnd = new bool[size];
            Size = size;
            // Forces the next Update to run Upload rather than a partial buffer update.
            IsUploaded = false;
        }

        public override unsafe bool Update(uint mask, bool updateAccel)
        {
            // If this primitive group hasn't been registered in the Optix handlers, register and write all buffers.
            if (!IsUploaded)
                return Upload();

            // Both arrays are sized for the case where all seven buffers are selected; only the
            // first ni entries are passed on.
            string[] names = new string[bufferCount];
            void*[] ptrs = new void*[bufferCount];

            // All seven arrays stay pinned for the whole native call, selected or not, so every
            // pointer stored in ptrs remains valid while it is read.
            fixed (Vector3* pv0 = V0, pv1 = V1, pv2 = V2, pv3 = V3)
            fixed (Vector3* pc0 = Colors0, pc1 = Colors1)
            fixed (Vector2* pr0 = Radii)
            {
                uint ni = 0;
                // For example, a mask holding V0 and Radii yields names {"v0_buffer", "r_buffer"}
                // and ni = 2. Velocities, fixed flags and L are never among the sent buffers.
                Buffers cb = (Buffers)mask;
                if (cb.HasFlag(Buffers.V0))
                {
                    names[ni] = bufferNames[0];
                    ptrs[ni++] = pv0;
                }
                if (cb.HasFlag(Buffers.V1))
                {
                    names[ni] = bufferNames[1];
                    ptrs[ni++] = pv1;
                }
                if (cb.HasFlag(Buffers.V2))
                {
                    names[ni] = bufferNames[2];
                    ptrs[ni++] = pv2;
                }
                if (cb.HasFlag(Buffers.V3))
                {
                    names[ni] = bufferNames[3];
                    ptrs[ni++] = pv3;
                }
                if (cb.HasFlag(Buffers.Colors0))
                {
                    names[ni] = bufferNames[4];
                    ptrs[ni++] = pc0;
                }
                if (cb.HasFlag(Buffers.Colors1))
                {
                    names[ni] = bufferNames[5];
                    ptrs[ni++] = pc1;
                }
                if (cb.HasFlag(Buffers.Radii))
                {
                    names[ni] = bufferNames[6];
                    ptrs[ni++] = pr0;
                }
                uint updateAccelFlag = updateAccel ? 1u : 0u;
                fixed (void** vptrs = ptrs)
                {
                    IsUpToDate = Dll.UpdateGeometryBuffers(Context, Handle, (uint)Size, names, vptrs, ni, updateAccelFlag);
                    // IsUpToDate ends up true only if both the buffer update and the n_primitives
                    // write succeed.
                    IsUpToDate &= Dll.SetGeometryInt(Context, Handle, "n_primitives", (int)Size, 0);
                }
            }
            return IsUpToDate;
        }

        public override Vector3 GetCenter(long idx)
        {
            // Average of the four control points, which need not lie on the curve itself.
            return 0.25f * (V0[idx] + V1[idx] + V2[idx] + V3[idx]);
        }

        public override unsafe void MoveBy(Vector3 v)
        {
            // An empty set is left untouched.
            if (this.Size == 0) return;
            // Splits [0, Size) into contiguous index ranges; each worker loops over its own range,
            // so no two workers write the same element.
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, this.Size);
            fixed (Vector3* pv0 = V0)
            fixed (Vector3* pv1 = V1)
            fixed (Vector3* pv2 = V2)
            fixed (Vector3* pv3 = V3)
            {
                // The fixed pointers are copied into ordinary locals because C# forbids using a
                // fixed local inside a lambda. The arrays stay pinned because Parallel.ForEach
                // returns only after every range is done.
                Vector3* v0ptr = pv0;
                Vector3* v1ptr = pv1;
                Vector3* v2ptr = pv2;
                Vector3* v3ptr = pv3;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(v0ptr + i) += v;
                        *(v1ptr + i) += v;
                        *(v2ptr + i) += v;
                        *(v3ptr + i) += v;
                    }
                });
            }

            // Only control points move; velocities, radii and rest lengths are kept.
            this.IsUpToDate = false;
        }

        public override void MoveBy(Vector3 v, long idx)
        {
            V0[idx] += v;
            V1[idx] += v;
            V2[idx] += v;
            V3[idx] += v;
            IsUpToDate = false;
        }
        
        public override unsafe void RotateBy(Matrix4x4 m)
        {
            if (this.Size == 0) return;
            // The pivot is computed once from every control point of the whole set, so all
            // segments rotate rigidly about one shared point.
            Vector3 c = Center;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, this.Size);
            fixed (Vector3* pv0 = V0)
            fixed (Vector3* pv1 = V1)
            fixed (Vector3* pv2 = V2)
            fixed (Vector3* pv3 = V3)
            {
                Vector3* v0ptr = pv0;
                Vector3* v1ptr = pv1;
                Vector3* v2ptr = pv2;
                Vector3* v3ptr = pv3;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(v0ptr + i) = Vector3.Transform(*(v0ptr + i) - c, m) + c;
                        *(v1ptr + i) = Vector3.Transform(*(v1ptr + i) - c, m) + c;
                        *(v2ptr + i) = Vector3.Transform(*(v2ptr + i) - c, m) + c;
                        *(v3ptr + i) = Vector3.Transform(*(v3ptr + i) - c, m) + c;
                    }
                });
            }

            this.IsUpToDate = false;
        }

        public override void RotateBy(Matrix4x4 m, long idx)
        {
            // This single-segment version pivots on the segment's own control-point average rather
            // than the set's Center.
            Vector3 c = 0.25f * (V0[idx] + V1[idx] + V2[idx] + V3[idx]);                        // center
            V0[idx] = Vector3.Transform(V0[idx] - c, m) + c;
            V1[idx] = Vector3.Transform(V1[idx] - c, m) + c;
            V2[idx] = Vector3.Transform(V2[idx] - c, m) + c;
            V3[idx] = Vector3.Transform(V3[idx] - c, m) + c;
            IsUpToDate = false;
        }

        // Rotate by a Matrix around a Center
        public override unsafe void RotateBy(Matrix4x4 m, Vector3 c)
        {
            // The caller's c is used as the pivot for every segment; radii are unchanged by
            // rotation.
            if (this.Size == 0) return;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, this.Size);
            fixed (Vector3* pv0 = V0)
            fixed (Vector3* pv1 = V1)
            fixed (Vector3* pv2 = V2)
            fixed (Vector3* pv3 = V3)
            {
                Vector3* v0ptr = pv0;
                Vector3* v1ptr = pv1;
                Vector3* v2ptr = pv2;
                Vector3* v3ptr = pv3;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(v0ptr + i) = Vector3.Transform(*(v0ptr + i) - c, m) + c;
                        *(v1ptr + i) = Vector3.Transform(*(v1ptr + i) - c, m) + c;
                        *(v2ptr + i) = Vector3.Transform(*(v2ptr + i) - c, m) + c;
                        *(v3ptr + i) = Vector3.Transform(*(v3ptr + i) - c, m) + c;
                    }
                });
            }

            this.IsUpToDate = false;
        }

        // Rotate by a Matrix around a Center for a single segment
        public override void RotateBy(Matrix4x4 m, Vector3 c, long idx)
        {
            // There is no range check, so an idx outside [0, Size) throws from the array access.
            V0[idx] = Vector3.Transform(V0[idx] - c, m) + c;
            V1[idx] = Vector3.Transform(V1[idx] - c, m) + c;
            V2[idx] = Vector3.Transform(V2[idx] - c, m) + c;
            V3[idx] = Vector3.Transform(V3[idx] - c, m) + c;
            IsUpToDate = false;
        }

        /// <summary>
        /// Scales all segments by a factor around the centroid
        /// </summary>
        /// <param name="s"></param> factor
        public override unsafe void ScaleBy(float s)
        {
            // A factor of zero or less is ignored without error. For example, with s = 2 and c at
            // the origin, (1,0,0) becomes (2,0,0) and a radius pair (0.1, 0.05) becomes (0.2,
            // 0.1).
            if (this.Size == 0 || s <= 0.0f) return;
            Vector3 c = Center;
            OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, this.Size);
            fixed (Vector3* pv0 = V0)
            fixed (Vector3* pv1 = V1)
            fixed (Vector3* pv2 = V2)
            fixed (Vector3* pv3 = V3)
            fixed (Vector2* pr0 = Radii)
            {
                Vector3* v0ptr = pv0;
                Vector3* v1ptr = pv1;
                Vector3* v2ptr = pv2;
                Vector3* v3ptr = pv3;
                Vector2* r0ptr = pr0;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (long i = range.Item1; i < range.Item2; i++)
                    {
                        *(v0ptr + i) = c + s * (*(v0ptr + i) - c);
                        *(v1ptr + i) = c + s * (*(v1ptr + i) - c);
                        *(v2ptr + i) = c + s * (*(v2ptr + i) - c);
                        *(v3ptr + i) = c + s * (*(v3ptr + i) - c);
                        *(r0ptr + i) = *(r0ptr + i) * s;
                    }
                });
            }

            this.IsUpToDate = false;
        }

        public override void ScaleBy(float s, long idx)
        {
            // Same rule as the whole-set version, applied around this segment's own control-point
            // average.
            if (s > 0)
            {
                Vector3 c = 0.25f * (V0[idx] + V1[idx] + V2[idx] + V3[idx]);                        // center
                V0[idx] = c + s * (V0[idx] - c);
                V1[idx] = c + s * (V1[idx] - c);
                V2[idx] = c + s * (V2[idx] - c);
                V3[idx] = c + s * (V3[idx] - c);
                Radii[idx] = Radii[idx] * s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Adjust central points with forward Euler method upon world bounding sphere
        /// </summary>
        /// <param name="dt"></param> time interval
        public virtual void MoveForward(float dt, float worldFriction = 0)
        {
            // Squared radius, so the bound check below avoids a square root.
            float rmax2 = WorldRadius * WorldRadius;

            Parallel.For(0, Size, i =>
            {
                Vector3 Vs = VelocitiesStart[i];
                Vector3 Ve = VelocitiesEnd[i];

                Vector3 P0 = V0[i];
                Vector3 P3 = V3[i];

                float l = (P0 - P3).Length();

                if (!FixedStart[i])
                {
                    // The position advances by the old velocity times dt, and the velocity then
                    // loses worldFriction times that step. For example, dt = 0.1, Vs = (10,0,0)
                    // and friction 2 give dx = (1,0,0) and a new Vs of (8,0,0), before clamping.
                    Vector3 dx = dt * Vs;
                    Vs = Vector3.Clamp(Vs - worldFriction * dx, -MaxVelocity, MaxVelocity);
                    P0 = P0 + dx;

                    // An endpoint that leaves the sphere is projected back onto its surface and
                    // its velocity is mirrored about the surface plane. With WorldRadius 10, P0 =
                    // (12,0,0) becomes (10,0,0) and Vs = (5,0,0) becomes (-5,0,0).
                    if (P0.LengthSquared() > rmax2)
                    {
                        Vector3 n = Vector3.Normalize(P0);
                        P0 = WorldRadius * n;
                        Vs = Vector3.Reflect(Vs, -n);

                    }
                    // Only the outer points V0 and V3 move here; V1 and V2 keep their positions.
                    V0[i] = P0;
                }

                if (!FixedEnd[i])
                {
                    Vector3 dx = dt * Ve;
                    Ve = Vector3.Clamp(Ve - worldFriction * dx, -MaxVelocity, MaxVelocity);
                    P3 = P3 + dx;

                    if (P3.LengthSquared() > rmax2)
                    {
                        Vector3 n = Vector3.Normalize(P3);
                        P3 = WorldRadius * n;
                        Ve = Vector3.Reflect(Ve, -n);
                    }
                    V3[i] = P3;
                }

                // Both velocities are written back unconditionally; a fixed endpoint's velocity is
                // stored unchanged.
                VelocitiesStart[i] = Vs;
                VelocitiesEnd[i] = Ve;
            });

            IsUpToDate = false;
        }

        public virtual void ApplyStretch(float dt, float m, float flong, float ftrans)
        {
            // dt/m has no finite value when m is 0, so m must be nonzero.
            float dtm = dt / m;

            Parallel.For(0, Size, i =>
            {
                Vector3 Vs = VelocitiesStart[i];
                Vector3 Ve = VelocitiesEnd[i];

                Vector3 T = V3[i] - V0[i];

                // A0 and A1 are the outward unit tangents at the start and end, pointing from the
                // inner control point toward the endpoint.
                Vector3 A0 = Vector3.Normalize(V0[i] - V1[i]);
                Vector3 A1 = Vector3.Normalize(V3[i] - V2[i]);

                // c is the cosine between the outward tangents. k maps it to [0, 1]: a straight
                // segment has A0 = (-1,0,0) and A1 = (1,0,0), so c = -1 and k = 0, giving no
                // transverse force.
                float c = Vector3.Dot(A0, A1);
                float k = 0.5f * (1 + c);

                float l = T.Length();
                // dl is positive when the chord is longer than its rest length. The -dl*A0 term
                // below then pulls the start back along its tangent, toward the end.
                float dl = flong * (l - L[i]);

                if (!FixedStart[i])
                {
                    // A0*c - A1 is the part of A1 perpendicular to A0, negated, so the transverse
                    // push works against the bend between the two tangents.
                    Vector3 dxt = A0 * c - A1;
                    dxt.NormalizeSafe();
                    Vector3 fs = (ftrans * k) * dxt - dl * A0;
                    // Only velocities change here, and velocities are not uploaded buffers, so
                    // IsUpToDate is not touched.
                    VelocitiesStart[i] = Vector3.Clamp(Vs + dtm * fs, -MaxVelocity, MaxVelocity);
                }

                if (!FixedEnd[i])
                {
                    Vector3 dxt = A1 * c - A0;
                    dxt.NormalizeSafe();
                    Vector3 fe = (ftrans * k) * dxt - dl * A1;
                    VelocitiesEnd[i] = Vector3.Clamp(Ve + dtm * fe, -MaxVelocity, MaxVelocity);
                }
            });
        }

        public void ApplyForceVector(Vector3 f, float dt, float m)
        {
            float dtm = dt / m;
            Parallel.For(0, Size, i =>
            {
                // Every free endpoint gains the same velocity. For example, f = (0,-9.8,0), dt =
                // 0.01 and m = 1 add (0,-0.098,0).
                Vector3 F = dtm * f;
                if (!FixedStart[i])
                {
                    var r = VelocitiesStart[i] + F;
                    VelocitiesStart[i] = Vector3.Clamp(r, -MaxVelocity, MaxVelocity);
                }
                if (!FixedEnd[i])
                {
                    var r = VelocitiesEnd[i] + F;
                    VelocitiesEnd[i] = Vector3.Clamp(r, -MaxVelocity, MaxVelocity);
                }
            });
            IsUpToDate = false;
        }

        public void ApplyOperator(Action<BezierCurves, long> op)
        {
            // op runs concurrently for different indices, so it must write only the entries of its
            // own index or synchronise shared state.
            Parallel.For(0, Size, i =>
             {
                 op(this, i);
             });
            IsUpToDate = false;
        }

        public void ApplyOperator(Action<BezierCurves, long, float> op, float dt)
        {
            Parallel.For(0, Size, i =>
            {
                // dt is passed to op unchanged for every index.
                op(this, i, dt);
            });
            IsUpToDate = false;
        }

        #endregion
        #region [  QUERY UTILS  ]

        // Query spline utility methods

        // This is the de-Casteljau method
        public Vector3 Eval(long idx, float t)
        {
            // Three lerps between neighbouring control points, then two, then one give the point
            // at t. t = 0 yields V0, t = 1 yields V3, and points (0,0,0), (1,0,0), (2,0,0),
            // (3,0,0) at t = 0.5 give (1.5,0,0).
            var r0 = Vector3.Lerp(V0[idx], V1[idx], t);
            var r1 = Vector3.Lerp(V1[idx], V2[idx], t);
            var r2 = Vector3.Lerp(V2[idx], V3[idx], t);
            var ra = Vector3.Lerp(r0, r1, t);
            var rb = Vector3.Lerp(r1, r2, t);

            return Vector3.Lerp(ra, rb, t);
        }

        public void Eval(long idx, float t, out Vector3 pos, out Vector3 tg)
        {
            var r0 = Vector3.Lerp(V0[idx], V1[idx], t);
            var r1 = Vector3.Lerp(V1[idx], V2[idx], t);
            var r2 = Vector3.Lerp(V2[idx], V3[idx], t);
            var ra = Vector3.Lerp(r0, r1, t);
            var rb = Vector3.Lerp(r1, r2, t);

            pos = Vector3.Lerp(ra, rb, t);
            // For a cubic Bezier the derivative at t equals 3 times the difference of the last two
            // de Casteljau points, so the tangent comes at no extra cost.
            tg = 3f * (rb - ra);
        }

        /// <summary>
        /// Rest length per segment, read by ApplyStretch. It is never serialized, and after loading
        /// it is zero until SetL runs.
        /// </summary>
        [JsonIgnore]
        public float[] L { get; private set; }


        [JsonIgnore]
        public float TotLength
        {
            get
            {
                // Sums the stored rest lengths, not the actual arc length of the curves.
                float l = 0;
                for (long i = 0; i < Size; i++)
                {
                    l += L[i];
                }
                return l;
            }
        }

        public void SetL(float l0)
        {
            for (long i = 0; i < Size; i++)
            {
                L[i] = l0;
            }
        }

        public void SetL()
        {
            for (long i = 0; i < Size; i++)
            {
                // Uses the straight chord between the endpoints, so V0 = (0,0,0) and V3 = (3,4,0)
                // give 5 regardless of V1 and V2.
                L[i] = (V3[i] - V0[i]).Length();
            }
        }

        // This re-calculates the central control points for a correct alignment
        public void Smoothen(long i0 = 0, long i1 = -1, float f = 1.0f)
        {
            // i1 is an exclusive end index, and the default of -1 means Size. The range needs i0 <
            // i1 <= Size, since V1[i0] and V2[i1 - 1] are written.
            if (i0 < 0) i0 = 0;
            if (i1 < 0) i1 = Size;

            // The first segment's start handle lies one third of the way along its chord.
            V1[i0] = V0[i0] + 0.33f * (V3[i0] - V0[i0]);

            for (long i = i0 + 1; i < i1; i++)
            {
                // midpoint: aligned to the central axis, with length = 0.2d, where d = |P0P3|
                Vector3 axis = 0.2f * (V3[i] - V0[i - 1]);

                // dot space vector: lentgh = 0.33*|P0P3|
                Vector3 prev = 0.33f * (V3[i - 1] - V0[i - 1]);
                // V2 of the earlier segment and V1 of the later one use the same axis blend with
                // opposite signs, so both handles line up through the joint when V3[i-1] equals
                // V0[i]. f = 0 keeps plain chord thirds. With f = 1, V0[i-1] = (0,0,0) and V3[i] =
                // (10,0,0), axis is (2,0,0), giving V2[i-1] = V3[i-1] - (2,0,0) and V1[i] = V0[i]
                // + (2,0,0).
                V2[i - 1] = V3[i - 1] - Vector3.Lerp(prev, axis, f);

                Vector3 next = 0.33f * (V3[i] - V0[i]);
                V1[i] = V0[i] + Vector3.Lerp(next, axis, f);
            }

            // The last segment's end handle lies one third of the chord back from V3.
            V2[i1 - 1] = V3[i1 - 1] - 0.33f * (V3[i1 - 1] - V0[i1 - 1]);

            IsUpToDate = false;
        }

        #endregion
        #region [  SERIALIZATION  ]

        // The Buffers
        [JsonIgnore]
        public Vector3[] V0 { get; private set; }

        public float[] V0Array
        {
            get { return SerializeHelper.ToArray(V0, false); }
            // The setter replaces V0 with a new array whose length follows the JSON data rather
            // than Size; Validate reports any mismatch.
            set { V0 = SerializeHelper.Vector3FromArray(value, 0); }
        }

        [JsonIgnore]
        public Vector3[] V1 { get; private set; }

        public float[] V1Array
        {
            get { return SerializeHelper.ToArray(V1, false); }
            set { V1 = SerializeHelper.Vector3FromArray(value, 0); }
        }

        [JsonIgnore]
        public Vector3[] V2 { get; private set; }

        public float[] V2Array
        {
            get { return SerializeHelper.ToArray(V2, false); }
            set { V2 = SerializeHelper.Vector3FromArray(value, 0); }
        }

        [JsonIgnore]
        public Vector3[] V3 { get; private set; }

        public float[] V3Array
        {
            get { return SerializeHelper.ToArray(V3, false); }
            set { V3 = SerializeHelper.Vector3FromArray(value, 0); }
        }

        [JsonIgnore]
        public Vector3[] Colors0 { get; private set; }

        public float[] Colors0Array
        {
            get { return SerializeHelper.ToArray(Colors0, true); }
            // Reads Size, which the JSON constructor assigns before this setter runs.
            set { Colors0 = SerializeHelper.Vector3FromArray(value, Size); }
        }

        [JsonIgnore]
        public Vector3[] Colors1 { get; private set; }

        public float[] Colors1Array
        {
            get { return SerializeHelper.ToArray(Colors1, true); }
            set { Colors1 = SerializeHelper.Vector3FromArray(value, Size); }
        }

        // Vector2
        [JsonIgnore]
        public Vector2[] Radii { get; private set; }

        public float[] RadiiArray
        {
            get { return SerializeHelper.ToArray(Radii, true); }
            set { Radii = SerializeHelper.Vector2FromArray(value, Size); }
        }

        [JsonIgnore]
        public Vector3[] VelocitiesStart { get; private set; }

        public float[] VelStartArray
        {
            get { return SerializeHelper.ToArray(VelocitiesStart, false); }
            set { VelocitiesStart = SerializeHelper.Vector3FromArray(value, 0); }
        }

        // The serialization limitation is here, no array will be serialized with null values.
        public bool ShouldSerializeVelStartArray()
        {
            // Json.NET calls ShouldSerialize plus the property name to decide whether to write
            // VelStartArray. It is written only when some velocity is nonzero; otherwise
            // FinalizeDeserialization restores a zero array.
            if (Size == 0 || VelocitiesStart == null) return false;
            for (long i = 0; i < (long)VelocitiesStart.Length; i++) { if (VelocitiesStart[i].LengthSquared() > 0) return true; }
            return false;
        }

        [JsonIgnore]
        public Vector3[] VelocitiesEnd { get; private set; }

        public float[] VelEndArray
        {
            get { return SerializeHelper.ToArray(VelocitiesEnd, false); }
            set { VelocitiesEnd = SerializeHelper.Vector3FromArray(value, 0); }
        }

        public bool ShouldSerializeVelEndArray()
        {
            if (Size == 0 || VelocitiesEnd == null) return false;
            for (long i = 0; i < (long)VelocitiesEnd.Length; i++) { if (VelocitiesEnd[i].LengthSquared() > 0) return true; }
            return false;
        }

        [JsonIgnore]
        public bool[] FixedStart { get; private set; }

        /// <summary>
        /// Flags are stored as bytes, one per segment.
        /// </summary>
        public byte[] FixedStartArray
        {
            get { return SerializeHelper.ToByteArray(FixedStart); }
            set { FixedStart = SerializeHelper.BoolFromArray(value); }
        }

        public bool ShouldSerializeFixedStartArray()
        {
            // Omitted when no start is fixed; FinalizeDeserialization then recreates an all-false
            // array.
            if (Size == 0 || FixedStart == null) return false;
            for (long i = 0; i < (long)FixedStart.Length; i++) { if (FixedStart[i]) return true; }
            return false;
        }

        [JsonIgnore]
        public bool[] FixedEnd { get; private set; }

        public byte[] FixedEndArray
        {
            get { return SerializeHelper.ToByteArray(FixedEnd); }
            set { FixedEnd = SerializeHelper.BoolFromArray(value); }
        }

        public bool ShouldSerializeFixedEndArray()
        {
            if (Size == 0 || FixedEnd == null) return false;
            for (long i = 0; i < (long)FixedEnd.Length; i++) { if (FixedEnd[i]) return true; }
            return false;
        }

        // Derived methods for serialization

        protected override void FinalizeDeserialization()
        {
            // Recreates the arrays that JSON may omit: velocities and fixed flags skipped by the
            // ShouldSerialize checks, and L, which is never written. Each gets Size zero or false
            // entries.
            if (VelocitiesStart == null) VelocitiesStart = new Vector3[Size];
            if (VelocitiesEnd == null) VelocitiesEnd = new Vector3[Size];
            if (FixedStart == null) FixedStart = new bool[Size];
            if (FixedEnd == null) FixedEnd = new bool[Size];
            if (L == null) L = new float[Size];
        }

        protected override bool Validate(out string message)
        {
            message = string.Empty;
            // Checks ten arrays in a fixed order and reports only the first mismatch; Radii and L
            // are not checked here.
            if (V0.Length != Size)
            {
                message = "V0 array size does not match Size.";
                return false;
            }
            if (V1.Length != Size)
            {
                message = "V1 array size does not match Size.";
                return false;
            }
            if (V2.Length != Size)
            {
                message = "V2 array size does not match Size.";
                return false;
            }
            if (V3.Length != Size)
            {
                message = "V3 array size does not match Size.";
                return false;
            }
            if (Colors0.Length != Size)
            {
                message = "Colors0 array size does not match Size.";
                return false;
            }
            if (Colors1.Length != Size)
            {
                message = "Colors1 array size does not match Size.";
                return false;
            }
            if (VelocitiesStart.Length != Size)
            {
                message = "VelocitiesStart array size does not match Size.";
                return false;
            }
            if (VelocitiesEnd.Length != Size)
            {
                message = "VelocitiesEnd array size does not match Size.";
                return false;
            }
            if (FixedStart.Length != Size)
            {
                message = "FixedStart array size does not match Size.";
                return false;
            }
            if (FixedEnd.Length != Size)
            {
                message = "FixedEnd array size does not match Size.";
                return false;
            }
            return true;
        }

        #endregion
        #region [  SCENE CONVENIENCE MEMBERS  ] 

        public void SetRadius(float r0, float r1)
        {
            // Radii[i].X is assigned in place because an array element is a variable; the same
            // write through a List indexer would not compile.
            for (long i = 0; i < Size; i++) { Radii[i].X = r0; Radii[i].Y = r1; }
            IsUpToDate = false;
        }

        public void SetColor(Vector3 c0, Vector3 c1)
        {
            for (long i = 0; i < Size; i++)
            {
                // Every segment gets the same pair: c0 goes to Colors0 and c1 to Colors1.
                Colors0[i] = c0;
                Colors1[i] = c1;
            }
            IsUpToDate = false;
        }

        #endregion
        #region [   INTERFACE IMPLEMENTATIONS  ]

        [JsonIgnore]
        // we take only the approximation using the control line dots
        public override Vector3 Center
        {
            get
            {
                // Mean of all 4*Size control points. For a single segment with points on the x
                // axis at 0, 1, 2 and 3, the result is (1.5,0,0).
                Vector3 c = new Vector3(0);

                if (this.Size == 0) return c;
                for (long i = 0; i < Size; i++)
                {
                    c = c + V0[i] + V1[i] + V2[i] + V3[i];
                }
                return c / (float)(4 * this.Size);
            }
        }

        [JsonIgnore]
        public override Vector3 Min
        {
            get
            {
                if (this.Size == 0) return new Vector3(0);
                // Starting at float.MaxValue lets the first point replace it. Because a Bezier
                // curve lies within the convex hull of its control points, this box bounds the
                // curve, though radii are not added.
                Vector3 _min = new Vector3(float.MaxValue);
                for (long i = 0; i < this.Size; i++)
                {
                    _min = Vector3.Min(_min, V0[i]);
                    _min = Vector3.Min(_min, V1[i]);
                    _min = Vector3.Min(_min, V2[i]);
                    _min = Vector3.Min(_min, V3[i]);
                }
                return _min;
            }
        }

        [JsonIgnore]
        public override Vector3 Max
        {
            get
            {
                if (this.Size == 0) return new Vector3(0);
                // float.MinValue is the most negative finite float, so the first point replaces
                // it.
                Vector3 _max = new Vector3(float.MinValue);
                for (long i = 0; i < this.Size; i++)
                {
                    _max = Vector3.Max(_max, V0[i]);
                    _max = Vector3.Max(_max, V1[i]);
                    _max = Vector3.Max(_max, V2[i]);
                    _max = Vector3.Max(_max, V3[i]);
                }
                return _max;
            }
        }

        public override string Description()
        {
            // Adds the segment count to the base description.
            return base.Description() + $"\nSize:\t{Size}";
        }

        public virtual string Description(long index)
        {
            // Coordinates are rounded to three decimals. An index outside [0, Size) returns a
            // message instead of throwing.
            if (index >= 0 && index < Size)
            {
                return
                    $"V0:\t{Math.Round(V0[index].X, 3)}, {Math.Round(V0[index].Y, 3)}, {Math.Round(V0[index].Z, 3)}" +
                    $"\nV1:\t{Math.Round(V1[index].X, 3)}, {Math.Round(V1[index].Y, 3)}, {Math.Round(V1[index].Z, 3)}" +
                    $"\nV2:\t{Math.Round(V2[index].X, 3)}, {Math.Round(V2[index].Y, 3)}, {Math.Round(V2[index].Z, 3)}" +
                    $"\nV3:\t{Math.Round(V3[index].X, 3)}, {Math.Round(V3[index].Y, 3)}, {Math.Round(V3[index].Z, 3)}";
            }

            return "primitive index out of range";
        }

        #endregion
    }
}
