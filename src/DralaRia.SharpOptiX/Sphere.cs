/*
 * Wraps one sphere geometry: the constructor gets a native geometry handle from the material
 * handles and the bounding-box and intersection program names, and the host keeps position, an
 * orientation frame, two colours, radius and depth. Setters and transforms only change fields and
 * clear IsUpToDate. Update then resends every value through Upload as named geometry variables.
 * The frame of north, west and z is kept perpendicular by projecting each new axis against the
 * other one and recomputing z as their cross product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
  public class Sphere : Geometry
  {
    /// <summary>
    /// Forwards every argument to the constructor, so a failed setup surfaces as the same
    /// ApplicationException.
    /// </summary>
    public static Sphere Create(UInt32 context, string name
      , Dictionary<string, Material> materials
      , string bboxProgram, string isecProgram)
    {
      return new Sphere(context, name, materials, bboxProgram, isecProgram);
    }
    private System.Numerics.Vector3 _position;
    private System.Numerics.Vector3 _foreColor;
    private System.Numerics.Vector3 _deepColor;
    /// <summary>
    /// Stays 0 until Radius or ScaleBy is used, and then Min and Max both equal the position.
    /// </summary>
    private float _radius;
    private float _depth;
    // Right hand
    private Vector3 _z = new Vector3(0.0f, 0.0f, -1.0f);
    /// <summary>
    /// The initial axes agree with _z, because cross(+Y, +X) = -Z.
    /// </summary>
    private Vector3 _north = new Vector3(0.0f, 1.0f, 0.0f);
    private Vector3 _west = new Vector3(1.0f, 0.0f, 0.0f);
    /// <summary>
    /// The dictionary's enumeration order fixes both the Materials name list and the order of
    /// handles passed to the native setup.
    /// </summary>
    public unsafe Sphere(UInt32 context, string name, Dictionary<string, Material> materials
      , string bboxProgram, string isecProgram)
      : base(name)
    {
      this.Context = context;
      this.Materials.Clear();
      // Names and handles are filled in one pass, so index i refers to the same material in
      // Materials and in mats.
      UInt32[] mats = new UInt32[materials.Count];
      int i = 0;
      foreach (var m in materials)
      {
        this.Materials.Add(m.Key);
        mats[i++] = (UInt32)m.Value;
      }
      var sb = new System.Text.StringBuilder(8192);
      // fixed pins the array only for the native call, so the pointer must not outlive it.
      fixed (System.UInt32* pmats = mats)
        this.Handle = Dll.SetupGeometry(context
          , pmats, materials.Count
          , bboxProgram, isecProgram, null, null, 0, sb);
      // A zero handle means setup failed, and any text the native side wrote into sb is added when
      // it holds more than one character.
      if (this.Handle == 0)
      {
        string message = "Sphere construction failed.";
        if (sb.Length > 1)
          message += (System.Environment.NewLine + sb.ToString());
        throw new System.ApplicationException(message);
      }
    }
    /// <summary>
    /// Uses &amp;= rather than &amp;&amp;, so every variable is still sent after an earlier
    /// failure; the result is true only if all eight calls succeed.
    /// </summary>
    public override bool Upload()
    {
      bool res = Dll.SetGeometryFloat3(Context, this.Handle, "sphere_position"
        , _position.X, _position.Y, _position.Z);
      res &= Dll.SetGeometryFloat3(Context, this.Handle, "sphere_north"
        , _north.X, _north.Y, _north.Z);
      res &= Dll.SetGeometryFloat3(Context, this.Handle, "sphere_west"
        , _west.X, _west.Y, _west.Z);
      res &= Dll.SetGeometryFloat3(Context, this.Handle, "sphere_z"
        , _z.X, _z.Y, _z.Z);
      res &= Dll.SetGeometryFloat3(Context, this.Handle, "sphere_fore_color"
        , _foreColor.X, _foreColor.Y, _foreColor.Z);
      res &= Dll.SetGeometryFloat3(Context, this.Handle, "sphere_deep_color"
        , _deepColor.X, _deepColor.Y, _deepColor.Z);
      res &= Dll.SetGeometryFloat(Context, this.Handle, "sphere_radius"
        , _radius, 0);
      res &= Dll.SetGeometryFloat(Context, this.Handle, "sphere_depth"
        , _depth, 1);
      // IsUploaded mirrors the combined result, so one failed variable marks the whole sphere as
      // not uploaded.
      this.IsUploaded = res;
      return res;
    }
    /// <summary>
    /// Ignores mask and updateAccel, and every call resends all variables.
    /// </summary>
    public override bool Update(uint mask, bool updateAccel)
    {
      this.IsUpToDate = this.Upload();
      return this.IsUpToDate;
    }
    #region Properties
    public System.Numerics.Vector3 Position
    {
      get { return _position; }
      set
      {
        _position = value;
        this.IsUpToDate = false;
      }
    }
    /// <summary>
    /// Removes the part of value along West, then normalizes. Example: west (1,0,0), value (1,1,0)
    /// gives north (0,1,0) and z (0,0,-1). A value parallel to West leaves a zero vector, which
    /// normalizes to NaN components.
    /// </summary>
    public System.Numerics.Vector3 North
    {
      get { return _north; }
      set
      {
        _north = Vector3.Normalize(
          value - _west * Vector3.Dot(_west, value)
          );
        _z = Vector3.Normalize(
          Vector3.Cross(_north, _west)
          );
        this.IsUpToDate = false;
      }
    }
    /// <summary>
    /// Mirrors North, but projects against the current North, so North keeps its direction and only
    /// West and z change.
    /// </summary>
    public System.Numerics.Vector3 West
    {
      get { return _west; }
      set
      {
        _west = Vector3.Normalize(
          value - _north * Vector3.Dot(_north, value)
          );
        _z = Vector3.Normalize(
          Vector3.Cross(_north, _west)
          );
        this.IsUpToDate = false;
      }
    }
    public System.Numerics.Vector3 ForeColor
    {
      get { return _foreColor; }
      set
      {
        _foreColor = value;
        this.IsUpToDate = false;
      }
    }
    public System.Numerics.Vector3 DeepColor
    {
      get { return _deepColor; }
      set
      {
        _deepColor = value;
        this.IsUpToDate = false;
      }
    }
    public float Radius
    {
      get { return _radius; }
      set
      {
        // Clamps to the smallest positive float, so 0 or -2 becomes a tiny positive radius.
        _radius = Math.Max(Single.Epsilon, value);
        this.IsUpToDate = false;
      }
    }
    public float Depth
    {
      get { return _depth; }
      set
      {
        // Clamps to [0, 1]: 1.5 becomes 1 and -0.2 becomes 0.
        _depth = Math.Min(1.0f, Math.Max(0.0f, value));
        this.IsUpToDate = false;
      }
    }
    /// <summary>
    /// Expects a unit normal, because Asin returns NaN outside [-1, 1]. Normal (0,1,0) gives v = 0,
    /// and (0,-1,0) gives v = 1. Normal (1,0,0) gives u = 0.5, and (-1,0,0) gives u = 1.
    /// </summary>
    public static Vector2 Uv(Vector3 normal)
    {
      float v = (float)(0.5 - Math.Asin(normal.Y) / Math.PI);
      float u = (float)(0.5 + Math.Atan2(normal.Z, normal.X) / (2.0 * Math.PI));
      return new Vector2(u, v);
    }
    #endregion
    #region Geometry implementations
    public override System.Numerics.Vector3 Center
    {
      get { return _position; }
    }
    /// <summary>
    /// Min and Max form the axis-aligned box position ± radius on every axis.
    /// </summary>
    public override System.Numerics.Vector3 Min
    {
      get { return _position - new Vector3(this._radius); }
    }
    public override System.Numerics.Vector3 Max
    {
      get { return _position + new Vector3(this._radius); }
    }
    /// <summary>
    /// A sphere is a single primitive, so Size is fixed at 1 and its setter throws.
    /// </summary>
    public override long Size
    {
      get { return 1; }
      protected set
      {
        throw new NotImplementedException();
      }
    }
    /// <summary>
    /// The index is ignored because there is only one primitive.
    /// </summary>
    public override System.Numerics.Vector3 GetCenter(long idx)
    {
      return this.Position;
    }
    public override void MoveBy(System.Numerics.Vector3 v)
    {
      this._position += v;
      this.IsUpToDate = false;
    }
    public override void MoveBy(System.Numerics.Vector3 v, long idx)
    {
      this.MoveBy(v);
    }
    /// <summary>
    /// Vector3.Transform also applies the matrix's translation, so only pure rotations keep north
    /// and west as unit axes, and only z is renormalized.
    /// </summary>
    public override void RotateBy(System.Numerics.Matrix4x4 m)
    {
      this._north = Vector3.Transform(this._north, m);
      this._west = Vector3.Transform(this._west, m);
      this._z = Vector3.Normalize(
          Vector3.Cross(_north, _west)
          );
      this.IsUpToDate = false;
    }
    public override void RotateBy(System.Numerics.Matrix4x4 m, long idx)
    {
      this.RotateBy(m);
    }
    public override void RotateBy(System.Numerics.Matrix4x4 m, System.Numerics.Vector3 c)
    {
      throw new NotImplementedException();
    }
    public override void RotateBy(System.Numerics.Matrix4x4 m, System.Numerics.Vector3 c, long idx)
    {
      throw new NotImplementedException();
    }
    /// <summary>
    /// Multiplies the field directly, so the Single.Epsilon floor of the Radius setter does not
    /// apply.
    /// </summary>
    public override void ScaleBy(float s)
    {
      this._radius *= s;
      this.IsUpToDate = false;
    }
    public override void ScaleBy(float s, long idx)
    {
      this.ScaleBy(s);
    }
    #endregion
    #region Serialization helpers clash with Handle management!
    /// <summary>
    /// These serialization hooks throw, so a Sphere cannot be rebuilt through them.
    /// </summary>
    public override bool Register(uint context, Dictionary<string, Material> materials)
    {
      throw new NotImplementedException();
    }
    protected override void FinalizeDeserialization()
    {
      throw new NotImplementedException();
    }
    protected override bool Validate(out string message)
    {
      throw new NotImplementedException();
    }
    #endregion
  }
}
