/*
 * Forms the base of a scene geometry node: it keeps a context and handle, the names of its
 * material, displacement texture and intersection program, and flags for whether its data was
 * uploaded and is current. Subclasses supply the data, its buffer slots and the upload; the
 * helpers here pin managed arrays and pass their addresses to Dll7 calls, sending every buffer or
 * only those a Buffers mask names. Nodes form a tree through Parent and Children: bounds, centers,
 * move, rotate and scale recurse down it, while global rotation and transformation are composed up
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    #region Geometry7

    /// <summary>
    /// Abstract geometry node serialized with Json.NET; runtime state such as handles, flags and
    /// tree links is marked JsonIgnore.
    /// </summary>
    public abstract class Geometry7 : IDescribable, IDisposable
    {
        /// <summary>
        /// Per buffer kind, the pinned buffer and how many PinData calls still await an UnpinData;
        /// created on the first PinData and emptied by Dispose.
        /// </summary>
        private Dictionary<Buffers, GCBufferDescr> _pinRefCounters = null;

        protected Geometry7(string name)
        {
            Name = name;
        }

        protected Geometry7(string name, string material, string displacementTexture=null, string isecProgram=null)
        {
            Name = name;
            Material = material;
            DisplacementTexture = displacementTexture;
            ISecProgram = isecProgram;
        }

        #region Basic properties

        public GeometryType Type { get; protected set; }

        public string Name { get; private set; }

        public string Material { get; private set; }
        /// <summary>
        /// Returns false without a context and true at once when m is already the material, before
        /// any lookup; a name missing from materials throws, and Material changes only when the
        /// Dll7 call returns 1.
        /// </summary>
        public bool SetMaterial(string m, Dictionary<string, Material7> materials)
        {
            if (Context == 0)
                return false;

            if (Material == m)
                return true;

            if (materials.TryGetValue(m, out Material7 mat))
            {
                if (Dll7.ApiSetupGeometryMaterial(Context, Handle, mat) == 1)
                {
                    Material = m;
                    return true;
                }
            }
            else
                throw new ApplicationException($"Material {m} not found.");

            return false;
        }

        public string ISecProgram { get; private set; }

        /// <summary>
        /// Json.NET calls ShouldSerialize methods by name, so ISecProgram is written only when
        /// non-empty; DisplacementTexture below works the same way.
        /// </summary>
        public bool ShouldSerializeISecProgram()
        {
            return !String.IsNullOrEmpty(ISecProgram);
        }

        public string DisplacementTexture { get; private set; }

        public bool ShouldSerializeDisplacementTexture()
        {
            return !String.IsNullOrEmpty(DisplacementTexture);
        }

        /// <summary>
        /// Only an RT_FORMAT_FLOAT texture is accepted and a missing name throws. The name is
        /// stored before the Dll7 call, so it stays set whatever the call returns.
        /// </summary>
        public bool SetDisplacementTexture(string tname, Dictionary<string, Texture7> textures)
        {
            if (textures.TryGetValue(tname, out var texture))
            {
                if (texture.Format != RTformat.RT_FORMAT_FLOAT)
                    throw new ApplicationException("Displacement texture should be grayscale.");

                // Registers the texture with this geometry's context when it is not registered
                // there yet, before its handle is passed on.
                if (!texture.IsRegistered(Context))
                    texture.Register(Context);

                DisplacementTexture = tname;
                return Dll7.ApiSetupDisplacementTexture(Context, Handle, texture.Handle) == 1;
            }

            throw new ApplicationException("Displacement texture not found.");
        }

        #endregion

        #region Global handle

        [JsonIgnore]
        public uint Context { get; protected set; }
        [JsonIgnore]
        public uint Handle { get; protected set; }

        /// <summary>
        /// Lets a geometry stand where a uint handle is expected; converting a null geometry throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator uint(Geometry7 g)
        {
            return g.Handle;
        }

        public uint ToUInt32()
        {
            return this.Handle;
        }

        #endregion

        #region InitCheck

        [JsonIgnore]
        public virtual bool IsInitialized => true;

        #endregion

        #region Dirty flags

        [JsonIgnore]
        public bool IsUpToDate { get; protected set; }

        /// <summary>
        /// Only direct children are marked: the loop sets their field instead of calling
        /// TagOutdated, so grandchildren keep their flags.
        /// </summary>
        public void TagOutdated(bool tagChildren=true)
        {
            IsUpToDate = false;

            if (tagChildren)
            {
                foreach (var child in Children)
                    child.IsUpToDate = false;
            }
        }
        #endregion

        #region Geometry data upload

        [JsonIgnore]
        public bool IsUploaded { get; protected set; }

        public abstract bool Update(uint mask, bool updateAccel);
        public abstract bool Upload();

        /// <summary>
        /// Upload of a geometry whose send(mask) sends the buffers the mask names: sends all of them.
        /// </summary>
        protected bool UploadAll(Func<Buffers, bool> send)
        {
            if (!IsInitialized)
                return false;

            // Casting uint.MaxValue sets every bit, so the mask names every buffer kind.
            IsUploaded = send((Buffers)uint.MaxValue);
            IsUpToDate = IsUploaded;
            return IsUploaded;
        }

        /// <summary>
        /// Update of a geometry whose send(mask) sends the buffers the mask names: sends those of the
        /// <see cref="Buffers"/> mask, or all of them if the geometry was not uploaded yet. The renderer's
        /// upload takes no acceleration flag: a buffer the primitives are built from (positions, radii,
        /// vectors, control points, edges) is what tells it to rebuild the acceleration structure; colors alone do not.
        /// </summary>
        protected bool UpdateMasked(uint mask, Func<Buffers, bool> send)
        {
            // Before the first upload the mask is ignored and everything is sent.
            if (!IsUploaded)
                return Upload();

            IsUpToDate = send((Buffers)mask);
            return IsUpToDate;
        }

        /// <summary>
        /// Sends to the renderer the arrays whose kind the mask names, each into the buffer
        /// <see cref="BufferIndex"/> gives for its kind; each array holds count elements.
        /// </summary>
        protected unsafe bool UploadBuffers(Buffers mask, uint count, params (Buffers kind, Array data)[] buffers)
        {
            // With no array selected, nothing is pinned or sent and the result is true.
            var sent = buffers.Where(b => mask.HasAnyFlag(b.kind)).ToArray();
            if (sent.Length == 0)
                return true;

            var handles = new GCHandle[sent.Length];
            var uses = new uint[sent.Length];
            var sources = new void*[sent.Length];
            var log = new StringBuilder(256);

            try
            {
                for (int i = 0; i < sent.Length; i++)
                {
                    // Pinning keeps each array in place while its address is with the Dll7 call;
                    // the finally block frees only handles already allocated, so an exception
                    // partway through releases exactly the pins made so far.
                    handles[i] = GCHandle.Alloc(sent[i].data, GCHandleType.Pinned);
                    uses[i] = (uint)BufferIndex(sent[i].kind);
                    sources[i] = handles[i].AddrOfPinnedObject().ToPointer();
                }

                fixed (uint* usesPtr = uses)
                fixed (void** sourcesPtr = sources)
                {
                    return Dll7.ApiUploadGeometryBuffers(Context, Handle, count, usesPtr, sourcesPtr, (uint)sent.Length, log) == 1;
                }
            }
            finally
            {
                foreach (var h in handles)
                {
                    if (h.IsAllocated)
                        h.Free();
                }
            }
        }

        /// <summary>
        /// data, type and isGpu are read by the same index, so type and isGpu need at least
        /// data.Count entries; nPrimitives becomes the element count. A null or empty list returns
        /// true with nothing sent, and before the first upload Upload runs instead and the raw
        /// pointers are ignored.
        /// </summary>
        public unsafe bool UpdateRawData(List<IntPtr> data, List<Buffers> type, List<bool> isGpu, int nPrimitives)
        {
            if (data == null || data.Count == 0)
                return true;

            if (!IsUploaded)
                return Upload();

            uint n = (uint)data.Count;
            var dataP = new void*[n];
            var bufIdx = new uint[n];
            var isGPU = new bool[n];

            for (int i = 0; i < n; i++)
            {
                dataP[i] = data[i].ToPointer();
                bufIdx[i] = (uint)BufferIndex(type[i]);
                isGPU[i] = isGpu[i];
                // Each kind's bits are ORed into GpuDataModified before the call, whatever it
                // returns; nothing here clears them.
                GpuDataModified |= (uint)type[i];
            }

            var errMsg = new StringBuilder(256);
            bool result;

            fixed(void** dataPtr = dataP)
            {
                fixed (uint* bufIdxPtr = bufIdx)
                {
                    fixed (bool* isGpuPtr = isGPU)
                    {
                        result = Dll7.ApiUploadGeometryBuffersFromAnySrc(
                            Context,
                            Handle,
                            (uint)nPrimitives,
                            bufIdxPtr,
                            dataPtr,
                            isGpuPtr,
                            n,
                            errMsg)
                        == 1;
                    }
                }
            }

            return result;
        }

        [JsonIgnore]
        public uint GpuDataModified { get; protected set; }

        /// <summary>
        /// The first pin of a kind takes the buffer from PinDataInternal, also pins its Shape and
        /// sets the count to 1; later pins only raise the count and return the same GCBuffer.
        /// UnpinData frees BufferHandle, so PinDataInternal must return one that is allocated.
        /// </summary>
        public GCBuffer PinData(Buffers kind)
        {
            if (_pinRefCounters==null)
                _pinRefCounters = new Dictionary<Buffers, GCBufferDescr>(4);

            if (_pinRefCounters.ContainsKey(kind))
            {
                var r = _pinRefCounters[kind];
                r.count++;
                _pinRefCounters[kind] = r;
            }
            else
            {
                var b = new GCBufferDescr(PinDataInternal(kind), 1);

                b.b.ShapeHandle = GCHandle.Alloc(b.b.Shape, GCHandleType.Pinned);
                _pinRefCounters[kind] = b;
            }

            return _pinRefCounters[kind].b; 
        }

        /// <summary>
        /// Returns false for a kind not pinned. After two PinData calls, the first UnpinData leaves
        /// a count of 1 and keeps the pin; the second frees both handles and removes the entry.
        /// </summary>
        public bool UnpinData(Buffers kind)
        {
            if (_pinRefCounters==null)
                return false;

            if (_pinRefCounters.ContainsKey(kind))
            {
                var r = _pinRefCounters[kind];
                r.count--;

                if (r.count == 0)
                {
                    var b = _pinRefCounters[kind];

                    _pinRefCounters.Remove(kind);
                    b.b.BufferHandle.Free();
                    b.b.ShapeHandle.Free();

                    return true;
                }

                _pinRefCounters[kind] = r;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs after Json.NET fills the object: the subclass completes its state, then a failed
        /// Validate throws ApplicationException with its message, aborting the load.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            //---[ context (globals) independent stuff + checks ]

            FinalizeDeserialization();

            if (!Validate(out string message))
                throw new ApplicationException(message);
        }

        /// <summary>
        /// Maps a buffer kind to the slot number that UploadBuffers and UpdateRawData pass to the
        /// Dll7 calls.
        /// </summary>
        public abstract GeometryBufferIndex BufferIndex(Buffers b);

        public abstract bool SyncToGpuData();
        protected abstract GCBuffer PinDataInternal(Buffers kind);

        #endregion

        #region Register/Unregister for geometry objects/data (not unexistent rays)

        public abstract bool Register(uint context, Dictionary<string, Material7> materials, Dictionary<string, Texture7> textures);
        public bool IsRegistered(uint context)
        {
            return Context == context;
        }

        protected abstract void FinalizeDeserialization();

        protected abstract bool Validate(out string message);

        #endregion

        #region Statistics

        [JsonIgnore]
        public abstract Vector3 Center { get; }

        /// <summary>
        /// Size-weighted mean over the whole subtree. Example: Size 2 at (0,0,0) with one leaf
        /// child of Size 1 at (3,0,0) gives r = (3,0,0), w = 3, result (1,0,0). A total Size of
        /// zero gives non-finite components.
        /// </summary>
        [JsonIgnore]
        public Vector3 GroupCenter
        {
            get
            {
                var r = (float)Size * Center;
                var w = Size;       

                foreach (var child in Children)
                {
                    r += (float)child.Size * child.GroupCenter;
                    w += child.Size;
                }

                return (1.0f / w) * r;
            }
        }

        [JsonIgnore]
        public abstract Vector3 Min { get; }

        /// <summary>
        /// Componentwise minimum of Min over the whole subtree by recursion through GroupMin;
        /// GroupMax below does the same with maxima.
        /// </summary>
        [JsonIgnore]
        public Vector3 GroupMin
        {
            get
            {
                Vector3 r = Min;

                foreach (var child in Children)
                    r = Vector3.Min(r, child.GroupMin);

                return r;
            }
        }

        [JsonIgnore]
        public abstract Vector3 Max { get; }

        [JsonIgnore]
        public Vector3 GroupMax
        {
            get
            {
                Vector3 r = Max;

                foreach (var child in Children)
                    r = Vector3.Max(r, child.GroupMax);

                return r;
            }
        }

        public abstract long Size { get; protected set; }

        #endregion

        #region Structure

        /// <summary>
        /// Setting Parent does not add the node to that parent's Children, and adding to Children
        /// does not set Parent.
        /// </summary>
        [JsonIgnore]
        public Geometry7 Parent { get; set; }

        [JsonIgnore]
        public List<Geometry7> Children { get; } = new List<Geometry7>(4);

        #endregion

        #region Position/Rotation/Scale

        [JsonIgnore]
        public Vector3 Origin { get; set; } = new Vector3(0f);

        [JsonIgnore]
        public Matrix4x4 Rotation { get; set; } = Matrix4x4.Identity;

        [JsonIgnore]
        public bool IsThisRotated { get; set; } = false;

        /// <summary>
        /// True when this node or any ancestor up to the root has its own rotation flag set.
        /// </summary>
        [JsonIgnore]
        public bool IsAnyRotated
        {
            get
            {
                var n = this;

                do
                {
                    if (n.IsThisRotated)
                        return true;

                    n = n.Parent;
                } while (n != null);

                return false;
            }
        }

        /// <summary>
        /// Without a parent, Rotation is returned even if IsThisRotated is false. Otherwise only
        /// flagged nodes count, multiplied from the root end: [self, parent, root] gives self *
        /// parent * root, so with row vectors self's rotation applies first.
        /// </summary>
        public Matrix4x4 GetGlobalRotation()
        {
            if (Parent == null)
                return Rotation;

            Matrix4x4 r = Matrix4x4.Identity;
            var mm = new List<Matrix4x4>(4);

            for (var n = this; n != null; n = n.Parent)
            {
                if (n.IsThisRotated)
                    mm.Add(n.Rotation);
            }

            for (int i = mm.Count - 1; i >= 0; i--) 
                r = mm[i] * r;

            return r;
        }

        protected virtual bool ApplyRotation()
        {
            return IsAnyRotated;
        }

        [JsonIgnore]
        public Matrix4x4 Transformation { get; set; } = Matrix4x4.Identity;

        [JsonIgnore]
        public bool IsThisTransformed { get; set; } = false;

        [JsonIgnore]
        public bool IsAnyTransformed
        {
            get
            {
                var n = this;

                do
                {
                    if (n.IsThisTransformed)
                        return true;

                    n = n.Parent;
                } while (n != null);

                return false;
            }
        }

        public Matrix4x4 GetGlobalTransformation()
        {
            if (Parent == null)
                return Transformation;

            Matrix4x4 r = Matrix4x4.Identity;
            var mm = new List<Matrix4x4>(4);

            for (var n = this; n != null; n = n.Parent)
            {
                if (n.IsThisTransformed)
                    mm.Add(n.Transformation);
            }

            for (int i = mm.Count - 1; i >= 0; i--) 
                r = mm[i] * r;

            return r;
        }

        protected virtual bool ApplyTransformation()
        {
            return IsAnyTransformed;
        }

        /// <summary>
        /// Both flags are set because every caller changes Transformation and Rotation together.
        /// </summary>
        private void Invalidate()
        {
            IsThisTransformed = true;
            IsThisRotated = true;
            IsUpToDate = false;
        }

        /// <summary>
        /// Divides each upper-left column by its length, clears the translation row and fourth
        /// column and sets M44 to 1. Example: uniform scale 2 then translation (5,0,0) has columns
        /// of length 2 and M41 = 5, and yields the identity.
        /// </summary>
        private static Matrix4x4 GetRotation(Matrix4x4 m)
        {
            /*
              M = R * T
              M - transformation matrix (m)
              T - translation matrix
              R - T^-1 * M = rotation matrix (r)
            */

            // Get column vector lengths.

            float x0 = 1.0f / (new Vector3(m.M11, m.M21, m.M31)).Length();
            float x1 = 1.0f / (new Vector3(m.M12, m.M22, m.M32)).Length();
            float x2 = 1.0f / (new Vector3(m.M13, m.M23, m.M33)).Length();

            Matrix4x4 r = m;

            r.M11 *= x0; r.M21 *= x0; r.M31 *= x0; r.M41 = 0.0f;
            r.M12 *= x1; r.M22 *= x1; r.M32 *= x1; r.M42 = 0.0f;
            r.M13 *= x2; r.M23 *= x2; r.M33 *= x2; r.M43 = 0.0f;

            r.M14 = 0.0f;
            r.M24 = 0.0f;
            r.M34 = 0.0f;
            r.M44 = 1.0f;

            return r;
        }

        public void AddTransformation(Matrix4x4 m)
        {
            // Post-multiplying makes m act after the existing transformation for row vectors;
            // Rotation gains only the part GetRotation extracts from m.
            Transformation *= m;
            Rotation *= GetRotation(m);

            Invalidate();
        }

        public void SetTransformation(Matrix4x4 m)
        {
            Transformation = m;
            Rotation = GetRotation(m);

            Invalidate();
        }

        public void AddRotation(Vector3 r)
        {
            AddRotation(r, Origin);
        }

        /// <summary>
        /// Angles are radians, with r.Y as yaw, r.X as pitch and r.Z as roll. t * rot * tt moves c
        /// to the origin, rotates and moves back, so points turn about c; Rotation gets rot alone.
        /// </summary>
        public void AddRotation(Vector3 r, Vector3 c)
        {
            Matrix4x4 t, rot, tt;

            t = Matrix4x4.CreateTranslation(-c);
            rot = Matrix4x4.CreateFromYawPitchRoll(r.Y, r.X, r.Z);
            tt = Matrix4x4.CreateTranslation(c);

            Transformation *= t * rot * tt;
            Rotation *= rot;

            Invalidate();
        }

        public void SetRotation(Vector3 r)
        {
            SetRotation(r, Origin);
        }

        public void SetRotation(Vector3 r, Vector3 c)
        {
            Matrix4x4 t, rot, tt;

            t = Matrix4x4.CreateTranslation(-c);
            rot = Matrix4x4.CreateFromYawPitchRoll(r.Y, r.X, r.Z);
            tt = Matrix4x4.CreateTranslation(c);

            // Replaces any earlier transformation, including translations, with this rotation
            // about c.
            Transformation = t * rot * tt;
            Rotation = rot;

            Invalidate();
        }

        public virtual void MoveBy(Vector3 v)
        {
            Origin += v;

            foreach (var ch in Children)
                ch.MoveBy(v);

            IsUpToDate = false;
        }

        public void RotateBy(Matrix4x4 m)
        {
            // The pivot is computed once and passed down, so every child turns about the same
            // point rather than its own center.
            RotateBy(m, GroupCenter);
        }

        public void RotateBy(Matrix4x4 m, long idx) 
        {
            // Pivots on the center of primitive idx and passes idx on to the abstract overload.
            RotateBy(m, GetPrimitiveCenter(idx), idx); 
        }

        public virtual void RotateBy(Matrix4x4 m, Vector3 c)
        {
            // Origin turns about c: shifted so c is at zero, transformed by m, shifted back.
            Origin = Vector3.Transform(Origin - c, m) + c;

            foreach (var ch in Children)
                ch.RotateBy(m, c);

            IsUpToDate = false;
        }  

        public virtual void ScaleBy(float s)
        {
            ScaleBy(s, GroupCenter);
        }

        public virtual void ScaleBy(float s, long idx)
        {
            ScaleBy(s, GetPrimitiveCenter(idx), idx);
        }

        public virtual void ScaleBy(float s, Vector3 c)
        {
            // Example: Origin (3,0,0), pivot (1,0,0) and s = 2 give 2 * (2,0,0) + (1,0,0) =
            // (5,0,0).
            Origin = s * (Origin - c) + c;

            foreach (var ch in Children)
                ch.ScaleBy(s, c);

            IsUpToDate = false;
        }

        public virtual void ScaleBy(Vector3 s)
        {
            ScaleBy(s, GroupCenter);
        }

        public virtual void ScaleBy(Vector3 s, long idx)
        {
            ScaleBy(s, GetPrimitiveCenter(idx), idx);
        }

        public virtual void ScaleBy(Vector3 s, Vector3 c)
        {
            Origin = s * (Origin - c) + c;

            foreach (var ch in Children)
                ch.ScaleBy(s, c);

            IsUpToDate = false;
        }

        public abstract Vector3 GetPrimitiveCenter(long idx);

        public abstract void MoveBy(Vector3 v, long idx);

        public abstract void RotateBy(Matrix4x4 m, Vector3 c, long idx);

        public abstract void ScaleBy(float s, Vector3 c, long idx);
        public abstract void ScaleBy(Vector3 s, Vector3 c, long idx);

        #endregion

        #region Description

        public virtual string Description()
        {
            // Reports this node's own center and bounds, not the group's, each component rounded
            // to three decimals.
            Vector3 center = Center, min = Min, max = Max;

            return $"Center:\t{Math.Round(center.X, 3)}, {Math.Round(center.Y, 3)}, {Math.Round(center.Z, 3)}\nMin:\t{Math.Round(min.X, 3)}, {Math.Round(min.Y, 3)}, {Math.Round(min.Z, 3)}\nMax:\t{Math.Round(max.X, 3)}, {Math.Round(max.Y, 3)}, {Math.Round(max.Z, 3)}";
        }

        #endregion

        public void Dispose()
        {
            // Without a context nothing is released.
            if (Context != 0)
            {
                if (_pinRefCounters!=null)
                {
                    // Each UnpinData lowers a kind's count by one, so the loop runs until every
                    // pin is released whatever its count, before the geometry is deleted.
                    while (_pinRefCounters.Count > 0)
                        UnpinData(_pinRefCounters.First().Key);
                }
                   
                Dll7.ApiDeleteGeometry(Context, Handle);
            }
        }
    }
    #endregion
}
