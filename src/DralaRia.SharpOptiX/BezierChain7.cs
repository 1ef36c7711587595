/*
 * Models a chain of segments with four control points V0 to V3, where each segment's end vertex
 * V3[i] is also the next segment's start vertex V0[i+1], so Size segments are driven by Size + 1
 * vertices. The setters spread per-vertex arrays over per-segment start and end arrays: V0/V3,
 * Radii.X/Y, Colors0/Colors1 and FixedStart/FixedEnd. ApplyStretch turns segment stretch and
 * bending into velocity changes, and MoveForward integrates the positions. Both keep the two
 * copies of each shared vertex, and its velocity, equal. The radius and colour setters and
 * MoveForward mark IsUpToDate false.
 */
using Newtonsoft.Json;
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace DralaRia.SharpOptiX
{
    public class BezierChain7 : BezierCurves7
    {
        /// <summary>
        /// Names a source file and, after the ::, an intersection entry point.
        /// </summary>
        public static readonly string DefaultISecProgram = "isec7_bezier_chain.cu::__intersection__bezier_chain";

        /// <summary>
        /// Builds a chain with no displacement and no size; call Resize before the per-vertex
        /// setters, since they require Size + 1 inputs.
        /// </summary>
        public new static BezierChain7 Create(uint context, string name, string material, string isecProgram, System.Collections.Generic.Dictionary<string, Material7> materials, System.Collections.Generic.Dictionary<string, Texture7> textures)
            => new BezierChain7(context, name, material, null, isecProgram, materials: materials, textures: textures);
        public new static BezierChain7 CreateOne(uint context, string name, string material, string isecProgram, System.Collections.Generic.Dictionary<string, Material7> materials, System.Collections.Generic.Dictionary<string, Texture7> textures)
        {
            BezierChain7 chain = new BezierChain7(context, name, material, null, isecProgram, materials: materials, textures: textures);
            chain.Resize(1);
            return chain;
        }
        public new static BezierChain7 CreateN(uint context, string name, string material, string isecProgram, int nPrimitives, System.Collections.Generic.Dictionary<string, Material7> materials, System.Collections.Generic.Dictionary<string, Texture7> textures)
        {
            BezierChain7 chain = new BezierChain7(context, name, material, null, isecProgram, materials: materials, textures: textures);
            chain.Resize(nPrimitives);
            return chain;
        }
        private BezierChain7(uint context, string name, string material, string displacement, string isecProgram, System.Collections.Generic.Dictionary<string, Material7> materials, System.Collections.Generic.Dictionary<string, Texture7> textures) : base(context, name, material, displacement, isecProgram, materials: materials, textures: textures)
        {
            Type = GeometryType.BezierChain;
        }

        /// <summary>
        /// Used by Newtonsoft.Json when deserialising; the geometry type is set to BezierChain
        /// after the base constructor runs.
        /// </summary>
        [JsonConstructor]
        public BezierChain7(string name, long size, string material, string displacement, string isecProgram) : base(name, size, material, displacement, isecProgram)
        {
            Type = GeometryType.BezierChain;
        }

        public static BezierChain7 Create(string name)
            => new BezierChain7(name);
        private BezierChain7(string name) : base(name)
        {
            Type = GeometryType.BezierChain;
        }
        /// <summary>
        /// Segment i runs from v[i] to v[i+1], so each interior vertex is written twice. For
        /// example, Size 2 and v = {A, B, C} give V0 = {A, B} and V3 = {B, C}. V1 and V2 are not
        /// written here; Smoothen is called afterwards with f.
        /// </summary>
        public unsafe void SetVertices(Vector3[] v, float f = 1f)
        {
            if (v.Length != Size + 1) throw new ArgumentException("Need Size + 1 vertices.", nameof(v));
            fixed (Vector3* pv = v, pv0 = V0, pv3 = V3)
            {
                for (int i = 0; i < Size; i++)
                {
                    pv0[i] = pv[i];
                    pv3[i] = pv[i + 1];
                }
            }
            Smoothen(0, -1, f);
        }
        /// <summary>
        /// Pointer overload: length must be Size + 1 and v must stay valid for the call. Unlike the
        /// array overload, it always passes 1 as the factor to Smoothen.
        /// </summary>
        public unsafe void SetVertices(Vector3* v, long length)
        {
            if (length != Size + 1) throw new ArgumentException("Need Size + 1 vertices.", nameof(v));
            fixed (Vector3* pv0 = V0, pv3 = V3)
            {
                for (int i = 0; i < Size; i++)
                {
                    pv0[i] = v[i];
                    pv3[i] = v[i + 1];
                }
            }
            Smoothen(0, -1, 1);
        }

        /// <summary>
        /// Uses the same mapping as SetVertices. The last segment is written after the loop from
        /// the final two entries, v[Size-1] and v[Size], so the result matches a loop running up to
        /// Size. IsUpToDate is left unchanged.
        /// </summary>
        public void SetFrozen(bool[] v)
        {
            if (v.Length != Size + 1) throw new ArgumentException("Need Size + 1 values.", nameof(v));
            for (int i = 0; i < Size - 1; i++)
            {
                FixedStart[i] = v[i];
                FixedEnd[i] = v[i + 1];
            }
            FixedStart[Size - 1] = v[v.Length - 2];
            FixedEnd[Size - 1] = v[v.Length - 1];
        }

        /// <summary>
        /// Radii.X is a segment's radius at its start and Radii.Y at its end, so neighbouring
        /// segments agree at their shared vertex.
        /// </summary>
        public void SetRadii(float[] r)
        {
            if (r.Length != Size + 1) throw new ArgumentException("Need Size + 1 radii.", "v");
            for (int i = 0; i < Size; i++)
            {
                Radii[i].X = r[i];
                Radii[i].Y = r[i + 1];
            }
            IsUpToDate = false;
        }
        public unsafe void SetRadii(float* r, long length)
        {
            if (length != Size + 1) throw new ArgumentException("Need Size + 1 radii.", nameof(r));
            fixed (Vector2* pr = Radii)
            {
                for (int i = 0; i < Size; i++)
                {
                    pr[i].X = r[i];
                    pr[i].Y = r[i + 1];
                }
            }
            IsUpToDate = false;
        }
        public void SetColors(Vector3[] c)
        {
            if (c.Length != Size + 1) throw new ArgumentException("Need Size + 1 colors.", nameof(c));

            for (int i = 0; i < Size; i++)
            {
                Colors0[i] = c[i];
                Colors1[i] = c[i + 1];
            }

            IsUpToDate = false;
        }

        /// <summary>
        /// Pointer overload of the same mapping; c must hold Size + 1 colours.
        /// </summary>
        public unsafe void SetColors(Vector3* c, long length)
        {
            if (length != Size + 1) throw new ArgumentException("Need Size + 1 colors.", nameof(c));
            fixed (Vector3* pc0 = Colors0, pc1 = Colors1)
            {
                for (int i = 0; i < Size; i++)
                {
                    pc0[i] = c[i];
                    pc1[i] = c[i + 1];
                }
            }
            IsUpToDate = false;
        }

        /// <summary>
        /// Sums a force per vertex, then turns it into velocity. Each segment pulls along its end
        /// tangents by flong times how far its endpoint distance exceeds L[i], and it pushes
        /// transversely scaled by 0.5(1+cos) of the two end tangents. Example: V0=(0,0,0),
        /// V1=(1,0,0), V2=(2,0,0) and V3=(3,0,0) give n0=(-1,0,0), n1=(1,0,0) and cos=-1, so the
        /// transverse term is 0. With L[i]=2 and flong=1, fpull=1, and the start gets
        /// -fpull*n0=(1,0,0), towards the end.
        /// </summary>
        public override void ApplyStretch(float dt, float m, float flong, float ftrans)
        {
            Vector3[] fdir_tangential = new Vector3[Size + 1];
            Parallel.For(0, Size, (i) =>
            {
                var e = V3[i] - V0[i];

                var n0 = (Vector3.Normalize(V0[i] - V1[i]));
                var n1 = (Vector3.Normalize(V3[i] - V2[i]));
                float cosv0v1 = Vector3.Dot(n0, n1);

                float sin_2 = 0.5f * (1 + cosv0v1);
                float dist = e.Length();
                float fpull = flong * (dist - L[i]);

                if (!FixedStart[i])
                {
                    // This is the part of -n1 orthogonal to the unit vector n0, and it is the zero
                    // vector when n0 and n1 are parallel.
                    Vector3 tangential0 = n0 * cosv0v1 - n1;
                    tangential0.NormalizeSafe();
                    // Neighbouring segments both add into the entry of their shared vertex, so the
                    // lock stops parallel iterations from losing updates.
                    lock (fdir_tangential) fdir_tangential[i] += ftrans * sin_2 * tangential0 - fpull * n0;
                }
                if (!FixedEnd[i])
                {
                    Vector3 tangential1 = n1 * cosv0v1 - n0;
                    tangential1.NormalizeSafe();
                    lock (fdir_tangential) fdir_tangential[i + 1] += ftrans * sin_2 * tangential1 - fpull * n1;
                }
            });
            // Velocity change per unit force over dt, from a = F/m.
            var dvdt = dt / m;

            if (!FixedStart[0]) VelocitiesStart[0] = Vector3.Clamp(VelocitiesStart[0] + dvdt * fdir_tangential[0], -MaxVelocity, MaxVelocity);
            if (!FixedEnd[0]) VelocitiesEnd[0] = Vector3.Clamp(VelocitiesEnd[0] + dvdt * fdir_tangential[1], -MaxVelocity, MaxVelocity);

            // For i ≥ 1, the start velocity is copied from the previous segment's end, so each
            // shared vertex keeps one velocity. Components are clamped to ±MaxVelocity.
            for (int i = 1; i < Size; i++)
            {
                if (!FixedStart[i])
                {
                    VelocitiesStart[i] = VelocitiesEnd[i - 1];
                }
                if (!FixedEnd[i])
                {
                    VelocitiesEnd[i] = Vector3.Clamp(VelocitiesEnd[i] + dvdt * fdir_tangential[i + 1], -MaxVelocity, MaxVelocity);
                }
            }
        }
        /// <summary>
        /// Performs an explicit step. Each parallel iteration moves only segment i's start vertex
        /// and also writes it as V3[i-1], so iterations touch distinct entries. The chain's final
        /// end vertex starts no segment and is moved after the loop. Only V0 and V3 change here.
        /// </summary>
        public override void MoveForward(float dt, float worldFriction = 0)
        {
            float rmax2 = WorldRadius * WorldRadius;
            Parallel.For(0, Size, (i) =>
            {
                var vstart = VelocitiesStart[i];
                var v0 = V0[i];
                if (!FixedStart[i])
                {
                    Vector3 dv = dt * vstart;

                    // Friction scales velocity by (1 - worldFriction*dt), while the position moves
                    // by the velocity from before friction. Example: with dt 0.1, friction 2 and v
                    // (10,0,0), the vertex moves 1 and v becomes (8,0,0).
                    vstart = Vector3.Clamp(vstart - worldFriction * dv, -MaxVelocity, MaxVelocity);
                    v0 += dv;

                    // A vertex outside the sphere of WorldRadius is put back on it, and its
                    // velocity is mirrored about the surface normal; the normal's sign does not
                    // change Reflect's result. Example: with radius 10, position (12,0,0) becomes
                    // (10,0,0) and velocity (2,1,0) becomes (-2,1,0).
                    if (v0.LengthSquared() > rmax2)
                    {
                        var normalDirection = Vector3.Normalize(v0);
                        v0 = WorldRadius * normalDirection;
                        vstart = Vector3.Reflect(vstart, -normalDirection);
                    }
                    V0[i] = v0;
                    if (i > 0) V3[i - 1] = v0;

                    VelocitiesStart[i] = vstart;
                    if (i > 0) VelocitiesEnd[i - 1] = vstart;
                }

            });
            // The final vertex follows the same friction and sphere rule, gated by FixedEnd of the
            // last segment.
            if (!FixedEnd[Size - 1])
            {
                var v3 = V3[Size - 1];
                var vend = VelocitiesEnd[Size - 1];
                {
                    Vector3 dv = dt * vend;

                    vend = Vector3.Clamp(vend - worldFriction * dv, -MaxVelocity, MaxVelocity);
                    v3 += dv;
                    if (v3.LengthSquared() > rmax2)
                    {
                        var normalDirection = Vector3.Normalize(v3);
                        v3 = WorldRadius * normalDirection;
                        vend = Vector3.Reflect(vend, -normalDirection);
                    }
                    V3[Size - 1] = v3;
                    VelocitiesEnd[Size - 1] = vend;
                }
            }
            IsUpToDate = false;
        }
    }
}
