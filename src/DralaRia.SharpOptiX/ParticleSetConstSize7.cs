/*
 * Builds a particle set in which every particle shares one radius, and links it to native geometry
 * through Dll7. Positions, one radius value and colors are the buffers it declares to the native
 * side. Three constructors take a context and so register at once, and all the factory methods use
 * them; the JSON and name-only constructors leave registration for a later Register call. Upload
 * and Update both send data through SendBuffers, while SyncToGpuData hands the modified managed
 * arrays to the native download call. The CPU physics helpers change only velocities, in parallel,
 * and mark the set out of date; bounds, scaling and descriptions read Radii[0] as the radius of
 * every particle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DralaRia.SharpOptiX
{
    public class ParticleSetConstSize7 : Geometry7PointSet
    {


        /// <summary>
        /// Default intersection program.
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_particle_set.cu::__intersection__particles";

        /// <summary>
        /// A second intersection program name in the same file::entry form as DefaultISecProgram;
        /// either one can be passed as isecProgram to the factory methods.
        /// </summary>
        public static readonly string EntryISecProgram = "isec7_particle_set_entry.cu::__intersection__particles_entry";

        /// <summary>
        /// Must equal the length of bufferTypes and bufferSizes, because all three go together to
        /// ApiSetupPrimitivesGeometry; changing one array means changing the others.
        /// </summary>
        private const uint bufferCount = 3;

        private static readonly uint[] bufferTypes = { (uint)GeometryBufferIndex.Positions, (uint)GeometryBufferIndex.R, (uint)GeometryBufferIndex.Colors };

        /// <summary>
        /// Per-element byte sizes, in the same order as bufferTypes: 12 for a Vector3 position, 4
        /// for one float radius and 12 for a Vector3 color.
        /// </summary>
        private static readonly uint[] bufferSizes = { 12, 4, 12 };

        /// <summary>
        /// Only these three Buffers values have an entry, so BufferIndex throws
        /// KeyNotFoundException for any other flag.
        /// </summary>
        private static readonly Dictionary<Buffers, GeometryBufferIndex> bufferIndexMap
            = new Dictionary<Buffers, GeometryBufferIndex>()
            {
                { Buffers.Positions,  GeometryBufferIndex.Positions},
                { Buffers.Radii,      GeometryBufferIndex.R },
                { Buffers.Colors,     GeometryBufferIndex.Colors },
            };
        public override GeometryBufferIndex BufferIndex(Buffers b)
        {
            return bufferIndexMap[b];
        }

        /// <summary>
        /// Registers against the context but leaves Size at the 0 given to the base constructor;
        /// call Resize before adding particles.
        /// </summary>
        public static ParticleSetConstSize7 Create(uint context, string name, string material, string isecProgram,
            Dictionary<string, Material7> materials,
            Dictionary<string, Texture7> textures)
        {
            return new ParticleSetConstSize7(context, name, material, null, isecProgram, materials, textures);
        }

        /// <summary>
        /// Registers and then resizes to exactly one primitive.
        /// </summary>
        public static ParticleSetConstSize7 CreateOne(uint context, string name, string material, string isecProgram,
            Dictionary<string, Material7> materials,
            Dictionary<string, Texture7> textures)
        {

            var ps = new ParticleSetConstSize7(context, name, material, null, isecProgram, materials, textures);
            ps.Resize(1);
            return ps;
        }
        /// <summary>
        /// Registers and then resizes to nPrimitives.
        /// </summary>
        public static ParticleSetConstSize7 CreateN(uint context, string name, string material, string isecProgram, int nPrimitives,
            Dictionary<string, Material7> materials,
            Dictionary<string, Texture7> textures)
        {
            var ps = new ParticleSetConstSize7(context, name, material, null, isecProgram, materials, textures);
            ps.Resize(nPrimitives);
            return ps;

        }


        /// <summary>
        /// Only element 0 is ever read by bounds, scaling, attraction and Description, and
        /// SendBuffers uploads a count of 1, so this acts as one shared radius with a default of
        /// 0.05.
        /// </summary>
        public float[] Radii { get; set; } = new float[] { 0.05f };


        /// <summary>
        /// Registration runs inside the constructor, so construction throws when the material name
        /// is unknown or native setup fails. The factories always pass null as displacement.
        /// </summary>
        protected ParticleSetConstSize7(uint context, string name, string material, string displacement, string isecProgram,
            Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures)
            : base(name, 0, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSetConstSize;
            Register(context, materials, textures);
        }

        /// <summary>
        /// Used for JSON deserialization; it does not register, so Register has to be called with a
        /// context before the set is uploaded.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public ParticleSetConstSize7(string name, long size, string material, string displacement, string isecProgram)
            : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.ParticleSetConstSize;
        }

        public static ParticleSetConstSize7 Create(string name)
        {
            return new ParticleSetConstSize7(name);
        }
        /// <summary>
        /// Also unregistered; Type is still set so the geometry kind is right before Register.
        /// </summary>
        protected ParticleSetConstSize7(string name)
            : base(name)
        {
            Type = GeometryType.ParticleSetConstSize;

        }
        /// <summary>
        /// A nonzero Context means the set is already registered, so a later call returns false and
        /// ignores the new context and dictionaries. The material is looked up by the Material
        /// name, and its conversion to uint gives the id passed to the native call.
        /// </summary>
        public override unsafe bool Register(uint context,
            Dictionary<string, Material7> materials,
            Dictionary<string, Texture7> textures)
        {

            if (Context != 0)
            {
                return false;
            }

            Context = context;
            if (!materials.TryGetValue(Material, out Material7 material))
            {
                throw new ApplicationException(string.Format("Material {0} not found.", Material));
            }

            // Collects error text written by the native setup; it is read only on failure.
            StringBuilder sb = new StringBuilder(8192);

            // Pins the static type and size arrays so the native call gets stable pointers for its
            // whole duration.
            fixed (uint* ftype = bufferTypes, fsize = bufferSizes)
            {
                int hgeom = Dll7.ApiSetupPrimitivesGeometry(context, (uint)GeometryType.ParticleSetConstSize, (uint)GeometryFlags.FLAG_CONST_SIZE, ISecProgram, ftype, fsize, bufferCount, (uint)material, sb);

                // A positive result is the native geometry handle; zero or a negative value means
                // setup failed.
                if (hgeom > 0)
                {
                    Handle = (uint)hgeom;
                }
                else
                {
                    string message = "ParticleSet construction failed.";
                    // Native error text is appended only when it is longer than one character.
                    if (sb.Length > 1)
                    {
                        message = message + Environment.NewLine + sb.ToString();
                    }
                    throw new ApplicationException(message);
                }
            }

            return true;
        }



        
        


        /// <summary>
        /// For each flag set in GpuDataModified, passes a pinned pointer to the matching managed
        /// array to ApiDownloadGeometryBuffer. A set that is not uploaded returns true and keeps
        /// its flags.
        /// </summary>
        public override unsafe bool SyncToGpuData()
        {
            if (!IsUploaded)
            {
                return true;
            }
            Buffers modified = (Buffers)GpuDataModified;
            StringBuilder error = new StringBuilder(256);
            // Results are combined with &=, so every flagged buffer is still tried after one
            // fails, and the method returns false if any call did not return 1.
            bool success = true;
            if (modified.HasFlag(Buffers.Positions))
            {
                fixed (Vector3* data = Positions)
                {
                    success &= (Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                        (uint)GeometryBufferIndex.Positions, data, error) == 1);
                }
            }
            if (modified.HasFlag(Buffers.Radii))
            {
                fixed (float* data = Radii)
                {
                    // Count is 1 because the native radius buffer holds the single shared radius,
                    // not one value per particle.
                    success &= (Dll7.ApiDownloadGeometryBuffer(Context, Handle, 1,
                        (uint)GeometryBufferIndex.R, data, error) == 1);
                }
            }

            if (modified.HasFlag(Buffers.Colors))
            {
                fixed (Vector3* data = Colors)
                {
                    success &= (Dll7.ApiDownloadGeometryBuffer(Context, Handle, (uint)Size,
                        (uint)GeometryBufferIndex.Colors, data, error) == 1);
                }
            }
            // The modified flags are cleared even when a transfer failed.
            GpuDataModified = 0;
            return success;
        }

        /// <summary>
        /// Pins the Radii array itself and reports its full length as the shape; other kinds go to
        /// the base class. A pinned GCHandle stays allocated until the holder frees it.
        /// </summary>
        protected override GCBuffer PinDataInternal(Buffers kind)
        {
            if (kind == Buffers.Radii)
            {
                return new GCBuffer()
                {
                    BufferHandle = GCHandle.Alloc(Radii, GCHandleType.Pinned),
                    Shape = new uint[] { (uint)Radii.Length },
                    Type = DataType.FloatType
                };
            }
            return base.PinDataInternal(kind);
        }

        /// <summary>
        /// Both entry points give SendBuffers to the base helpers as the callback that writes the
        /// buffers picked by the mask.
        /// </summary>
        public override bool Upload() => UploadAll(SendBuffers);

        public override bool Update(uint mask, bool updateAccel) => UpdateMasked(mask, SendBuffers);

        // One radius for all particles.
        private bool SendBuffers(Buffers mask)
        {
            // Positions go through the point-set path with one entry per particle, and radii
            // through the generic path with a fixed count of 1.
            bool success = UploadPointSet(mask, (Buffers.Positions, Positions));
            success &= UploadBuffers(mask, 1, (Buffers.Radii, Radii));
            return success;
        }


        /// <summary>
        /// Calls op once for each index from 0 to Size-1 in parallel, passing the set itself; since
        /// calls run at the same time, op should write only to element i. The fixed blocks keep
        /// Positions, Velocities and Radii pinned while the loop runs, but op is not given the
        /// pointers.
        /// </summary>
        public unsafe void ApplyOperator(Action<ParticleSetConstSize7, long, float> op, float dt)
        {
            fixed (Vector3* pos_out = Positions, vel_out = Velocities)
            {
                fixed (float* r = Radii)
                {
                    Parallel.For(0, Size, i =>
                    {
                        op.Invoke(this, i, dt);
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Same as the other overload, except every call also gets the same shared parameter array
        /// p.
        /// </summary>
        public unsafe void ApplyOperator(Action<ParticleSetConstSize7, long, float, float[]> op, float dt, params float[] p)
        {
            fixed (Vector3* pos_out = Positions, vel_out = Velocities)
            {
                fixed (float* pp = Radii)
                {
                    Parallel.For(0, Size, i =>
                    {
                        op.Invoke(this,i, dt, p);
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// For each particle i, adds up the unit vector toward every particle of pset, divided by
        /// rscale² times max(d², (r+rj)²). It then adds dt·fconst·a/m to the velocity and clamps
        /// each component to ±MaxVelocity; positions stay the same. Example: with radii of 0.05
        /// each, rsum2 is 0.01, so a neighbor 0.05 away (d=0.0025) is treated as d=0.01 and
        /// contributes 100 with rscale 1, while one 1 unit away contributes 1.
        /// </summary>
        public unsafe void ApplyAttractionTo(ParticleSetConstSize7 pset, float m, float dt, float fconst, float rscale = 1.0f)
        {

            float minv = 1.0f / m;
            // Squared here so the divisor below scales with rscale².
            rscale *= rscale;
            float rsum = Radii[0] + pset.Radii[0];
            // This floor on squared distance keeps overlapping particles from producing very large
            // accelerations.
            float rsum2 = rsum * rsum;
            fixed (Vector3* iposFixed = Positions, ivelFixed = Velocities, jposFixed = pset.Positions)
            {
                // Copies the fixed pointers into plain locals so the Parallel.For lambdas can use
                // them.
                Vector3* iposPtr = iposFixed, ivelPtr = ivelFixed, jposPtr = jposFixed;
                // When a Fixed array exists, particles flagged in it are skipped and keep their
                // velocity.
                if (HasFixedArray)
                {



                    fixed (bool* fixedPinned = Fixed)
                    {
                        bool* fixedPtr = fixedPinned;
                        Parallel.For(0, Size, i =>
                        {
                            if(*(fixedPtr + i))
                            {
                                return;
                            }
                            Vector3 vi_pos = *(iposPtr + i);
                            Vector3 vi_vel = *(ivelPtr + i);
                            Vector3 acceleration = new Vector3(0.0f);
                            // Loops over every particle of pset; when pset is this set, the d > 0
                            // test below skips the particle itself.
                            for (long j = 0; j < pset.Size; j++)
                            {
                                Vector3 direction = (*(jposPtr + j) - vi_pos);
                                float d = direction.LengthSquared();
                                // Points that coincide are skipped, because normalizing a zero
                                // vector would put NaN into the acceleration.
                                if (d > 0.0f)
                                {
                                    Vector3 vdir = Vector3.Normalize(direction);
                                    float rdist;
                                    if (d > rsum2)
                                    {
                                        rdist = d;
                                    }
                                    else
                                    {
                                        rdist = rsum2;
                                    }
                                    acceleration += vdir / (rscale * rdist);
                                }
                            }
                            *(ivelPtr + i) = Vector3.Clamp(vi_vel + dt * fconst * ( acceleration) * minv, -MaxVelocity, MaxVelocity);
                    });

                    }
                }

                else
                {

                    // Same update as the branch above, but no particle is skipped.
                    Parallel.For(0, Size, i =>
                    {
                        Vector3 vi_pos = *(iposPtr + i);
                        Vector3 vi_vel = *(ivelPtr + i);
                        Vector3 acceleration = new Vector3(0.0f);
                        for (long j = 0; j < pset.Size; j++)
                        {
                            Vector3 direction = (*(jposPtr + j) - vi_pos);
                            float d = direction.LengthSquared();
                            if (d > 0.0f)
                            {
                                Vector3 vdir = Vector3.Normalize(direction);
                                float rdist;
                                if (d > rsum2)
                                {
                                    rdist = d;
                                }
                                else
                                {
                                    rdist = rsum2;
                                }
                                acceleration += vdir / (rscale * rdist);
                            }
                        }
                        *(ivelPtr + i) = Vector3.Clamp(vi_vel + dt * fconst * (acceleration) * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }
            IsUpToDate = false;
        }
        /// <summary>
        /// Same rule as the particle overload, with mesh.NodeRadius as the other radius and
        /// mesh.Positions as the attractors. The radius sum is computed inside the loop, but it is
        /// the same for every pair.
        /// </summary>
        public unsafe void ApplyAttractionTo(Mesh7 mesh, float m, float dt, float fconst, float rscale = 1.0f)
        {

            float minv = 1.0f / m;
            rscale *= rscale;
            float r0 = Radii[0];
            float mr = mesh.NodeRadius;
            fixed (Vector3* iposFixed = Positions, ivelFixed = Velocities, jposFixed = mesh.Positions)
            {
                Vector3* iposPtr = iposFixed, ivelPtr = ivelFixed, jposPtr = jposFixed;
                // The Fixed check works the same way as in the particle overload.
                if (HasFixedArray)
                {
                    fixed (bool* fixedPinned = Fixed)
                    {
                        bool* fixedPtr = fixedPinned;
                        Parallel.For(0, Size, i =>
                        {
                            if (*(fixedPtr + i))
                            {
                                return;
                            }
                            Vector3 vi_pos = *(iposPtr + i);
                            Vector3 vi_vel = *(ivelPtr + i);
                            Vector3 acceleration = new Vector3(0.0f);
                            for (long j = 0; j < mesh.Size; j++)
                            {
                                Vector3 direction = (*(jposPtr + j) - vi_pos);
                                float d = direction.LengthSquared();
                                if (d > 0.0f)
                                {
                                    Vector3 vdir = Vector3.Normalize(direction);
                                    float rsum = (r0 + mr);
                                    float rsum2 = rsum * rsum;
                                    float rdist;
                                    if (d > rsum2)
                                    {
                                        rdist = d;
                                    }
                                    else
                                    {
                                        rdist = rsum2;
                                    }
                                    acceleration += vdir / (rscale * rdist);
                                }
                            }
                            *(ivelPtr + i) = Vector3.Clamp(vi_vel + dt * fconst * (acceleration) * minv, -MaxVelocity, MaxVelocity);
                        });

                    }
                }


                else
                {

                    Parallel.For(0, Size, i =>
                    {
                        Vector3 vi_pos = *(iposPtr + i);
                        Vector3 vi_vel = *(ivelPtr + i);
                        Vector3 acceleration = new Vector3(0.0f);
                        for (long j = 0; j < mesh.Size; j++)
                        {
                            Vector3 direction = (*(jposPtr + j) - vi_pos);
                            float d = direction.LengthSquared();
                            if (d > 0.0f)
                            {
                                Vector3 vdir = Vector3.Normalize(direction);
                                float rsum = (r0 + mr);
                                float rsum2 = rsum * rsum;
                                float rdist;
                                if (d > rsum2)
                                {
                                    rdist = d;
                                }
                                else
                                {
                                    rdist = rsum2;
                                }
                                acceleration += vdir / (rscale * rdist);
                            }
                        }
                        *(ivelPtr + i) = Vector3.Clamp(vi_vel + dt * fconst * (acceleration) * minv, -MaxVelocity, MaxVelocity);
                    });
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// The componentwise minimum of all positions, minus the shared radius; an empty set gives
        /// the zero vector. Example: positions (0,0,0) and (1,2,3) with r 0.05 give
        /// (-0.05,-0.05,-0.05).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override unsafe Vector3 Min
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0);
                }
                float r = Radii[0];
                Vector3 min = new Vector3(float.MaxValue);
                fixed (Vector3* src = Positions)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        min = Vector3.Min(min, *(src + i));
                    }
                }
                return min - new Vector3(r);
            }
        }

        /// <summary>
        /// The componentwise maximum plus the shared radius; for the same example this gives
        /// (1.05,2.05,3.05), and an empty set gives zero.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override unsafe Vector3 Max
        {
            get
            {
                if (Size == 0)
                {
                    return new Vector3(0);
                }
                float r = Radii[0];
                Vector3 max = new Vector3(float.MinValue);
                fixed (Vector3* src = Positions)
                {
                    for (long i = 0; i < Size; i++)
                    {
                        max = Vector3.Max(max, *(src + i));
                    }
                }
                return max + new Vector3(r);
            }
        }

        /// <summary>
        /// Scaling one particle without a center changes nothing.
        /// </summary>
        public override void ScaleBy(float s, long idx)
        {
        }
        /// <summary>
        /// After the base call, multiplies the shared radius by s, so s=2 doubles every particle's
        /// size; an empty set or s=0 leaves the radius as it is.
        /// </summary>
        public override void ScaleBy(float s, Vector3 c)
        {
            base.ScaleBy(s, c);
            if (Size == 0 || s == 0)
            {
                return;
            }
            Radii[0] *= s;
        }
        /// <summary>
        /// Moves one particle's position toward or away from c by s; the shared radius is not
        /// changed, because changing it would affect every particle.
        /// </summary>
        public override void ScaleBy(float s, Vector3 c, long idx)
        {
            
            if (s != 0)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                IsUpToDate = false;
            }
        }

        public override void ScaleBy(Vector3 s, long idx)
        {
        }
        /// <summary>
        /// The radius is scaled by the root mean square of the components, sqrt(|s|²/3). For
        /// example, s=(2,2,2) gives sqrt(12/3)=2, and s=(1,1,4) gives sqrt(6)≈2.449. A near-zero s
        /// leaves the radius as it is.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c)
        {
            base.ScaleBy(s, c);
            var ss = s.LengthSquared();
            if (Size == 0 || ss <= float.Epsilon)
            {
                return;
            }
            ss = (float)Math.Sqrt(ss / 3);
            Radii[0] *= ss;
        }
        /// <summary>
        /// Per-axis scaling of one position about c; the shared radius is not changed.
        /// </summary>
        public override void ScaleBy(Vector3 s, Vector3 c, long idx)
        {

            if (s.LengthSquared() > float.Epsilon)
            {
                Positions[idx] = c + s * (Positions[idx] - c);
                IsUpToDate = false;
            }
        }
        /// <summary>
        /// Makes sure Radii has an element 0 so the code that reads Radii[0] can run; an empty
        /// array becomes a single radius of 0.
        /// </summary>
        protected override bool Validate(out string message)
        {
            if (!base.Validate(out message))
            {
                return false;
            }

            if (Radii.Length == 0)
            {
                Radii = new float[1];
            }
            return true;
        }
        /// <summary>
        /// Adds the shared radius, rounded to three decimals, to the base description; an index
        /// outside 0..Size-1 returns a fixed message instead.
        /// </summary>
        public override string Description(long index)
        {
            if (index >= 0 && index < Size)
            {
                return base.Description(index) +
                           string.Format("\nRadius:\t{0}", Math.Round(Radii[0], 3))
                           ;
            }
            return "primitive index out of range";
        }
    }
}
