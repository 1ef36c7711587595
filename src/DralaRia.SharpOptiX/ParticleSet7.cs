/*
 * Stores spheres as parallel Positions, Radii and Colors arrays and connects them to the native
 * OptiX layer. Register creates a native geometry described by three buffers and keeps its handle.
 * Upload and Update send data through SendBuffers, and SyncToGpuData copies back the buffers
 * flagged in GpuDataModified. The simulation methods pin the arrays and update velocities in
 * parallel. They then clear IsUpToDate, and the same flag is cleared by the scaling methods, which
 * change radii alongside what the base class scales. Min and Max compute a bounding box that
 * includes each sphere's radius.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{

    /// <summary>
    /// This is the fundamental geometry for particle simulation.
    /// Particles are defined in 3D space by their positions (Vector3) and radii. Each
    /// particle is stored in a sphere with the corresponding radius and centered
    /// in the corresponding position.
    /// </summary>
    public class ParticleSet7 : Geometry7PointSet
    {
        /// <summary>
        /// These arrays must stay aligned: entry i of bufferSizes is the byte size of one element
        /// of buffer i. That is 12 for a Vector3 of three 4-byte floats (positions, colors) and 4
        /// for one float radius. bufferCount must equal their length, because the native call
        /// receives only raw pointers and this count.
        /// </summary>
        private static readonly uint[] bufferTypes = { (uint)GeometryBufferIndex.Positions, (uint)GeometryBufferIndex.R, (uint)GeometryBufferIndex.Colors };
        private static readonly uint[] bufferSizes = { 12, 4, 12 };
        private const uint bufferCount = 3;

        /// <summary>
        /// Maps data kinds to OptiX buffers
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap = new Dictionary<Buffers, GeometryBufferIndex>
        { 
            { Buffers.Positions , GeometryBufferIndex.Positions },
            { Buffers.Radii     , GeometryBufferIndex.R },
            { Buffers.Colors    , GeometryBufferIndex.Colors }
        };

        /// <summary>
        /// Looks up an exact key, so a combined mask such as Positions|Radii, or any kind not in
        /// the map, throws KeyNotFoundException.
        /// </summary>
        public override GeometryBufferIndex BufferIndex(Buffers b) => bufferIndexMap[b];

        /// <summary>
        /// Implicit geometry has no closed-form representation. 
        /// Intersection/bound programs must be attached by the geometry object.
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_particle_set.cu::__intersection__particles";
        public static readonly string EntryISecProgram = "isec7_particle_set_entry.cu::__intersection__particles_entry";
        #region Creation methods

        /// <summary>
        /// Registers with the native context and leaves the set empty (Size 0) until Resize.
        /// </summary>
        public static ParticleSet7 Create(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            return new ParticleSet7(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Same as Create, followed by Resize(1).
        /// </summary>
        public static ParticleSet7 CreateOne(uint context, string name, string material, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var p = new ParticleSet7(context, name, material, null, isecProgram, materials, textures);
            p.Resize(1);
            return p;
        }

        /// <summary>
        /// Same as Create, followed by Resize(nPrimitives).
        /// </summary>
        public static ParticleSet7 CreateN(uint context, string name, string material, string isecProgram, int nPrimitives, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            var p = new ParticleSet7(context, name, material, null, isecProgram, materials, textures);
            p.Resize(nPrimitives);
            return p;
        }

        /// <summary>
        /// Sets up <see cref="Geometry7"/> buffers and RT variables.
        /// </summary>
        /// <param name="context">OptiX API context</param>
        /// <returns>True on success. 
        /// On OptiX sucess, sets <see cref="Geometry7.Handle"/> field to new object handle.
        /// On failure, throws System.ApplicationException.</returns>
        public override unsafe bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
        {
            // Context 0 means unregistered. A second call returns false without a native call and
            // keeps the first Handle.
            if (Context != 0) return false;

            // Context is set before the material lookup, so if the material is missing it stays
            // set and a later Register call returns false at the check above.
            Context = context;

            Material7 material;
            if (!materials.TryGetValue(Material, out material))
            {
                throw new ApplicationException($"Material {Material} not found.");
            }

            // The native call writes any error text into this builder; the capacity gives it room.
            var buf = new StringBuilder(8192);
            // Pins the static arrays only for the duration of the native call, which receives
            // their addresses.
            fixed (uint* types = bufferTypes, sizes = bufferSizes)
            {
                // Always passes the ParticleSet constant as the geometry type, including when a
                // subclass such as ParticleNet7ConstL is being registered.
                var res = Dll7.ApiSetupPrimitivesGeometry(context, (uint)GeometryType.ParticleSet, 0, ISecProgram,
                                                             types, sizes, bufferCount, (uint)material,
                                                             buf);
                // A positive result is the new handle; zero or negative means failure. Native text
                // is appended to the exception only when the builder holds more than one
                // character.
                if (res > 0)
                {
                    Handle = (uint)res;
                }
                else
                {
                    var msg = "ParticleSet construction failed.";
                    if (buf.Length > 1)
                    {
                        msg += Environment.NewLine + buf.ToString();
                    }
                    throw new ApplicationException(msg);
                }
            }
            return true;
        }

        /// <summary>
        /// The base is created with size 0, and then the set is registered immediately.
        /// </summary>
        protected ParticleSet7(uint context, string name, string material, string displacement, string isecProgram, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(name, 0, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSet;
            Register(context, materials, textures);
        }
        #endregion

        #region Stream (de)serialization

        /// <summary>
        /// Geometry7Converter calls this constructor for ParticleSet. It does not register, so
        /// Context keeps the base class's value.
        /// </summary>
        [JsonConstructor]
        public ParticleSet7(string name, long size, string material, string displacement, string isecProgram)
            : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSet;
        }

        public static ParticleSet7 Create(string name)
        {
            return new ParticleSet7(name);
        }

        protected ParticleSet7(string name) : base(name)
        {
            Type = GeometryType.ParticleSet;
        }
        #endregion

        #region Implementation

        /// <summary>
        /// Per-particle radius of the surrounding sphere.
        /// </summary>
        public float[] Radii { get; set; }

        /// <summary>
        /// Radii is replaced with a new zero-filled array of the new size, so existing radii are
        /// lost.
        /// </summary>
        public override void Resize(long size)
        {
            base.Resize(size);
            Radii = new float[size];
        }


        /// <summary>
        /// ParticleSet data is associated with OptiX GeometryInstance.
        /// </summary>
        /// <returns></returns>
        public override unsafe bool SyncToGpuData()
        {
            // When nothing has been uploaded there is no native data to read, so the method
            // reports success without copying anything.
            if (!IsUploaded)
            {
                return true;
            }

            // GpuDataModified records which native buffers changed. Each flagged buffer is copied
            // into the matching managed array. Size is narrowed to uint for the native call.
            var modified = (Buffers)GpuDataModified;
            var buf = new StringBuilder(256);
            var isOk = true;

            // HasFlag is true only when every bit of Positions is set in the mask.
            if (modified.HasFlag(Buffers.Positions))
            {
                fixed (Vector3* positions = Positions)
                {
                    // The &= keeps false once any download fails, but the buffers after it are
                    // still attempted.
                    isOk &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Positions,
                                                           positions, buf) == 1;
                }
            }

            if (modified.HasFlag(Buffers.Radii))
            {
                fixed (float* radii = Radii)
                {
                    isOk &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.R,
                                                           radii, buf) == 1;
                }
            }

            if (modified.HasFlag(Buffers.Colors))
            {
                fixed (Vector3* colors = Colors)
                {
                    isOk &= Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size, (uint)GeometryBufferIndex.Colors,
                                                           colors, buf) == 1;
                }
            }

            // The flags are cleared even if a download failed, so a failed buffer is not attempted
            // again by the next call.
            GpuDataModified = 0;
            return isOk;
        }

        /// <summary>
        /// Pins the indicated data array.
        /// </summary>
        /// <param name="kind"></param>
        /// <returns></returns>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            // Radii stays pinned until the returned GCHandle is freed. If Resize assigns a new
            // Radii array, that array is not covered by a handle taken earlier.
            if (kind == Buffers.Radii)
            {
                return new GCBuffer
                {
                    BufferHandle = GCHandle.Alloc(Radii, GCHandleType.Pinned),
                    Shape = new uint[] { (uint)Radii.Length },
                    Type = DataType.FloatType
                };
            }

            // All other kinds go to the base implementation.
            return base.PinDataInternal(kind);
        }

        /// <summary>
        /// Sends positions, radii and colors to the renderer.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        /// <summary>
        /// Sends the buffers the <see cref="Buffers"/> mask names to the renderer.
        /// </summary>
        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        /// <summary>
        /// Positions and Radii are the arrays passed explicitly to UploadPointSet, each tagged with
        /// its Buffers flag so the mask can select them.
        /// </summary>
        private bool SendBuffers(Buffers mask)
        {
            return UploadPointSet(mask, (Buffers.Positions, Positions), (Buffers.Radii, Radii));
        }

        /// <summary>
        /// Calls op once for each index from 0 to Size-1, concurrently. op therefore has to write
        /// only the data of its own index. The arrays are pinned for the whole run, but op sees
        /// them only through the set itself. IsUpToDate is cleared afterwards.
        /// </summary>
        public void ApplyOperator(Action<ParticleSet7, long, float> op, float dt)
        {
            unsafe
            {
                fixed (Vector3* positions = Positions, velocities = Velocities)
                {
                    fixed (float* radii = Radii)
                    {
                        Parallel.For(0, Size, i =>
                        {
                            op(this, i, dt);
                        });
                    }
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Every call receives the same p array, which is shared across all concurrent calls.
        /// </summary>
        public void ApplyOperator(Action<ParticleSet7, long, float, float[]> op, float dt, params float[] p)
        {
            unsafe
            {
                fixed (Vector3* positions = Positions, velocities = Velocities)
                {
                    fixed (float* radii = Radii)
                    {
                        Parallel.For(0, Size, i =>
                        {
                            op(this, i, dt, p);
                        });
                    }
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Attraction of two sets of particles.
        /// </summary>
        /// <param name="pset"></param>
        /// <param name="m"></param>
        /// <param name="dt"></param>
        /// <param name="fconst"></param>
        /// <param name="rscale"></param>
        public unsafe void ApplyAttractionTo(ParticleSet7 pset, float m, float dt, float fconst, 
                                             float rscale = 1.0f)
        {
            var minv = 1 / m;
            // The square is taken once before the loops, so rscale=2 divides every contribution by
            // 4.
            rscale *= rscale;
            fixed (Vector3* iposPinned = Positions,
                            ivelPinned = Velocities,
                            jposPinned = pset.Positions)
            {
                fixed (float* jrPinned = pset.Radii)
                {
                    Vector3* iposPtr = iposPinned;
                    Vector3* ivelPtr = ivelPinned;
                    Vector3* jposPtr = jposPinned;
                    float* jrPtr = jrPinned;
                    if (HasFixedArray)
                    {
                        fixed (bool* fixedPinned = Fixed)
                        {
                            bool* fixedPtr = fixedPinned;
                            Parallel.For(0, Size, i =>
                            {
                                // Fixed particles are skipped entirely; their velocity is
                                // unchanged.
                                if (*(fixedPtr + i)) return;

                                var ipos = iposPtr[i];
                                var ivel = ivelPtr[i];
                                var ir = Radii[i];

                                var velChange = new Vector3(0.0f);
                                for (long j = 0; j < pset.Size; j++)
                                {
                                    var diff = jposPtr[j] - ipos;
                                    var len = diff.LengthSquared();
                                    // Skips coincident points, including a particle with itself
                                    // when pset is this set, since normalizing a zero vector would
                                    // give NaN.
                                    if (len > 0f)
                                    {
                                        var dir = Vector3.Normalize(diff);
                                        var dd = ir + jrPtr[j];
                                        var dd2 = dd * dd;
                                        // Below contact distance the squared distance is replaced
                                        // by (ri+rj)², which bounds the pull from close or
                                        // overlapping particles.
                                        var len2 = len > dd2 ? len : dd2;
                                        velChange += dir / (rscale * len2);
                                    }
                                }
                                ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * velChange * minv, -MaxVelocity, MaxVelocity);
                            });
                        }
                    }
                    else
                    {
                        // Same computation as the branch above, for sets without a Fixed array.
                        Parallel.For(0, Size, i =>
                        {
                            var ipos = iposPtr[i];
                            var ivel = ivelPtr[i];
                            var ir = Radii[i];

                            var velChange = new Vector3(0.0f);
                            for (long j = 0; j < pset.Size; j++)
                            {
                                var diff = jposPtr[j] - ipos;
                                var len = diff.LengthSquared();
                                if (len > 0f)
                                {
                                    var dir = Vector3.Normalize(diff);
                                    var dd = ir + jrPtr[j];
                                    var dd2 = dd * dd;
                                    var len2 = len > dd2 ? len : dd2;
                                    velChange += dir / (rscale * len2);
                                }
                            }
                            ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * velChange * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Attraction of a particle set and a mesh (faster than particles-particles).
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="m"></param>
        /// <param name="dt"></param>
        /// <param name="fconst"></param>
        /// <param name="rscale"></param>
        public unsafe void ApplyAttractionTo(Mesh7 mesh, float m, float dt, float fconst,
                                             float rscale = 1.0f)
        {
            var minv = 1 / m;
            rscale *= rscale;
            fixed (Vector3* iposPinned = Positions,
                            ivelPinned = Velocities,
                            jposPinned = mesh.Positions)
            {
                Vector3* iposPtr = iposPinned;
                Vector3* ivelPtr = ivelPinned;
                Vector3* jposPtr = jposPinned;
                if (HasFixedArray)
                {
                    fixed (bool* fixedPinned = Fixed)
                    {
                        bool* fixedPtr = fixedPinned;
                        Parallel.For(0, Size, i =>
                        {
                            if (*(fixedPtr + i)) return;

                            var ipos = iposPtr[i];
                            var ivel = ivelPtr[i];
                            var ir = Radii[i];

                            var velChange = new Vector3(0.0f);
                            for (long j = 0; j < mesh.Size; j++)
                            {
                                var diff = jposPtr[j] - ipos;
                                var len = diff.LengthSquared();
                                if (len > 0f)
                                {
                                    var dir = Vector3.Normalize(diff);
                                    var dd = ir + mesh.NodeRadius;
                                    var dd2 = dd * dd;
                                    var len2 = len > dd2 ? len : dd2;
                                    velChange += dir / (rscale * len2);
                                }
                            }
                            ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * velChange * minv, -MaxVelocity, MaxVelocity);
                        });
                    }
                }
                else
                {
                    Parallel.For(0, Size, i =>
                    {
                        var ipos = iposPtr[i];
                        var ivel = ivelPtr[i];
                        var ir = Radii[i];

                        var velChange = new Vector3(0.0f);
                        for (long j = 0; j < mesh.Size; j++)
                        {
                            var diff = jposPtr[j] - ipos;
                            var len = diff.LengthSquared();
                            if (len > 0f)
                            {
                                var dir = Vector3.Normalize(diff);
                                var dd = ir + mesh.NodeRadius;
                                var dd2 = dd * dd;
                                var len2 = len > dd2 ? len : dd2;
                                velChange += dir / (rscale * len2);
                            }
                        }
                        ivelPtr[i] = Vector3.Clamp(ivel + dt * fconst * velChange * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Computes minimum corner of the geometry enclosing box.
        /// </summary>
        [JsonIgnore]
        public unsafe override Vector3 Min
        {
            get
            {
                // An empty set reports the origin instead of the float.MaxValue starting value.
                if (Size == 0)
                {
                    return new Vector3(0f);
                }

                // Starting at float.MaxValue lets the first sphere set the value. Each sphere
                // contributes its position minus its radius on all axes, so (1,2,3) with radius
                // 0.5 gives (0.5,1.5,2.5).
                var res = new Vector3(float.MaxValue);
                fixed (Vector3* positions = Positions)
                    fixed (float* radii = Radii)
                        for (long i = 0; i < Size; i++)
                        {
                            res = Vector3.Min(res, positions[i] - new Vector3(radii[i]));
                        }
                return res;
            }
        }

        /// <summary>
        /// Computes maximum corner of the geometry enclosing box.
        /// </summary>
        [JsonIgnore]
        public unsafe override Vector3 Max
        {
            get
            {
                // An empty set reports the origin instead of the float.MinValue starting value.
                if (Size == 0)
                {
                    return new Vector3(0f);
                }

                // Each sphere contributes its position plus its radius on all axes, so (1,2,3)
                // with radius 0.5 gives (1.5,2.5,3.5).
                var res = new Vector3(float.MinValue);
                fixed (Vector3* positions = Positions)
                    fixed (float* radii = Radii)
                        for (long i = 0; i < Size; i++)
                        {
                            res = Vector3.Max(res, positions[i] + new Vector3(radii[i]));
                        }
                return res;
            }
        }


        /// <summary>
        /// Scales the radius of one primitive.
        /// </summary>
        public override void ScaleBy(float s, long idx)
        {
            // A scale of 0 is ignored, so this call never collapses a radius to zero. The position
            // is left where it is.
            if (s != 0)
            {
                Radii[idx] *= s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Scales the entire geometry with a fixed-point. 
        /// </summary>
        /// <param name="s">Scale</param>
        /// <param name="c">Fixed point</param>
        public unsafe override void ScaleBy(float s, Vector3 c)
        {
            // base.ScaleBy runs first, even when s is 0 or the set is empty; the radius step below
            // then returns early in those cases.
            base.ScaleBy(s, c);

            if (Size == 0 || s == 0)
            {
                return;
            }

            // Partitioner.Create splits 0..Size into contiguous ranges. Each task loops over its
            // own block and writes only those radii, so blocks never overlap.
            var rangePartitioner = Partitioner.Create(0, Size);
            fixed (float* rPinned = Radii)
            {
                float* rPtr = rPinned;
                Parallel.ForEach(rangePartitioner, range =>
                 {
                     for (var i = range.Item1; i < range.Item2; i++)
                     {
                         *(rPtr + i) *= s;
                     }
                 });
            }
        }

        /// <summary>
        /// Scales one primitive with a fixed-point.
        /// </summary>
        /// <param name="s">Scale</param>
        /// <param name="c">Fixed point</param>
        /// <param name="idx">Index of the primitive</param>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            if (s != 0)
            {
                // Moves the point along the line from c: with c at the origin and s=2, (1,1,0)
                // becomes (2,2,0), and the radius doubles as well.
                Positions[idx] = c + s * (Positions[idx] - c);
                Radii[idx] *= s;
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Applies isotropic per-axis scaling to a primitive.
        /// </summary>
        public override void ScaleBy(Vector3 s, long idx)
        {
            // A per-axis scale changes the radius by the root mean square of its components,
            // sqrt(|s|²/3). So (2,2,2) gives 2 and (1,1,4) gives sqrt(6) ≈ 2.449. A zero vector is
            // rejected by the float.Epsilon test.
            var sSqr = s.LengthSquared();
            if (sSqr > float.Epsilon)
            {
                Radii[idx] *= (float)Math.Sqrt(sSqr / 3);
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Applies isotropic per-axis scaling to a whole geometry.
        /// </summary>
        public unsafe override void ScaleBy(Vector3 s, Vector3 c)
        {
            // base.ScaleBy runs before the early exit, so the base scaling happens even when the
            // radii are left alone.
            base.ScaleBy(s, c);

            var sr = s.LengthSquared();
            if (Size == 0 || sr <= float.Epsilon)
            {
                return;
            }
            // The root-mean-square factor is computed once and then applied to every radius in
            // parallel blocks, as in the uniform version.
            sr = (float)Math.Sqrt(sr / 3);

            var rangePartitioner = Partitioner.Create(0, Size);
            fixed (float* rPinned = Radii)
            {
                float* rPtr = rPinned;
                Parallel.ForEach(rangePartitioner, range =>
                {
                    for (var i = range.Item1; i < range.Item2; i++)
                    {
                        *(rPtr + i) *= sr;
                    }
                });
            }
        }

        /// <summary>
        /// Applies isotropic per-axis scaling to a primitive.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {
            var sr = s.LengthSquared();
            if (sr > float.Epsilon)
            {
                // The position is scaled per axis about c, while the radius takes the single
                // root-mean-square factor, since a sphere cannot stretch along one axis.
                Positions[idx] = c + s * (Positions[idx] - c);
                Radii[idx] *= (float)Math.Sqrt(sr / 3);
                IsUpToDate = false;
            }
        }

        /// <summary>
        /// Checks the object state to be consistent with the number of primitives.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected override bool Validate(out string message)
        {
            // Runs the base checks first and stops at the first failure, keeping its message.
            if (!base.Validate(out message))
            {
                return false;
            }

            // An empty Radii array is replaced with zero radii of length Size. A set loaded
            // without radii therefore passes validation, while any other length mismatch fails.
            if (Radii.Length == 0)
            {
                Radii = new float[Size];
            }
            if (Radii.Length != Size)
            {
                message = "Radii array size does not match Size.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the radius rounded to three decimals, so 0.12345 prints as 0.123.
        /// </summary>
        public override string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                return base.Description(index) +
                       $"\nRadius:\t{Math.Round(Radii[index], 3)}";
            }
            // An index outside 0..Size-1 returns this text instead of throwing.
            return "primitive index out of range";
        }

        #endregion
    }
}
