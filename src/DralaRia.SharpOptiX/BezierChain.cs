using System;
using System.Collections.Generic;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
  /// <summary>
  /// Bezier segments linked into one chain: segment i runs from V0[i] to V3[i], and V3[i] equals
  /// V0[i + 1]. Per-node input therefore comes as Size + 1 values for Size segments.
  /// </summary>
  public class BezierChain : BezierCurves
  {
    public static readonly string ChainISecProgram = "bezier_geometry.cu::bezier_chain_intersect";

    #region Create, Initialize

    // Create in OptiX context with bbox and isec programs.
    public static BezierChain Create(uint context, string name,
      Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
    {
      return new BezierChain(context, name, materials, bboxProgram, isecProgram);
    }

    // Create in OptiX context and resize to one primitive.
    public static BezierChain CreateOne(uint context, string name,
      Dictionary<string, Material> materials, string bboxProgram, string isecProgram)
    {
      var chain = new BezierChain(context, name, materials, bboxProgram, isecProgram);
      chain.Resize(1);
      return chain;
    }

    // Create in OptiX context and resize to given number of primitives.
    public static BezierChain CreateN(uint context, string name,
      Dictionary<string, Material> materials, string bboxProgram, string isecProgram, int nPrimitives)
    {
      var chain = new BezierChain(context, name, materials, bboxProgram, isecProgram);
      chain.Resize(nPrimitives);
      return chain;
    }

    // Create in OptiX context.
    BezierChain(uint context, string name, Dictionary<string, Material> materials,
      string bboxProgram, string isecProgram)
      : base(context, name, materials, bboxProgram, isecProgram)
    {
      Type = GeometryType.BezierChain;
    }

    // For Json creation and initialization in the contstructor with initial dynamics values.
    // Call CreateContent separately.
    [Newtonsoft.Json.JsonConstructor]
    public BezierChain(string name, long size, string bboxProgram, string isecProgram)
      : base(name, size, bboxProgram, isecProgram)
    {
      Type = GeometryType.BezierChain;
    }

    // Create a bare proxy, FromJson then assigns all properties.
    public static BezierChain Create(string name)
    {
      return new BezierChain(name);
    }

    // Create a bare proxy.
    BezierChain(string name) : base(name)
    {
      Type = GeometryType.BezierChain;
    }
    #endregion

    // Set vertices array to create segments.
    // Works on raw data but unlike SetElements enforces the correct length of the arrays.
    // array v has length = Size + 1
    // Array for start points is derived by copying all but the last element
    // Array for end points is derived by copying all but the first element
    public unsafe void SetVertices(Vector3[] v, float f = 1.0f)
    {
      if (v.Length != Size + 1)
      {
        throw (new ArgumentException("Need Size + 1 vertices.", "v"));
      }
      fixed (Vector3* p0 = v, q0 = V0, q3 = V3)
      {
        // Example: Size 2 and v = {a, b, c} give V0 = {a, b} and V3 = {b, c}. Each inner vertex is
        // stored twice, once for each neighbouring segment.
        for (long i = 0; i < Size; i++)
        {
          q0[i] = p0[i];
          q3[i] = p0[i + 1];
        }
      }
      Smoothen(0, -1, f);
    }

    public unsafe void SetVertices(Vector3* v, long length)
    {
      if (length != Size + 1)
      {
        throw (new ArgumentException("Need Size + 1 vertices.", "v"));
      }
      fixed (Vector3* q0 = V0, q3 = V3)
      {
        for (long i = 0; i < Size; i++)
        {
          q0[i] = v[i];
          q3[i] = v[i + 1];
        }
      }
      Smoothen(0, -1, 1.0f);
    }

    public void SetFrozen(bool[] v)
    {
      if (v.Length != Size + 1)
      {
        throw (new ArgumentException("Need Size + 1 values.", "v"));
      }
      // The last segment is set after the loop. v[v.Length - 2] is v[Size - 1], so the result
      // matches a loop over all segments.
      for (long i = 0; i < Size - 1; i++)
      {
        FixedStart[i] = v[i];
        FixedEnd[i] = v[i + 1];
      }
      FixedStart[Size - 1] = v[v.Length - 2];
      FixedEnd[Size - 1] = v[v.Length - 1];
    }

    public void SetRadii(float[] r)
    {
      if (r.Length != Size + 1)
      {
        throw (new ArgumentException("Need Size + 1 radii.", "v"));
      }
      for (long i = 0; i < Size; i++)
      {
        // X holds the radius at the segment start and Y at its end, so each inner node's radius is
        // written into both neighbouring segments.
        Radii[i].X = r[i];
        Radii[i].Y = r[i + 1];
      }
      IsUpToDate = false;
    }

    public void SetColors(Vector3[] c)
    {
      if (c.Length != Size + 1)
      {
        throw (new ArgumentException("Need Size + 1 colors.", "c"));
      }
      for (long i = 0; i < Size; i++)
      {
        Colors0[i] = c[i];
        Colors1[i] = c[i + 1];
      }
      IsUpToDate = false;
    }

    public unsafe void SetColors(Vector3* c, long length)
    {
      if (length != Size + 1)
      {
        throw (new ArgumentException("Need Size + 1 colors.", "c"));
      }
      fixed (Vector3* q0 = Colors0, q3 = Colors1)
      {
        for (long i = 0; i < Size; i++)
        {
          q0[i] = c[i];
          q3[i] = c[i + 1];
        }
      }
      IsUpToDate = false;
    }

    // Move the chain, connected endpoints of spane are linked.
    public override void ApplyStretch(float dt, float m,
      float flong, // Friction force along the dynamics chain (spane endpoints)
      float ftrans) // Friction force between tangents of spanes
    {
      // One force per node, Size + 1 in total. Segment i adds to nodes i and i + 1, so an inner
      // node gets contributions from two parallel iterations, hence the lock on every add.
      var F = new Vector3[Size + 1];
      System.Threading.Tasks.Parallel.For(0, Size, i =>
      {
        // Velocity vectors
        var v0 = VelocitiesStart[i];
        var v3 = VelocitiesEnd[i];
        var span = V3[i] - V0[i];
        var spanD = Vector3.Normalize(span);
        var t0 = Vector3.Normalize(V0[i] - V1[i]);
        var t3 = Vector3.Normalize(V3[i] - V2[i]);

        var dot = Vector3.Dot(t0, t3);
        // 1 when the end tangents point the same way, 0 when they are opposite; dot = 0 gives 0.5.
        var fWeight = 0.5f * (1.0f + dot);
        var spanLength = span.Length();
        // Positive when the span is longer than L[i]; -Fa * t0 then pulls the start toward V1.
        var Fa = flong * (spanLength - L[i]);

        // (-Fa*t0) + (Ft*n*fWeight)
        // Don't change fixed endpoints.
        if (!FixedStart[i])
        {
          // Part of -t3 orthogonal to t0 (t0 · n0 = dot - dot = 0); it vanishes when the tangents
          // are parallel.
          var n0 = t0 * dot - t3;
          n0.NormalizeSafe();
          lock (F) F[i] += (ftrans * fWeight) * n0 - Fa * t0;
        }
        // (-Fa*t3) + (Ft*n*fWeight)
        if (!FixedEnd[i])
        {
          var n3 = t3 * dot - t0;
          n3.NormalizeSafe();
          lock (F) F[i + 1] += (ftrans * fWeight) * n3 - Fa * t3;
        }
      });

      // Endpoints in world space have only dynamics along spanes.
      var dtmInv = dt / m;
      // Velocity change is dt / m times the node force. Clamp bounds each component separately
      // against MaxVelocity.
      if (!FixedStart[0])
      {
        // Clamp speed to special maximum.
        VelocitiesStart[0] = Vector3.Clamp(VelocitiesStart[0] + dtmInv * F[0],
          -this.MaxVelocity, this.MaxVelocity);
      }
      if (!FixedEnd[0])
      {
        VelocitiesEnd[0] = Vector3.Clamp(VelocitiesEnd[0] + dtmInv * F[1],
          -this.MaxVelocity, this.MaxVelocity);
      }
      for (long i = 1; i < Size; i++)
      {
        // Ensure alignment, overrides numerical drifts.
        if (!FixedStart[i])
        {
          // Copies the end velocity of segment i - 1, already updated by the previous iteration,
          // so the loop must stay sequential and ascending.
          VelocitiesStart[i] = VelocitiesEnd[i - 1];
        }
        if (!FixedEnd[i])
        {
          VelocitiesEnd[i] = Vector3.Clamp(VelocitiesEnd[i] + dtmInv * F[i + 1],
            -this.MaxVelocity, this.MaxVelocity);
        }
      }
    }

    public override void MoveForward(float dt, float worldFriction = 0.0f)
    {
      // Cache radii.
      var rmax2 = WorldRadius * WorldRadius;

      // Iteration i writes only node i (V0[i], V3[i - 1] and their velocities), so writes never
      // overlap and need no lock. A fixed start also leaves V3[i - 1] untouched.
      System.Threading.Tasks.Parallel.For(0, Size, i =>
      {
        var v0 = VelocitiesStart[i];
        var p0 = V0[i];
        var p3 = V3[i];
        // Don't move fixed endpoints.
        if (!FixedStart[i])
        {
          var u0 = dt * v0;
          // Friction scales velocity by (1 - worldFriction * dt); e.g. 0.5 and 0.1 give 0.95. The
          // position step uses the velocity from before friction.
          v0 = Vector3.Clamp(v0 - worldFriction * u0, -MaxVelocity, MaxVelocity);
          p0 += u0;
          // Past WorldRadius the point is put back on the sphere and the velocity reflected about
          // the normal. Flipping the normal's sign does not change the reflection.
          if (p0.LengthSquared() > rmax2)
          {
            var v0n = Vector3.Normalize(p0);
            p0 = WorldRadius * v0n;
            v0 = Vector3.Reflect(v0, -v0n); // Units = speed.
          }
          V0[i] = p0;
          if (i > 0) V3[i - 1] = p0;  // Link spanes.
          VelocitiesStart[i] = v0;
          if (i > 0) VelocitiesEnd[i - 1] = v0; // Link dynamics.
        }
      });

      // Don't move fixed endpoints.
      if (!FixedEnd[Size - 1])
      {
        // The chain's last node starts no segment, so the loop never moves it; the same rules are
        // applied here.
        var p0 = V0[Size - 1];
        var p3 = V3[Size - 1];
        var v3 = VelocitiesEnd[Size - 1];
        var u3 = dt * v3;
        v3 = Vector3.Clamp(v3 - worldFriction * u3, -MaxVelocity, MaxVelocity);
        p3 += u3;
        if (p3.LengthSquared() > rmax2)
        {
          var v3n = Vector3.Normalize(p3);
          p3 = WorldRadius * v3n;
          v3 = Vector3.Reflect(v3, -v3n);
        }
        V3[Size - 1] = p3;
        VelocitiesEnd[Size - 1] = v3;
      }
      IsUpToDate = false;
    }
  }
}
