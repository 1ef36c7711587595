/*
 * Wraps a native material object. It collects hit-program names, named int, float and Vector3
 * parameters and textures, passes them to the native library through Dll in Register, and keeps
 * the returned handle for later calls. Both public constructors fill the managed collections and
 * then call Register. Register pins the value arrays, creates the native material and uploads each
 * texture into its numbered slot. Update, UpdateTextures and the UpdateTexture overloads change
 * parameters or texture slots afterwards, reusing the Context and Handle that Register set. A
 * Material built by JSON deserialization has Context and Handle at zero until Register is called,
 * and until then Update changes only the managed copies.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    public class Material
    {
        /// <summary>
        /// Context and Handle are excluded from JSON, so a deserialized Material has both at zero
        /// until Register runs.
        /// </summary>
        [JsonIgnore]
        public uint Context { get; private set; }
        [JsonIgnore]
        public uint Handle { get; private set; }

        /// <summary>
        /// Program name strings handed to the native setup. The single-program constructor stores
        /// them with a "0::" or "1::" prefix, while the array constructor stores them exactly as
        /// given.
        /// </summary>
        public List<string> ClosestHitPrograms { get; private set; } = new List<string>(2);
        public List<string> AnyHitPrograms { get; private set; } = new List<string>(2);
        /// <summary>
        /// Named parameters keyed by name. Register sends every entry, whereas Update sends only
        /// entries that are new or changed.
        /// </summary>
        public Dictionary<string, int> VarInt { get; private set; } = new Dictionary<string, int>();
        public Dictionary<string, float> VarFloat { get; private set; } = new Dictionary<string, float>();
        [JsonProperty(ItemConverterType = typeof(Vector3Converter))]
        public Dictionary<string, System.Numerics.Vector3> VarFloat3 { get; private set; } = new Dictionary<string, System.Numerics.Vector3>();
        [JsonProperty(ItemConverterType = typeof(TextureConverter))]
        public List<Texture> Textures { get; private set; } = new List<Texture>(8);

        /// <summary>
        /// Used by JSON deserialization. It does not call Register, so the native material must be
        /// created afterwards with Register.
        /// </summary>
        [JsonConstructor]
        protected Material() { }

        /// <summary>
        /// Builds a material with one closest-hit and one any-hit program, copies the parameter
        /// dictionaries and registers it with the given context straight away. ints, floats and
        /// float3s are enumerated, so they must not be null; textures may be null.
        /// </summary>
        public Material(uint context, string closestHitProgram, string anyHitProgram, Dictionary<string, int> ints, Dictionary<string, float> floats, Dictionary<string, System.Numerics.Vector3> float3s, Texture[] textures)
        {
            // A name without the prefix gets it added, so "shade" becomes "0::shade", while
            // "0::shade" is kept unchanged. The any-hit name gets "1::" in the same way.
            string rayTypeIndexPrefix = "0::";
            if (!closestHitProgram.StartsWith(rayTypeIndexPrefix))
                closestHitProgram = rayTypeIndexPrefix + closestHitProgram;

            string anyRayTypeIndexPrefix = "1::";
            if (!anyHitProgram.StartsWith(anyRayTypeIndexPrefix))
                anyHitProgram = anyRayTypeIndexPrefix + anyHitProgram;

            ClosestHitPrograms.Add(closestHitProgram);
            AnyHitPrograms.Add(anyHitProgram);

            // Entries are copied into the material's own dictionaries, so later edits to the
            // caller's dictionaries do not reach this material.
            foreach (var kvp in ints)
                this.VarInt[kvp.Key] = kvp.Value;

            foreach (var kvp in floats)
                this.VarFloat[kvp.Key] = kvp.Value;

            foreach (var kvp in float3s)
                this.VarFloat3[kvp.Key] = kvp.Value;

            if (textures != null)
            {
                // The format check runs before anything is added, so a texture that is not
                // RT_FORMAT_FLOAT4 throws before Textures or Register are touched.
                if (Array.Exists(textures, t => t.Format != RTformat.RT_FORMAT_FLOAT4))
                    throw new ApplicationException("Material texture should be RGB.");
                Textures.AddRange(textures);
            }
            // Register throws by itself when native creation or a texture upload fails; a false
            // return only means Context was already nonzero.
            if (!Register(context))
                throw new ApplicationException("Material not registered.");
        }

        /// <summary>
        /// Works like the single-program constructor but takes whole program arrays and stores each
        /// string as given, with no prefix added. The arrays must not be null.
        /// </summary>
        public Material(uint context, string[] closestHitPrograms, string[] anyHitPrograms, Dictionary<string, int> ints, Dictionary<string, float> floats, Dictionary<string, System.Numerics.Vector3> float3s, Texture[] textures)
        {
            ClosestHitPrograms.AddRange(closestHitPrograms);
            AnyHitPrograms.AddRange(anyHitPrograms);

            foreach (var kvp in ints)
                this.VarInt[kvp.Key] = kvp.Value;

            foreach (var kvp in floats)
                this.VarFloat[kvp.Key] = kvp.Value;

            foreach (var kvp in float3s)
                this.VarFloat3[kvp.Key] = kvp.Value;

            if (textures != null)
            {
                if (Array.Exists(textures, t => t.Format != RTformat.RT_FORMAT_FLOAT4))
                    throw new ApplicationException("Material texture should be RGB.");
                Textures.AddRange(textures);
            }
            if (!Register(context))
                throw new ApplicationException("Material not registered.");
        }

        /// <summary>
        /// Creates the native material from the current managed state. If Context is already
        /// nonzero it returns false and does nothing. Context is assigned before the native call,
        /// so after a thrown failure a second Register call returns false.
        /// </summary>
        public unsafe bool Register(uint context)
        {
            if (Context != 0)
                return false;

            Context = context;

            // Each dictionary is flattened into parallel name and value arrays in enumeration
            // order, so intNames[k] names intvalues[k]; for example, {a:1, b:2} gives ["a","b"]
            // and [1,2].
            string[] intNames = new string[VarInt.Count];
            int[] intvalues = new int[VarInt.Count];
            int idx = 0;
            foreach (var kvp in VarInt)
            {
                intNames[idx] = kvp.Key;
                intvalues[idx] = kvp.Value;
                idx++;
            }

            string[] floatNames = new string[VarFloat.Count];
            float[] floatValues = new float[VarFloat.Count];
            idx = 0;
            foreach (var kvp in VarFloat)
            {
                floatNames[idx] = kvp.Key;
                floatValues[idx] = kvp.Value;
                idx++;
            }

            string[] float3Names = new string[VarFloat3.Count];
            System.Numerics.Vector3[] float3Values = new System.Numerics.Vector3[VarFloat3.Count];
            idx = 0;
            foreach (var kvp in VarFloat3)
            {
                float3Names[idx] = kvp.Key;
                float3Values[idx] = kvp.Value;
                idx++;
            }

            // Receives error text from the native call. That text is appended to the exception
            // only when it holds more than one character.
            var buffer = new StringBuilder(8192);

            // The value arrays are pinned so the native call gets stable pointers. For an empty
            // array, fixed yields a null pointer, which always goes together with a count of zero.
            fixed (int* pint = intvalues)
            {
                fixed (float* pfloat = floatValues)
                {
                    // A Vector3 is three consecutive floats (X, Y, Z), so the pinned array is
                    // passed as a flat float array holding three times the count.
                    fixed (System.Numerics.Vector3* pfloat3 = float3Values)
                    {
                        // Only the texture count goes into this call; texture data is uploaded
                        // slot by slot afterwards. A returned handle of zero means creation
                        // failed.
                        Handle = Dll.SetupMaterialEx(
                            context,
                            ClosestHitPrograms.ToArray(),
                            (uint)ClosestHitPrograms.Count,
                            AnyHitPrograms.ToArray(),
                            (uint)AnyHitPrograms.Count,
                            intNames,
                            pint,
                            (uint)VarInt.Count,
                            floatNames,
                            pfloat,
                            (uint)VarFloat.Count,
                            float3Names,
                            (float*)pfloat3,
                            (uint)VarFloat3.Count,
                            (uint)Textures.Count,
                            buffer);
                        if (Handle == 0)
                        {
                            string msg = "Material construction failed.";
                            if (buffer.Length > 1)
                                msg += System.Environment.NewLine + buffer.ToString();
                            throw new ApplicationException(msg);
                        }
                    }
                }
            }

            // Texture i goes into native slot i. The callback uploads that texture's data, width
            // and height, and a false result from ApplyToFixed throws, leaving earlier slots
            // already uploaded.
            for (int i = 0; i < Textures.Count; ++i)
            {
                if (!Textures[i].ApplyToFixed(ptr => Dll.SetMaterialTexture(context, Handle, (uint)i, (byte*)ptr.ToPointer(), (uint)this.Textures[i].Width, (uint)this.Textures[i].Height)))
                    throw new ApplicationException("Material texture upload to GPU failed.");
            }

            return true;
        }

        /// <summary>
        /// Merges new parameter values and can replace the whole texture list, then sends only the
        /// changes if a native material exists. A null argument leaves that group untouched.
        /// </summary>
        public unsafe void Update(Dictionary<string, int> ints = null, Dictionary<string, float> floats = null, System.Collections.Generic.Dictionary<string, System.Numerics.Vector3> float3s = null, Texture[] textures = null)
        {
            List<string> intNames = new List<string>();
            List<int> intValues = new List<int>();

            if (ints != null)
            {
                foreach (var kvp in ints)
                {
                    // An entry counts as changed when its key is new or its value differs. For
                    // example, with VarInt {n:3}, passing {n:3, m:1} stores and sends only m.
                    if (!VarInt.TryGetValue(kvp.Key, out int value) || value != kvp.Value)
                    {
                        VarInt[kvp.Key] = kvp.Value;
                        intNames.Add(kvp.Key);
                        intValues.Add(kvp.Value);
                    }
                }
            }

            List<string> floatNames = new List<string>();
            List<float> floatValues = new List<float>();

            if (floats != null)
            {
                foreach (var kvp in floats)
                {
                    if (!VarFloat.TryGetValue(kvp.Key, out float value) || value != kvp.Value)
                    {
                        VarFloat[kvp.Key] = kvp.Value;
                        floatNames.Add(kvp.Key);
                        floatValues.Add(kvp.Value);
                    }
                }
            }

            List<string> float3Names = new List<string>();
            List<System.Numerics.Vector3> float3Values = new List<System.Numerics.Vector3>();

            if (float3s != null)
            {
                foreach (var kvp in float3s)
                {
                    if (!VarFloat3.TryGetValue(kvp.Key, out System.Numerics.Vector3 value) || value != kvp.Value)
                    {
                        VarFloat3[kvp.Key] = kvp.Value;
                        float3Names.Add(kvp.Key);
                        float3Values.Add(kvp.Value);
                    }
                }
            }

            // A textures argument replaces the entire list, so passing two textures to a material
            // with four leaves two. The format check runs before Clear, so a rejected array keeps
            // the old list.
            if (textures != null)
            {
                if (Array.Exists(textures, t => t.Format != RTformat.RT_FORMAT_FLOAT4))
                    throw new ApplicationException("Material texture should be RGBA.");
                Textures.Clear();
                Textures.AddRange(textures);
            }

            // With Handle at zero, only the managed values change and nothing is sent.
            if (Handle > 0)
            {
                var buffer = new StringBuilder(8192);
                // ToArray copies are pinned for the call; as in Register, empty lists give null
                // pointers with a count of zero.
                fixed (int* pint = intValues.ToArray())
                {
                    fixed (float* pfloat = floatValues.ToArray())
                    {
                        fixed (System.Numerics.Vector3* pfloat3 = float3Values.ToArray())
                        {
                            // The current texture count is sent on every update, even when
                            // textures was null.
                            if (!Dll.UpdateMaterial(Context, Handle,
                                intNames.ToArray(), pint, (uint)intNames.Count,
                                floatNames.ToArray(), pfloat, (uint)floatNames.Count,
                                float3Names.ToArray(), (float*)pfloat3, (uint)float3Names.Count,
                                (uint)Textures.Count, buffer))
                            {
                                string msg = "Material construction failed.";
                                if (buffer.Length > 1)
                                    msg += System.Environment.NewLine + buffer.ToString();
                                throw new ApplicationException(msg);
                            }
                        }
                    }
                }

                // Texture data is re-uploaded only when a new list was given, and then every slot
                // is sent, not only the changed ones.
                if (textures != null)
                {
                    for (int i = 0; i < Textures.Count; ++i)
                    {
                        if (!Textures[i].ApplyToFixed(ptr => Dll.SetMaterialTexture(Context, Handle, (uint)i, (byte*)ptr.ToPointer(), (uint)this.Textures[i].Width, (uint)this.Textures[i].Height)))
                            throw new ApplicationException("Material texture upload to GPU failed.");
                    }
                }
            }
        }

        /// <summary>
        /// Replaces and re-uploads the first textures.Length slots in place and keeps the later
        /// ones; it can never add slots. With four slots, passing two textures updates slots 0 and
        /// 1, and passing five throws.
        /// </summary>
        public unsafe void UpdateTextures(Texture[] textures)
        {
            if (textures == null)
                return;

            if (textures.Length > this.Textures.Count)
                throw new ApplicationException("Texture data update cannot increase the number of texures.");

            // All formats are checked before any slot changes. An upload failure partway through
            // leaves the earlier slots replaced and uploaded.
            if (Array.Exists(textures, t => t.Format != RTformat.RT_FORMAT_FLOAT4))
                throw new ApplicationException("Material texture should be RGBA.");

            for (int i = 0; i < textures.Length; ++i)
            {
                this.Textures[i] = textures[i];
                if (!Textures[i].ApplyToFixed(ptr => Dll.SetMaterialTexture(Context, Handle, (uint)i, (byte*)ptr.ToPointer(), (uint)this.Textures[i].Width, (uint)this.Textures[i].Height)))
                    throw new ApplicationException("Material texture upload to GPU failed.");
            }
        }

        /// <summary>
        /// Replaces one slot and uploads it; a null tex is ignored. idx must be below
        /// Textures.Count, and a negative idx fails at the list indexer with
        /// ArgumentOutOfRangeException.
        /// </summary>
        public unsafe void UpdateTexture(int idx, Texture tex)
        {
            if (tex == null)
                return;

            if (idx >= Textures.Count)
                throw new ApplicationException("Texture data update cannot increase the number of texures.");

            if (tex.Format != RTformat.RT_FORMAT_FLOAT4)
                throw new ApplicationException("Material texture should be RGBA.");

            Textures[idx] = tex;

            if (!Textures[idx].ApplyToFixed(ptr => Dll.SetMaterialTexture(Context, Handle, (uint)idx, (byte*)ptr.ToPointer(), (uint)Textures[idx].Width, (uint)Textures[idx].Height)))
                throw new ApplicationException("Material texture upload to GPU failed.");
        }

        /// <summary>
        /// Uploads raw data from a caller pointer straight into slot idx. It then replaces the
        /// slot's Texture with either a copy of that data or a TextureRGBA built from the
        /// dimensions alone. data must address at least width * height texels of four floats each.
        /// </summary>
        public unsafe void UpdateTexture(int idx, IntPtr data, int width, int height, RTformat format, bool keepHostCopy = true)
        {
            if (data == IntPtr.Zero)
                return;

            if (idx >= Textures.Count)
                throw new ApplicationException("Texture data update cannot increase the number of texures.");

            if (format != RTformat.RT_FORMAT_FLOAT4)
                throw new ApplicationException("Material texture should be RGBA.");

            if (!Dll.SetMaterialTexture(Context, Handle, (uint)idx, (byte*)data.ToPointer(), (uint)width, (uint)height))
                throw new ApplicationException("Material texture upload to GPU failed.");

            if (keepHostCopy)
            {
                // A texel is a Vector4 of four floats, or 16 bytes, so a 4 x 2 texture copies 8
                // texels = 128 bytes. The long product cannot overflow int.
                long size = (long)width * height;
                Textures[idx] = new TextureRGBA(new System.Numerics.Vector4[size], width, height);
                Textures[idx].ApplyToFixed(t_ptr =>
                {
                    OS.MemCpy(t_ptr, data, 16 * size);
                    return true;
                });
            }
            else
            {
                Textures[idx] = new TextureRGBA(width, height);
            }
        }

        /// <summary>
        /// Newtonsoft.Json finds these ShouldSerialize methods by naming convention and leaves
        /// empty collections out of the JSON.
        /// </summary>
        public bool ShouldSerializeVarInt() => VarInt.Count > 0;
        public bool ShouldSerializeVarFloat() => VarFloat.Count > 0;
        public bool ShouldSerializeVarFloat3() => VarFloat3.Count > 0;
        public bool ShouldSerializeTextures() => Textures.Count > 0;

        /// <summary>
        /// Lets a Material be passed wherever a uint handle is expected; a null material throws
        /// NullReferenceException here.
        /// </summary>
        public static implicit operator uint(Material material) => material.Handle;

        /// <summary>
        /// A material counts as valid only once Register has produced a nonzero handle.
        /// </summary>
        public static bool IsValid(Material material) => material != null && material.Handle > 0;
    }
}
