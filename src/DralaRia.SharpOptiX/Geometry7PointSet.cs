/*
 * Abstract point-set geometry that stores one position per point, plus optional per-point colors,
 * velocities and fixed flags. Those optional arrays are created lazily at Size length, and a null
 * array means the feature is off. Move, rotate and scale rewrite positions in place using
 * range-partitioned parallel loops over pinned pointers. ApplyTransformation instead fills a
 * separate world-space copy, or aliases Positions when the base reports no transformation.
 * Simulation helpers add forces to velocities, integrate velocities into positions, clamp speeds
 * and bounce points off a sphere. Arrays reach the renderer through PinDataInternal and
 * UploadPointSet, and reach JSON through flat array properties guarded by ShouldSerialize methods.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace DralaRia.SharpOptiX {
  public abstract class Geometry7PointSet : Geometry7, IDescribablePrimitives {
    /// <summary>
    /// World-space positions written by ApplyTransformation; this is either an array owned here or
    /// the very same reference as Positions.
    /// </summary>
    protected Vector3[] _positionsTransformed;
    /// <summary>
    /// Null means constant-color mode, because IsConstantColor tests this field directly; reading
    /// Colors allocates it and so switches the set to per-point colors.
    /// </summary>
    Vector3[] _colors = null;
    /// <summary>
    /// Stays null until Velocities is first read; the MoveForward and force methods read through
    /// the property, so calling them allocates zero velocities.
    /// </summary>
    Vector3[] _velocities = null;
    /// <summary>
    /// Stays null until Fixed is read; while it is null, no point counts as fixed.
    /// </summary>
    bool[] _fixed = null;
    [JsonConverter(typeof(Vector3Converter))]
    public Vector3 MaxVelocity { get; set; } = new Vector3(1000.0f);
    /// <summary>
    /// Radius of the origin-centred sphere that MoveForward keeps points inside.
    /// </summary>
    public float WorldRadius { get; set; } = 10.0f;
    [JsonConverter(typeof(Vector3Converter))]
    public Vector3 ConstantColor { get; set; } = new Vector3(0.94f, 0.94f, 0.94f);

    protected Geometry7PointSet(string name) : base(name) {}

    protected Geometry7PointSet(string name, long size, string mat,
      string displacement = null, string isec = null)
      : base(name, mat, displacement, isec) {
        Size = size;
      }

    /// <summary>
    /// Pins the requested array with a pinned GCHandle so native code can read it, and the handle
    /// keeps it pinned until it is freed. Shape {3, n} describes n points of three floats. All
    /// three color kinds map to Colors, whose getter allocates, so pinning colors on a
    /// constant-color set turns it into a zero-filled per-point set.
    /// </summary>
    protected override GCBuffer PinDataInternal(Buffers kind) {
      switch(kind) {
        case Buffers.Positions:
          return new GCBuffer {
            BufferHandle = GCHandle.Alloc(Positions, GCHandleType.Pinned),
            Shape = new uint[] { 3, (uint)(Positions.Length) },
            Type = DataType.FloatType
          };
        case Buffers.Colors0:
        case Buffers.Colors1:
        case Buffers.Colors:
          return new GCBuffer {
            BufferHandle = GCHandle.Alloc(Colors, GCHandleType.Pinned),
            Shape = new uint[] { 3, (uint)(Colors.Length) },
            Type = DataType.FloatType
          };
        case Buffers.Velocities:
          return new GCBuffer {
            BufferHandle = GCHandle.Alloc(Velocities, GCHandleType.Pinned),
            Shape = new uint[] { 3, (uint)(Velocities.Length) },
            Type = DataType.FloatType
          };
      }

      // Any other buffer kind, for example one named by a subclass, ends here.
      throw new ArgumentException($"Buffer {kind} not available in this geometry.");
    }

    public override long Size { get; protected set; }

    /// <summary>
    /// Replaces every present array with a fresh zeroed one, so old contents are discarded, not
    /// copied. Colors are reallocated only in per-point mode, which keeps constant-color mode. Both
    /// flags are cleared so the next render uploads again.
    /// </summary>
    public virtual void Resize(long size) {
      if (size < 0) {
        throw new ArgumentOutOfRangeException("size", "Size has to be positive.");
      }

      Positions = new Vector3[size];

      if (!IsConstantColor) {
        Colors = new Vector3[size];
      }

      if (HasVelocitiesArray) {
        Velocities = new Vector3[size];
      }

      if (HasFixedArray) {
        Fixed = new bool[size];
      }

      Size = size;
      IsUploaded = false;
      IsUpToDate = false;
    }

    // Sends the given per-primitive arrays and the colors (or the constant color) to the renderer, those the mask names.
    protected bool UploadPointSet(Buffers mask, params (Buffers kind, Array data)[] buffers) {
      // success is combined with &=, so a single failed call makes the whole result false.
      bool success = UploadBuffers(mask, (uint)Size, buffers);
      if(mask.HasAnyFlag(Buffers.Colors)) {
        if(IsConstantColor) {
          success &= Dll7.ApiSetupConstColor(Context, Handle, ConstantColor) == 1;
        } else {
          // In per-point mode the colors array is uploaded and (-1,-1,-1) is passed to the
          // constant-color setup call in place of a color.
          success &= UploadBuffers(Buffers.Colors, (uint)Size, (Buffers.Colors, Colors));
          success &= Dll7.ApiSetupConstColor(Context, Handle, new Vector3(-1)) == 1;
        }
      }
      return success;
    }

    /// <summary>
    /// Computes world-space positions only when the base call reports a transformation.
    /// </summary>
    protected override bool ApplyTransformation() {
      if (base.ApplyTransformation()) {
        // The alias check matters: if the buffer still pointed at Positions, writing transformed
        // values into it would overwrite the source positions.
        if (_positionsTransformed == null || _positionsTransformed.Length != Positions.Length || _positionsTransformed == Positions) {
          _positionsTransformed = new Vector3[Positions.Length];
        }

        Matrix4x4 m = GetGlobalTransformation();

        // Splits [0, n) into chunks so each worker transforms a contiguous range, and no two
        // workers write the same index.
        OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0L, (long)_positionsTransformed.Length);

        unsafe {
          Vector3* dstPtr;
          Vector3* srcPtr;
          // Fixed locals cannot be captured by a lambda, so they are copied into plain pointers.
          // Parallel.ForEach returns only after all ranges finish, so the pins stay in effect for
          // every write.
          fixed(Vector3* dst = _positionsTransformed, src = Positions) {
            dstPtr = dst;
            srcPtr = src;
            Parallel.ForEach(rangePartitioner, (range) => {
              for(long i = range.Item1; i < range.Item2; ++i) {
                dstPtr[i] = Vector3.Transform(srcPtr[i], m);
              }
            });
          }
        }

        return true;
      }

      // With no transformation, the world positions are just Positions, shared and not copied.
      _positionsTransformed = Positions;

      return false;
    }

    public override Vector3 GetPrimitiveCenter(long idx) => Positions[idx];

    public override void MoveBy(Vector3 v) {
      base.MoveBy(v);
      if(Size == 0) {
        return;
      }

      // Size is long, so the long-range partitioner overload is used, and Positions must hold at
      // least Size entries.
      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      unsafe {
        Vector3* posPtr;
        fixed(Vector3* pos = Positions) {
          posPtr = pos;
          Parallel.ForEach(rangePartitioner, (range, loopState) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              posPtr[i] += v;
            }
          });
        }
      }
    }

    /// <summary>
    /// Moves a single point and marks the data stale; idx is checked only by the array bounds.
    /// </summary>
    public override void MoveBy(Vector3 v, long idx) {
      Positions[idx] += v;
      IsUpToDate = false;
    }

    public override void RotateBy(Matrix4x4 m, Vector3 c) {
      base.RotateBy(m, c);
      if(Size == 0) {
        return;
      }

      Matrix4x4 tinv = Matrix4x4.CreateTranslation(-c);
      Matrix4x4 t = Matrix4x4.CreateTranslation(c);
      // System.Numerics uses row vectors, so Transform(p, tinv*m*t) first shifts by -c, then
      // applies m, then shifts back, which rotates about c. Example: c=(1,0,0) with a 90° Z
      // rotation takes p=(2,0,0) to (1,0,0), then (0,1,0), then (1,1,0).
      m = tinv * m * t;
      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      unsafe {
        Vector3* posPtr;
        fixed(Vector3* pos = Positions) {
          posPtr = pos;
          Parallel.ForEach(rangePartitioner, (range) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              posPtr[i] = Vector3.Transform(posPtr[i], m);
            }
          });
        }
      }
    }

    public override void RotateBy(Matrix4x4 m, Vector3 c, long idx) {
      // The same rotation about c as the whole-set overload, done directly for one point.
      Positions[idx] = Vector3.Transform(Positions[idx] - c, m) + c;
      IsUpToDate = false;
    }

    public override void ScaleBy(float s, Vector3 c) {
      base.ScaleBy(s, c);
      // A zero factor returns early, leaving the points unchanged rather than collapsing them onto
      // c. Example: s=2, c=(1,1,1) takes p=(2,1,1) to (3,1,1).
      if(Size == 0 || s == 0.0f)
      {
        return;
      }

      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      unsafe {
        Vector3* posPtr;
        fixed(Vector3* pos = Positions) {
          posPtr = pos;
          Parallel.ForEach(rangePartitioner, (range) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              posPtr[i] = c + s * (posPtr[i] - c);
            }
          });
        }
      }
    }

    public override void ScaleBy(Vector3 s, Vector3 c) {
      base.ScaleBy(s, c);
      // Scaling is per component; for example s=(2,1,1) stretches only along X about c. A vector
      // near zero length is skipped.
      if(Size == 0 || s.LengthSquared() <= float.Epsilon) {
        return;
      }

      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      unsafe {
        Vector3* posPtr;
        fixed(Vector3* pos = Positions) {
          posPtr = pos;
          Parallel.ForEach(rangePartitioner, (range) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              posPtr[i] = c + s * (posPtr[i] - c);
            }
          });
        }
      }
    }

    /// <summary>
    /// One explicit Euler step: each free point moves by dt times its velocity before friction,
    /// then its velocity is damped, clamped to MaxVelocity and reflected at the sphere. Points
    /// whose Fixed flag is set keep both position and velocity.
    /// </summary>
    public unsafe void MoveForward(float dt, float friction = 0.0f) {
      if(Size == 0) {
        return;
      }

      float rmax2 = WorldRadius * WorldRadius;
      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      Vector3* posPtr;
      Vector3* velPtr;
      fixed(Vector3* pos = Positions, vel = Velocities) {
        posPtr = pos;
        velPtr = vel;
        if(HasFixedArray) {
          fixed(bool* fix = Fixed) {
            bool* fixedPtr = fix;
            Parallel.ForEach(rangePartitioner, (range, loopState) => {
              for(long i = range.Item1; i < range.Item2; ++i) {
                if(fixedPtr[i] == false) {
                  Vector3 velocity = velPtr[i];
                  Vector3 displacement = dt * velocity;
                  Vector3 position = posPtr[i] + displacement;
                  // Example: v=(4,0,0), dt=0.5, friction=0.1 gives displacement (2,0,0) and decay
                  // (0.2,0,0), so v becomes (3.8,0,0).
                  Vector3 friction_decay = Vector3.Clamp(friction * displacement, new Vector3(0.0f), velocity);
                  velocity = Vector3.Clamp(velocity - friction_decay, -MaxVelocity, MaxVelocity);
                  // A point that leaves the sphere is put back on its surface along the same
                  // direction, and its velocity is mirrored about the surface normal; the sign of
                  // the normal does not change Reflect. Example: with WorldRadius 10, a position
                  // of (12,0,0) becomes (10,0,0), and v=(4,0,0) becomes (-4,0,0).
                  if(position.LengthSquared() > rmax2) {
                    Vector3 n = Vector3.Normalize(position);
                    position = WorldRadius * n;
                    velocity = Vector3.Reflect(velocity, -n);
                  }

                  posPtr[i] = position;
                  velPtr[i] = velocity;
                }
              }
            });
          }
        } else {
          // Same step as above for sets without a fixed array, where every point moves.
          Parallel.ForEach(rangePartitioner, (range, loopState) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              Vector3 velocity = velPtr[i];
              Vector3 displacement = dt * velocity;
              Vector3 position = posPtr[i] + displacement;
              Vector3 friction_decay = Vector3.Clamp(friction * displacement, new Vector3(0.0f), velocity);
              velocity = Vector3.Clamp(velocity - friction_decay, -MaxVelocity, MaxVelocity);
              if(position.LengthSquared() > rmax2) {
                Vector3 n = Vector3.Normalize(position);
                position = WorldRadius * n;
                velocity = Vector3.Reflect(velocity, -n);
              }

              posPtr[i] = position;
              velPtr[i] = velocity;
            }
          });
        }
      }
      IsUpToDate = false;
    }

    /// <summary>
    /// Adds dt times the field at each point's position to its velocity and clamps the result;
    /// positions are not changed. The field delegate is called from several threads at once.
    /// </summary>
    public unsafe void ApplyForceField(Func<Vector3,Vector3> field, float dt) {
      if(Size == 0) {
        return;
      }

      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      Vector3* posPtr;
      Vector3* velPtr;
      fixed(Vector3* pos = Positions, vel = Velocities) {
        posPtr = pos;
        velPtr = vel;
        if(HasFixedArray) {
          fixed(bool* fix = Fixed) {
            bool* fixedPtr = fix;
            Parallel.ForEach(rangePartitioner, (range, loopState) => {
              for(long i = range.Item1; i < range.Item2; ++i) {
                if(fixedPtr[i] == false) {
                  Vector3 ff = field(posPtr[i]);
                  velPtr[i] = Vector3.Clamp(velPtr[i] + dt * ff, -MaxVelocity, MaxVelocity);
                }
              }
            });
          }
        } else {
          Parallel.ForEach(rangePartitioner, (range, loopState) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              Vector3 ff = field(posPtr[i]);
              velPtr[i] = Vector3.Clamp(velPtr[i] + dt * ff, -MaxVelocity, MaxVelocity);
            }
          });
        }
      }
      IsUpToDate = false;
    }

    /// <summary>
    /// Same as the other overload, but the one parameter array p is passed unchanged to every field
    /// call.
    /// </summary>
    public unsafe void ApplyForceField(Func<Vector3,float[],Vector3> field, float dt, params float[] p) {
      if(Size == 0) {
        return;
      }

      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      Vector3* posPtr;
      Vector3* velPtr;
      fixed(Vector3* pos = Positions, vel = Velocities) {
        posPtr = pos;
        velPtr = vel;
        if(HasFixedArray) {
          fixed(bool* fix = Fixed) {
            bool* fixedPtr = fix;
            Parallel.ForEach(rangePartitioner, (range, loopState) => {
              for(long i = range.Item1; i < range.Item2; ++i) {
                if(fixedPtr[i] == false) {
                  Vector3 ff = field(posPtr[i], p);
                  velPtr[i] = Vector3.Clamp(velPtr[i] + dt * ff, -MaxVelocity, MaxVelocity);
                }
              }
            });
          }
        } else {
          Parallel.ForEach(rangePartitioner, (range, loopState) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              Vector3 ff = field(posPtr[i], p);
              velPtr[i] = Vector3.Clamp(velPtr[i] + dt * ff, -MaxVelocity, MaxVelocity);
            }
          });
        }
      }
      IsUpToDate = false;
    }

    /// <summary>
    /// A uniform force: every free point's velocity gains dt*f and is then clamped per axis.
    /// </summary>
    public unsafe void ApplyForceVector(Vector3 f, float dt) {
      if(Size == 0) {
        return;
      }
      OrderablePartitioner<Tuple<long, long>> rangePartitioner = Partitioner.Create(0, Size);

      Vector3* velPtr;
      fixed(Vector3* vel = Velocities) {
        velPtr = vel;
        if(HasFixedArray) {
          fixed(bool* fix = Fixed) {
            bool* fixedPtr = fix;
            Parallel.ForEach(rangePartitioner, (range, loopState) => {
              for(long i = range.Item1; i < range.Item2; ++i) {
                if(fixedPtr[i] == false) {
                  velPtr[i] = Vector3.Clamp(velPtr[i] + dt * f, -MaxVelocity, MaxVelocity);
                }
              }
            });
          }
        } else {
          Parallel.ForEach(rangePartitioner, (range, loopState) => {
            for(long i = range.Item1; i < range.Item2; ++i) {
              velPtr[i] = Vector3.Clamp(velPtr[i] + dt * f, -MaxVelocity, MaxVelocity);
            }
          });
        }
      }
      IsUpToDate = false;
    }

    [JsonIgnore]
    public override unsafe Vector3 Min {
      get {
        // An empty set reports zero here instead of the float.MaxValue seed.
        if(Size == 0) return new Vector3(0.0f);
        Vector3 result = new Vector3(float.MaxValue);
        fixed(Vector3* posPtr = Positions) {
          for(long i = 0; i < Size; ++i) {
            result = Vector3.Min(result, posPtr[i]);
          }
        }
        return result;
      }
    }

    [JsonIgnore]
    public override unsafe Vector3 Max {
      get {
        // Empty sets give zero; otherwise the result is the per-axis maximum over the first Size
        // positions.
        if(Size == 0) return new Vector3(0.0f);
        Vector3 result = new Vector3(float.MinValue);
        fixed(Vector3* posPtr = Positions) {
          for(long i = 0; i < Size; ++i) {
            result = Vector3.Max(result, posPtr[i]);
          }
        }
        return result;
      }
    }

    [JsonIgnore]
    public override unsafe Vector3 Center {
      get {
        Vector3 result = new Vector3(0.0f);
        if(Size == 0) return result;
        fixed(Vector3* posPtr = Positions) {
          for(long i = 0; i < Size; ++i) {
            result += posPtr[i];
          }
        }
        // The arithmetic mean of the points, not the bounding-box centre. Example: (0,0,0),
        // (1,0,0) and (5,0,0) give (2,0,0), while the box centre is (2.5,0,0).
        return result / Size;
      }
    }

    [JsonIgnore]
    public Vector3[] Colors {
      get {
        if(_colors == null) {
          _colors = new Vector3[Size];
        }
        return _colors;
      }
      private set {
        _colors = value;
      }
    }

    [JsonIgnore]
    public bool IsConstantColor => (_colors == null);

    /// <summary>
    /// Assigning through the private Colors setter puts the set into per-point mode. Size is passed
    /// to the conversion here, while the positions and velocities conversions pass 0.
    /// </summary>
    public float[] ColorArray {
      get => SerializeHelper.ToArray(Colors, true);
      set => Colors = SerializeHelper.Vector3FromArray(value, Size);
    }

    /// <summary>
    /// Per-point colors are written only for a non-empty per-point set, and ConstantColor only in
    /// constant mode, so exactly one of the two is serialized.
    /// </summary>
    public bool ShouldSerializeColorArray() => (Size > 0) && !IsConstantColor;

    public bool ShouldSerializeConstantColor() => IsConstantColor;

    /// <summary>
    /// In constant mode only ConstantColor changes; otherwise each entry is overwritten and
    /// per-point mode is kept.
    /// </summary>
    public unsafe void SetColor(Vector3 c) {
      if(IsConstantColor) {
        ConstantColor = c;
      } else {
        fixed(Vector3* colorsPtr = Colors) {
          for(long i = 0; i < Size; ++i) {
            colorsPtr[i] = c;
          }
        }
      }
      IsUpToDate = false;
    }

    [JsonIgnore]
    public Vector3[] Positions { get; private set; }
    public float[] PositionArray {
      get => SerializeHelper.ToArray(Positions, false);
      // Deserializing positions does not update Size, so Validate is what checks that the two
      // agree.
      set => Positions = SerializeHelper.Vector3FromArray(value, 0);
    }

    [JsonIgnore]
    public Vector3[] Velocities {
      get {
        if(_velocities == null) {
          _velocities = new Vector3[Size];
        }
        return _velocities;
      }
      private set {
        _velocities = value;
      }
    }
    public float[] VelocityArray {
      get => SerializeHelper.ToArray(Velocities, false);
      set => Velocities = SerializeHelper.Vector3FromArray(value, 0);
    }

    /// <summary>
    /// Velocities are written only if allocated and at least one is nonzero. An all-zero array is
    /// omitted, so after a round trip HasVelocitiesArray is false.
    /// </summary>
    public bool ShouldSerializeVelocityArray() {
      if(Size == 0 || _velocities == null) {
        return false;
      }
      for(long i = 0; i < Velocities.Length; ++i) {
        if(Velocities[i].LengthSquared() > 0.0f) {
          return true;
        }
      }
      return false;
    }

    [JsonIgnore]
    public bool HasVelocitiesArray => (_velocities != null);

    [JsonIgnore]
    public bool[] Fixed {
      get {
        if(_fixed == null) {
          _fixed = new bool[Size];
        }
        return _fixed;
      }
      private set {
        _fixed = value;
      }
    }
    public byte[] FixedArray {
      get => SerializeHelper.ToByteArray(Fixed);
      set => Fixed = SerializeHelper.BoolFromArray(value);
    }

    /// <summary>
    /// Likewise the fixed flags are written only if at least one point is fixed.
    /// </summary>
    public bool ShouldSerializeFixedArray() {
      if(Size == 0 || _fixed == null) {
        return false;
      }
      for(long i = 0; i < Fixed.Length; ++i) {
        if(Fixed[i]) {
          return true;
        }
      }
      return false;
    }

    [JsonIgnore]
    public bool HasFixedArray => (_fixed != null);

    protected override void FinalizeDeserialization() {}

    /// <summary>
    /// Every present array must have exactly Size entries, and message stays empty on success.
    /// IsConstantColor is tested first so that checking colors does not allocate them.
    /// </summary>
    protected override bool Validate(out string message) {
      message = string.Empty;
      if(!IsConstantColor && Colors.Length != Size) {
        message = "Colors array size does not match Size.";
        return false;
      }
      if(Positions.Length != Size) {
        message = "Positions array size does not match Size.";
        return false;
      }
      if(HasVelocitiesArray && Velocities.Length != Size) {
        message = "Velocities array size does not match Size.";
        return false;
      }
      if(HasFixedArray && Fixed.Length != Size) {
        message = "Fixed array size does not match Size.";
        return false;
      }
      return true;
    }

    public override string Description() =>
      $"{base.Description()}\nSize:\t{Size}";

    /// <summary>
    /// An out-of-range index returns a text notice instead of throwing; coordinates are rounded to
    /// three decimals.
    /// </summary>
    public virtual string Description(long index) {
      if(index >= 0 && index < Size) {
        return $"Position:\t{Math.Round(Positions[index].X, 3)}, {Math.Round(Positions[index].Y, 3)}, {Math.Round(Positions[index].Z, 3)}";
      }
      return "primitive index out of range";
    }
  }
}
