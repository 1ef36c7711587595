/*
 * Abstract base for scene geometry that is mirrored into native memory through Dll calls keyed by
 * Context and Handle, which subclasses set. Named textures are kept in two dictionaries, one per
 * geometry and one per instance. UploadTextures can push them again and Json.NET can serialize
 * them, omitting an empty dictionary. Texture setters send data to the native side first and
 * record the texture only when that succeeds. After deserialization the subclass finalizes, then
 * validates, and a failed validation throws. Dispose deletes the native geometry when a context
 * was assigned.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.Serialization;

namespace DralaRia.SharpOptiX
{
    public abstract class Geometry : IDescribable, IDisposable
    {
        protected Geometry(string name)
        {
            Name = name;
        }

        /// <summary>
        /// bbox and isec are kept as the bounding-box and intersection program names; the
        /// single-argument constructor leaves both null.
        /// </summary>
        protected Geometry(string name, string bbox, string isec)
        {
            Name = name;
            BBoxProgram = bbox;
            ISecProgram = isec;
        }

        public GeometryType Type { get; protected set; }

        public string Name { get; private set; }

        public string ISecProgram { get; private set; }
        public string BBoxProgram { get; private set; }

        public List<string> Materials { get; private set; } = new List<string>(2);

        [JsonProperty(ItemConverterType = typeof(TextureConverter))]
        public Dictionary<string, Texture> GeomTextures { get; private set; } = new Dictionary<string, Texture>(2);

        /// <summary>
        /// Json.NET calls a ShouldSerialize method by property name and leaves GeomTextures out
        /// when this returns false, that is when it is empty. InstTextures is handled the same way
        /// below.
        /// </summary>
        public bool ShouldSerializeGeomTextures() { return GeomTextures.Count > 0; }

        [JsonProperty(ItemConverterType = typeof(TextureConverter))]
        public Dictionary<string, Texture> InstTextures { get; private set; } = new Dictionary<string, Texture>(2);

        public bool ShouldSerializeInstTextures() { return InstTextures.Count > 0; }

        [JsonIgnore] public uint Context { get; protected set; }
        [JsonIgnore] public uint Handle { get; protected set; }

        /// <summary>
        /// Lets a Geometry be passed where a native handle is expected.
        /// </summary>
        public static implicit operator uint(Geometry g)
        {
            return g.Handle;
        }

        /// <summary>
        /// The base always reports initialized; subclasses can override this.
        /// </summary>
        [JsonIgnore] public virtual bool IsInitialized { get { return true; } }
        [JsonIgnore] public bool IsUpToDate { get; protected set; }

        /// <summary>
        /// Only clears the flag; setting it back to true is left to subclasses through the
        /// protected setter.
        /// </summary>
        public void TagOutdated() { IsUpToDate = false; }

        [JsonIgnore] public bool IsUploaded { get; protected set; }

        [JsonIgnore]
        public abstract Vector3 Center { get; }
        [JsonIgnore]
        public abstract Vector3 Min { get; }
        [JsonIgnore]
        public abstract Vector3 Max { get; }
        public abstract long Size { get; protected set; }

        public abstract Vector3 GetCenter(long idx);

        public abstract void MoveBy(Vector3 v);
        public abstract void MoveBy(Vector3 v, long idx);

        public abstract void RotateBy(Matrix4x4 m);
        public abstract void RotateBy(Matrix4x4 m, long idx);
        public abstract void RotateBy(Matrix4x4 m, Vector3 c);
        public abstract void RotateBy(Matrix4x4 m, Vector3 c, long idx);
        public abstract void ScaleBy(float s);
        public abstract void ScaleBy(float s, long idx);

        /// <summary>
        /// Json.NET calls this after filling the properties. The subclass finalizes first so
        /// Validate sees the completed object, and the validation message becomes the exception
        /// text.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            FinalizeDeserialization();

            if (!Validate(out string message))
            {
                throw new ApplicationException(message);
            }
        }

        public abstract bool Update(uint mask, bool updateAccel);
        public abstract bool Upload();
        public abstract bool Register(uint context, Dictionary<string, Material> materials);
        /// <summary>
        /// Pushes every stored texture to the native side again under its dictionary key. Each
        /// lambda receives a pointer that is cast to byte* for the native call. The per-texture
        /// results are ignored.
        /// </summary>
        public unsafe void UploadTextures()
        {
            foreach (var t in GeomTextures)
            {
                var tex = t.Value;
                tex.ApplyToFixed(ptr => Dll.SetGeometryTexture(Context, Handle, t.Key, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
            }
            foreach (var t in InstTextures)
            {
                var tex = t.Value;
                tex.ApplyToFixed(ptr => Dll.SetGeometryInstanceTexture(Context, Handle, t.Key, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
            }
        }

        /// <summary>
        /// Pushes first and then stores the texture under name, replacing any earlier entry. The
        /// typed overloads below wrap their data in a Texture and end here.
        /// </summary>
        public unsafe bool SetGeomTexture(string name, Texture tex)
        {
            bool ret = tex.ApplyToFixed(ptr => Dll.SetGeometryTexture(Context, Handle, name, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
            if (ret)
            {
                GeomTextures[name] = tex;
            }
            return ret;
        }

        public bool SetGeomTexture(string name, string srcFileName, RTformat format)
        {
            return SetGeomTexture(name, Texture.Create(srcFileName, format));
        }

        public bool SetGeomTexture(string name, float[] texData, int width, int height)
        {
            return SetGeomTexture(name, new TextureGray(texData, width, height));
        }

        public bool SetGeomTexture(string name, Vector2[] texData, int width, int height)
        {
            return SetGeomTexture(name, new TextureUV(texData, width, height));
        }

        public bool SetGeomTexture(string name, Vector4[] texData, int width, int height)
        {
            return SetGeomTexture(name, new TextureRGBA(texData, width, height));
        }

        /// <summary>
        /// The element size in bytes follows from the format: 4 for FLOAT, 8 for FLOAT2, 16 for
        /// FLOAT4. Any other format throws before a native call is made.
        /// </summary>
        public unsafe bool SetGeomTexture(string name, IntPtr data_ptr, int width, int height,
                                      RTformat format, bool keepHostCopy = true)
        {
            int elementSize;
            switch (format)
            {
                case RTformat.RT_FORMAT_FLOAT: elementSize = sizeof(float); break;
                case RTformat.RT_FORMAT_FLOAT2: elementSize = sizeof(Vector2); break;
                case RTformat.RT_FORMAT_FLOAT4: elementSize = sizeof(Vector4); break;
                default: throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString())); ;
            }

            bool ret = false;
            ret = Dll.SetGeometryTexture(Context, Handle, name, format, (byte*)data_ptr, (uint)width, (uint)height);
            if (ret)
            {
                // Element count is computed as long so that width times height beyond int range,
                // such as 50000 by 50000, does not wrap.
                var size = (long)width * height;
                // An existing entry is reused only if width, height and format all match;
                // otherwise a new Texture replaces it.
                if (!GeomTextures.TryGetValue(name, out var theTex) || theTex.Width != width || theTex.Height != height || theTex.Format != format)
                {
                    // With a host copy a zeroed array of size elements is allocated to receive the
                    // data. Without one, the size-only constructor records just the dimensions.
                    if (keepHostCopy)
                    {
                        switch (format)
                        {
                            case RTformat.RT_FORMAT_FLOAT: theTex = new TextureGray(new float[size], width, height); break;
                            case RTformat.RT_FORMAT_FLOAT2: theTex = new TextureUV(new Vector2[size], width, height); break;
                            case RTformat.RT_FORMAT_FLOAT4: theTex = new TextureRGBA(new Vector4[size], width, height); break;
                            default: throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString())); ;
                        }
                    }
                    else
                    {
                        switch (format)
                        {
                            case RTformat.RT_FORMAT_FLOAT: theTex = new TextureGray(width, height); break;
                            case RTformat.RT_FORMAT_FLOAT2: theTex = new TextureUV(width, height); break;
                            case RTformat.RT_FORMAT_FLOAT4: theTex = new TextureRGBA(width, height); break;
                            default: throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString())); ;
                        }
                    }
                    GeomTextures[name] = theTex;
                }

                if (keepHostCopy)
                {
                    // Copies size times elementSize bytes from the caller's buffer. Example: 512
                    // by 256 FLOAT4 gives 131072 elements, or 2,097,152 bytes.
                    theTex.ApplyToFixed(t_ptr => { OS.MemCpy(t_ptr, data_ptr, size * elementSize); return true; });
                }
                else
                {
                    // The dictionary entry still keeps width, height and format after its host
                    // data is released.
                    theTex.ReleaseHostCopy();
                }
            }

            return ret;
        }

        /// <summary>
        /// Loading and upload errors are caught and reported as false. The host copy is released
        /// whether or not the upload succeeded, but the texture is only recorded on success.
        /// </summary>
        public unsafe bool SetGeomTexture(string name, string srcFileName, RTformat format, float prescale = 1f,
                                      float baseline = 0f, float exposure = 1f, float gamma = 1f, bool keepHostCopy = true)
        {
            bool ret = false;
            try
            {
                var tex = Texture.Create(srcFileName, format, prescale, baseline, exposure, gamma);
                ret = tex.ApplyToFixed(ptr => Dll.SetGeometryTexture(Context, Handle, name, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
                if (ret)
                {
                    GeomTextures[name] = tex;
                }
                if (!keepHostCopy)
                {
                    tex.ReleaseHostCopy();
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// The tilt map always goes under the same texture name, with a float equal to height over
        /// width. For example, 1024 by 512 gives 0.5. Both calls run, and the texture is recorded
        /// only if both succeed.
        /// </summary>
        private unsafe bool SetNormalTilt(TextureUV tex, bool keepHostCopy)
        {
            string tex_name = "normaltilt_tex";
            string iar_name = "normaltilt_iar";
            var ret = tex.ApplyToFixed(ptr => Dll.SetGeometryTexture(Context, Handle, tex_name, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
            ret &= Dll.SetGeometryFloat(Context, Handle, iar_name, (float)tex.Height / (float)tex.Width);
            if (ret)
            {
                GeomTextures[tex_name] = tex;
            }
            if (!keepHostCopy)
            {
                tex.ReleaseHostCopy();
            }
            return ret;
        }

        /// <summary>
        /// Derives the UV tilt map from the displacement heights via TextureUV.CreateNormalTiltMap.
        /// Any exception becomes false.
        /// </summary>
        public bool SetNormalTiltMap(float[] displacement, int width, int height, TextureMapping mapping,
                                               bool keepHostCopy = true)
        {
            bool ret;
            try
            {
                var tex = TextureUV.CreateNormalTiltMap(displacement, width, height, mapping);
                ret = SetNormalTilt(tex, keepHostCopy);
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        public bool SetNormalTiltMap(IntPtr displacement, int width, int height, TextureMapping mapping,
                                                 bool keepHostCopy = true)
        {
            bool ret;
            try
            {
                var tex = TextureUV.CreateNormalTiltMap(displacement, width, height, mapping);
                ret = SetNormalTilt(tex, keepHostCopy);
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        public bool SetNormalTiltMap(string srcFileName, TextureMapping mapping, float prescale, float baseline, bool keepHostCopy = true)
        {
            bool ret;
            try
            {
                var tex = new TextureUV(srcFileName, prescale, baseline, mapping: mapping);
                ret = SetNormalTilt(tex, keepHostCopy);
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Besides the texture, the native side gets the size and its reciprocal step. For example,
        /// 256 by 128 gives size (256,128) and step (0.00390625, 0.0078125). With &amp;=, the float
        /// uploads still run after a failed texture upload.
        /// </summary>
        public bool SetDisplacementMap(float[] displacement, int width, int height)
        {
            bool ret;
            try
            {
                ret = SetGeomTexture("displacement_tex", new TextureGray(displacement, width, height));
                ret &= Dll.SetGeometryFloat2(Context, Handle, "displacement_size", width, height);
                ret &= Dll.SetGeometryFloat2(Context, Handle, "displacement_step", 1f / width, 1f / height);
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Same as above, but the raw data goes through the pointer overload, which also applies
        /// keepHostCopy.
        /// </summary>
        public bool SetDisplacementMap(IntPtr displacement, int width, int height, bool keepHostCopy = true)
        {
            bool ret;
            try
            {
                ret = SetGeomTexture("displacement_tex", displacement, width, height, RTformat.RT_FORMAT_FLOAT, keepHostCopy);
                ret &= Dll.SetGeometryFloat2(Context, Handle, "displacement_size", width, height);
                ret &= Dll.SetGeometryFloat2(Context, Handle, "displacement_step", 1f / width, 1f / height);
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Dimensions come from the dictionary entry that the file overload just stored. If that
        /// upload failed and no earlier entry exists, the lookup throws and the result is false.
        /// The host copy is released only when all three calls succeeded.
        /// </summary>
        public bool SetDisplacementMap(string srcFileName, float prescale, float baseline, bool keepHostCopy = true)
        {
            bool ret;
            try
            {
                ret = SetGeomTexture("displacement_tex", srcFileName, RTformat.RT_FORMAT_FLOAT, prescale, baseline);
                var tex = GeomTextures["displacement_tex"];
                ret &= Dll.SetGeometryFloat2(Context, Handle, "displacement_size", tex.Width, tex.Height);
                ret &= Dll.SetGeometryFloat2(Context, Handle, "displacement_step", 1f / tex.Width, 1f / tex.Height);
                if (ret && !keepHostCopy)
                {
                    tex.ReleaseHostCopy();
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        //=================================

        public unsafe bool SetInstTexture(string name, Texture tex)
        {
            // The instance-texture methods mirror the geometry-texture ones. They call
            // SetGeometryInstanceTexture and record into InstTextures.
            bool ret = tex.ApplyToFixed(ptr => Dll.SetGeometryInstanceTexture(Context, Handle, name, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
            if (ret)
            {
                InstTextures[name] = tex;
            }
            return ret;
        }

        public bool SetInstTexture(string name, string srcFileName, RTformat format)
        {
            return SetInstTexture(name, Texture.Create(srcFileName, format));
        }

        public bool SetInstTexture(string name, float[] texData, int width, int height)
        {
            return SetInstTexture(name, new TextureGray(texData, width, height));
        }

        public bool SetInstTexture(string name, Vector2[] texData, int width, int height)
        {
            return SetInstTexture(name, new TextureUV(texData, width, height));
        }

        public bool SetInstTexture(string name, Vector4[] texData, int width, int height)
        {
            return SetInstTexture(name, new TextureRGBA(texData, width, height));
        }

        /// <summary>
        /// Follows the same size, reuse and host-copy rules as the geometry pointer overload.
        /// </summary>
        public unsafe bool SetInstTexture(string name, IntPtr data_ptr, int width, int height,
                                      RTformat format, bool keepHostCopy = true)
        {
            int elementSize;
            switch (format)
            {
                case RTformat.RT_FORMAT_FLOAT: elementSize = sizeof(float); break;
                case RTformat.RT_FORMAT_FLOAT2: elementSize = sizeof(Vector2); break;
                case RTformat.RT_FORMAT_FLOAT4: elementSize = sizeof(Vector4); break;
                default: throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString())); ;
            }

            bool ret = false;
            ret = Dll.SetGeometryInstanceTexture(Context, Handle, name, format, (byte*)data_ptr, (uint)width, (uint)height);
            if (ret)
            {
                var size = (long)width * height;
                if (!InstTextures.TryGetValue(name, out var theTex) || theTex.Width != width || theTex.Height != height || theTex.Format != format)
                {
                    if (keepHostCopy)
                    {
                        switch (format)
                        {
                            case RTformat.RT_FORMAT_FLOAT: theTex = new TextureGray(new float[size], width, height); break;
                            case RTformat.RT_FORMAT_FLOAT2: theTex = new TextureUV(new Vector2[size], width, height); break;
                            case RTformat.RT_FORMAT_FLOAT4: theTex = new TextureRGBA(new Vector4[size], width, height); break;
                            default: throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString())); ;
                        }
                    }
                    else
                    {
                        switch (format)
                        {
                            case RTformat.RT_FORMAT_FLOAT: theTex = new TextureGray(width, height); break;
                            case RTformat.RT_FORMAT_FLOAT2: theTex = new TextureUV(width, height); break;
                            case RTformat.RT_FORMAT_FLOAT4: theTex = new TextureRGBA(width, height); break;
                            default: throw new ArgumentException(string.Format("Texture format {0} not supported.", format.ToString())); ;
                        }
                    }
                    InstTextures[name] = theTex;
                }

                if (keepHostCopy)
                {
                    theTex.ApplyToFixed(t_ptr => { OS.MemCpy(t_ptr, data_ptr, size * elementSize); return true; });
                }
                else
                {
                    theTex.ReleaseHostCopy();
                }
            }

            return ret;
        }

        /// <summary>
        /// Behaves like the geometry file overload, including releasing the host copy even after a
        /// failed upload.
        /// </summary>
        public unsafe bool SetInstTexture(string name, string srcFileName, RTformat format, float prescale = 1f,
                                      float baseline = 0f, float exposure = 1f, float gamma = 1f, bool keepHostCopy = true)
        {
            bool ret = false;
            try
            {
                var tex = Texture.Create(srcFileName, format, prescale, baseline, exposure, gamma);
                ret = tex.ApplyToFixed(ptr => Dll.SetGeometryInstanceTexture(Context, Handle, name, tex.Format, (byte*)ptr, (uint)tex.Width, (uint)tex.Height));
                if (ret)
                {
                    InstTextures[name] = tex;
                }
                if (!keepHostCopy)
                {
                    tex.ReleaseHostCopy();
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads the abstract bounds once each and rounds every component to three decimals.
        /// </summary>
        public virtual string Description()
        {
            var c = Center;
            var min = Min;
            var max = Max;
            return
                "Center:\t" + Math.Round(c.X, 3) + ", " + Math.Round(c.Y, 3) + ", " + Math.Round(c.Z, 3) + "\n" +
                "Min:\t" + Math.Round(min.X, 3) + ", " + Math.Round(min.Y, 3) + ", " + Math.Round(min.Z, 3) + "\n" +
                "Max:\t" + Math.Round(max.X, 3) + ", " + Math.Round(max.Y, 3) + ", " + Math.Round(max.Z, 3);
        }

        // Called when the Geometry gets a new context during deserialization
        protected abstract void FinalizeDeserialization();

        // Checks if the Geometry is correctly constructed
        protected abstract bool Validate(out string message);

        public void Dispose()
        {
            // A geometry that never received a context makes no native delete call.
            if (Context != 0)
            {
                Dll.DeleteGeometry(Context, Handle);
            }
        }
    }
}
