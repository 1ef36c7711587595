/*
 * Records a material's program names, named uint/float/float3/float4 parameters and four ordered
 * lists of texture names, and mirrors them into a native material through Dll7. The public
 * constructor copies its inputs and then calls Register. Register looks up each texture name in a
 * caller-supplied dictionary, checks its channel count, registers the texture into the same
 * context, pins every array and asks ApiSetupMaterial for a handle. Update merges changed values
 * into local state and, once a handle exists, sends only those changes through ApiUpdateMaterial.
 * JSON keeps the programs, parameters and texture names but not Context or Handle, so a
 * deserialised material has to be registered before it has a native handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
    public class Material7
    {
        /// <summary>
        /// Zero means the material is not bound to any context, and Register proceeds only while it
        /// is zero; Update passes this value both to textures and to the native update call.
        /// </summary>
        [JsonIgnore]
        public uint Context { get; private set; }

        /// <summary>
        /// Native material id returned by ApiSetupMaterial; zero means no native material exists,
        /// which IsValid and Update both test.
        /// </summary>
        [JsonIgnore]
        public uint Handle { get; private set; }

        /// <summary>
        /// Passed as-is to ApiSetupMaterial together with OcclusionProgram; neither is changed by
        /// Update.
        /// </summary>
        public string RadianceProgram { get; private set; } = string.Empty;

        public string OcclusionProgram { get; private set; } = string.Empty;

        /// <summary>
        /// Named parameters: Register sends every entry, while Update sends only entries whose
        /// value changed.
        /// </summary>
        public Dictionary<string, uint> VarUint { get; private set; } = new Dictionary<string, uint>();

        public Dictionary<string, float> VarFloat { get; private set; } = new Dictionary<string, float>();

        /// <summary>
        /// Each Vector3 value is written and read through Vector3Converter rather than Newtonsoft's
        /// default object layout.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(Vector3Converter))]
        public Dictionary<string, Vector3> VarFloat3 { get; private set; } = new Dictionary<string, Vector3>();

        [JsonProperty(ItemConverterType = typeof(Vector4Converter))]
        public Dictionary<string, Vector4> VarFloat4 { get; private set; } = new Dictionary<string, Vector4>();

        /// <summary>
        /// Names are keys into the texture dictionary given to Register or Update; list position i
        /// becomes slot i of the handle array sent to native code, and the capacity of 8 is only an
        /// initial size.
        /// </summary>
        public List<string> ColorTextures { get; private set; } = new List<string>(8);

        public List<string> RoughnessTextures { get; private set; } = new List<string>(8);

        public List<string> MetalnessTextures { get; private set; } = new List<string>(8);

        public List<string> NormalTextures { get; private set; } = new List<string>(8);

        /// <summary>
        /// Used by Newtonsoft when reading JSON; Context and Handle stay zero, so Register must be
        /// called with a context and texture map before the material has a handle.
        /// </summary>
        [JsonConstructor]
        protected Material7(string radianceProgram, string occlusionProgram)
        {
            RadianceProgram = radianceProgram;
            OcclusionProgram = occlusionProgram;
        }

        /// <summary>
        /// Null maps or arrays are skipped; textures must hold every named texture, or Register
        /// throws before any native material is made.
        /// </summary>
        public Material7(uint context, string radianceProgram, string occlusionProgram, Dictionary<string, uint> uints, Dictionary<string, float> floats, Dictionary<string, Vector3> float3s, Dictionary<string, Vector4> float4s, string[] colorTextures, string[] roughnessTextures, string[] metalnessTextures, string[] normalTextures, Dictionary<string, Texture7> textures)
        {
            RadianceProgram = radianceProgram;
            OcclusionProgram = occlusionProgram;
            // Entries are copied by indexer into the material's own dictionaries, so later changes
            // to the caller's maps do not reach the material.
            if (uints != null)
            {
                foreach (KeyValuePair<string, uint> kvp in uints)
                {
                    VarUint[kvp.Key] = kvp.Value;
                }
            }
            if (floats != null)
            {
                foreach (KeyValuePair<string, float> kvp in floats)
                {
                    VarFloat[kvp.Key] = kvp.Value;
                }
            }
            if (float3s != null)
            {
                foreach (KeyValuePair<string, Vector3> kvp in float3s)
                {
                    VarFloat3[kvp.Key] = kvp.Value;
                }
            }
            if (float4s != null)
            {
                foreach (KeyValuePair<string, Vector4> kvp in float4s)
                {
                    VarFloat4[kvp.Key] = kvp.Value;
                }
            }

            // Names are appended in the given order, which fixes the native slot index of each
            // texture.
            if (colorTextures != null)
            {
                ColorTextures.AddRange(colorTextures);
            }
            if (roughnessTextures != null)
            {
                RoughnessTextures.AddRange(roughnessTextures);
            }
            if (metalnessTextures != null)
            {
                MetalnessTextures.AddRange(metalnessTextures);
            }
            if (normalTextures != null)
            {
                NormalTextures.AddRange(normalTextures);
            }

            // Any ApplicationException from Register, such as a missing texture, wrong channel
            // count or native failure, propagates out of the constructor.
            if (!Register(context, textures))
            {
                throw new ApplicationException("Material not registered.");
            }
        }

        /// <summary>
        /// True only when the stored context equals the argument.
        /// </summary>
        public bool IsRegistered(uint context) => Context == context;

        /// <summary>
        /// Returns false without doing anything if the material already has a context; otherwise it
        /// either creates the native material and returns true, or throws ApplicationException.
        /// </summary>
        public unsafe bool Register(uint context, Dictionary<string, Texture7> textures)
        {
            if (Context != 0)
            {
                return false;
            }

            Context = context;

            // Each dictionary is flattened into parallel name and value arrays filled in one
            // enumeration, so index n pairs a name with its value: {"a":1,"b":2} gives vnu
            // ["a","b"] and vu [1,2].
            string[] vnu = new string[VarUint.Count];
            uint[] vu = new uint[VarUint.Count];
            int n = 0;
            foreach (KeyValuePair<string, uint> kvp in VarUint)
            {
                vnu[n] = kvp.Key;
                vu[n] = kvp.Value;
                n++;
            }

            string[] vnf = new string[VarFloat.Count];
            float[] vf = new float[VarFloat.Count];
            n = 0;
            foreach (KeyValuePair<string, float> kvp in VarFloat)
            {
                vnf[n] = kvp.Key;
                vf[n] = kvp.Value;
                n++;
            }

            string[] vnf3 = new string[VarFloat3.Count];
            Vector3[] vf3 = new Vector3[VarFloat3.Count];
            n = 0;
            foreach (KeyValuePair<string, Vector3> kvp in VarFloat3)
            {
                vnf3[n] = kvp.Key;
                vf3[n] = kvp.Value;
                n++;
            }

            string[] vnf4 = new string[VarFloat4.Count];
            Vector4[] vf4 = new Vector4[VarFloat4.Count];
            n = 0;
            foreach (KeyValuePair<string, Vector4> kvp in VarFloat4)
            {
                vnf4[n] = kvp.Key;
                vf4[n] = kvp.Value;
                n++;
            }

            // Colour textures need 4 channels; a texture not yet in this context is registered
            // first so that its Handle is valid when stored at the same index as its name.
            uint[] c = new uint[ColorTextures.Count];
            for (int i = 0; i < c.Length; i++)
            {
                if (textures.TryGetValue(ColorTextures[i], out Texture7 texture))
                {
                    if (texture.NChannels == 4)
                    {
                        if (!texture.IsRegistered(context))
                        {
                            texture.Register(context);
                        }
                        c[i] = texture.Handle;
                    }
                    else
                    {
                        throw new ApplicationException("Color texture should be RGBA.");
                    }
                }
                else
                {
                    throw new ApplicationException("Color texture not found.");
                }
            }

            // Roughness textures must have a single channel.
            uint[] r = new uint[RoughnessTextures.Count];
            for (int i = 0; i < r.Length; i++)
            {
                if (textures.TryGetValue(RoughnessTextures[i], out Texture7 texture))
                {
                    if (texture.NChannels == 1)
                    {
                        if (!texture.IsRegistered(context))
                        {
                            texture.Register(context);
                        }
                        r[i] = texture.Handle;
                    }
                    else
                    {
                        throw new ApplicationException("Roughness texture should be grayscale.");
                    }
                }
                else
                {
                    throw new ApplicationException("Roughness texture not found.");
                }
            }

            // Metalness textures must also have a single channel.
            uint[] m = new uint[MetalnessTextures.Count];
            for (int i = 0; i < m.Length; i++)
            {
                if (textures.TryGetValue(MetalnessTextures[i], out Texture7 texture))
                {
                    if (texture.NChannels == 1)
                    {
                        if (!texture.IsRegistered(context))
                        {
                            texture.Register(context);
                        }
                        m[i] = texture.Handle;
                    }
                    else
                    {
                        throw new ApplicationException("Metalness texture should be grayscale.");
                    }
                }
                else
                {
                    throw new ApplicationException("Metalness texture not found.");
                }
            }

            // Normal textures must have exactly 2 channels.
            uint[] u = new uint[NormalTextures.Count];
            for (int i = 0; i < u.Length; i++)
            {
                if (textures.TryGetValue(NormalTextures[i], out Texture7 texture))
                {
                    if (texture.NChannels == 2)
                    {
                        if (!texture.IsRegistered(context))
                        {
                            texture.Register(context);
                        }
                        u[i] = texture.Handle;
                    }
                    else
                    {
                        throw new ApplicationException("Normal texture should be UV.");
                    }
                }
                else
                {
                    throw new ApplicationException("Normal texture not found.");
                }
            }

            // Buffer of capacity 8192 into which the native call writes error text.
            StringBuilder errors = new StringBuilder(8192);
            // Pinning keeps the managed arrays from moving while native code reads them; the
            // pointers are valid only inside this block, and an empty array pins as a null pointer
            // with a count of zero.
            fixed (uint* vu0 = vu)
            fixed (float* vf0 = vf)
            fixed (Vector3* vf30 = vf3)
            fixed (Vector4* vf40 = vf4)
            fixed (uint* ct = c)
            fixed (uint* rt = r)
            fixed (uint* mt = m)
            fixed (uint* nt = u)
            {
                // The final argument is the largest of the four texture-list counts: with 2
                // colour, 1 roughness, 0 metalness and 3 normal textures it is 3.
                Handle = Dll7.ApiSetupMaterial(context, RadianceProgram, OcclusionProgram,
                    vnu, vu0, (uint)VarUint.Count, vnf, vf0, (uint)VarFloat.Count,
                    vnf3, vf30, (uint)VarFloat3.Count, vnf4, vf40, (uint)VarFloat4.Count,
                    ct, (uint)ColorTextures.Count, rt, (uint)RoughnessTextures.Count,
                    mt, (uint)MetalnessTextures.Count, nt, (uint)NormalTextures.Count, (uint)Math.Max(ColorTextures.Count, Math.Max(RoughnessTextures.Count, Math.Max(MetalnessTextures.Count, NormalTextures.Count))), errors);
                // A zero handle means setup failed; native error text is appended only when the
                // buffer holds more than one character.
                if (Handle == 0)
                {
                    string message = "Material construction failed.";
                    if (errors.Length > 1)
                    {
                        message += Environment.NewLine + errors.ToString();
                    }
                    throw new ApplicationException(message);
                }
            }

            return true;
        }

        /// <summary>
        /// Every argument is optional, and null leaves that part unchanged. Parameter maps are
        /// merged: a key that is new or has a different value is stored and queued for native code,
        /// and equal values are skipped. With VarFloat {"k":0.5} and floats {"k":0.5,"m":1}, only
        /// "m" is sent. A given texture array replaces its whole list and needs the textures
        /// dictionary to resolve the names.
        /// </summary>
        public unsafe void Update(Dictionary<string, uint> uints = null, Dictionary<string, float> floats = null, Dictionary<string, Vector3> float3s = null, Dictionary<string, Vector4> float4s = null, string[] colorTextures = null, string[] roughnessTextures = null, string[] metalnessTextures = null, string[] normalTextures = null, Dictionary<string, Texture7> textures = null)
        {
            List<string> vnu = new List<string>();
            List<uint> vu = new List<uint>();
            if (uints != null)
            {
                foreach (KeyValuePair<string, uint> kvp in uints)
                {
                    // Queues a key when it is absent or its stored value differs; the stored value
                    // is overwritten before it is queued.
                    if (!VarUint.TryGetValue(kvp.Key, out uint existing) || existing != kvp.Value)
                    {
                        VarUint[kvp.Key] = kvp.Value;
                        vnu.Add(kvp.Key);
                        vu.Add(kvp.Value);
                    }
                }
            }

            List<string> vnf = new List<string>();
            List<float> vf = new List<float>();
            if (floats != null)
            {
                foreach (KeyValuePair<string, float> kvp in floats)
                {
                    // Floats are compared exactly, so any change at all, however small, is sent.
                    if (!VarFloat.TryGetValue(kvp.Key, out float f) || f != kvp.Value)
                    {
                        VarFloat[kvp.Key] = kvp.Value;
                        vnf.Add(kvp.Key);
                        vf.Add(kvp.Value);
                    }
                }
            }

            List<string> vnf3 = new List<string>();
            List<Vector3> vf3 = new List<Vector3>();
            if (float3s != null)
            {
                foreach (KeyValuePair<string, Vector3> kvp in float3s)
                {
                    if (!VarFloat3.TryGetValue(kvp.Key, out Vector3 v) || v != kvp.Value)
                    {
                        VarFloat3[kvp.Key] = kvp.Value;
                        vnf3.Add(kvp.Key);
                        vf3.Add(kvp.Value);
                    }
                }
            }

            List<string> vnf4 = new List<string>();
            List<Vector4> vf4 = new List<Vector4>();
            if (float4s != null)
            {
                foreach (KeyValuePair<string, Vector4> kvp in float4s)
                {
                    if (!VarFloat4.TryGetValue(kvp.Key, out Vector4 v) || v != kvp.Value)
                    {
                        VarFloat4[kvp.Key] = kvp.Value;
                        vnf4.Add(kvp.Key);
                        vf4.Add(kvp.Value);
                    }
                }
            }

            // Create or update textures.
            uint[] c = Array.Empty<uint>();
            // The list is replaced, not merged; an empty array clears it and sends a zero count
            // for colour textures.
            if (colorTextures != null)
            {
                ColorTextures.Clear();
                ColorTextures.AddRange(colorTextures);
                c = new uint[ColorTextures.Count];
                for (int i = 0; i < c.Length; i++)
                {
                    // Textures are registered into the material's stored Context, not into a
                    // context passed by the caller.
                    if (textures.TryGetValue(ColorTextures[i], out Texture7 texture))
                    {
                        if (texture.NChannels == 4)
                        {
                            if (!texture.IsRegistered(Context))
                            {
                                texture.Register(Context);
                            }
                            c[i] = texture.Handle;
                        }
                        else
                        {
                            throw new ApplicationException("Color texture should be RGBA.");
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Color texture not found.");
                    }
                }
            }

            uint[] r = Array.Empty<uint>();
            if (roughnessTextures != null)
            {
                RoughnessTextures.Clear();
                RoughnessTextures.AddRange(roughnessTextures);
                r = new uint[RoughnessTextures.Count];
                for (int i = 0; i < r.Length; i++)
                {
                    if (textures.TryGetValue(RoughnessTextures[i], out Texture7? texture))
                    {
                        if (texture.NChannels == 1)
                        {
                            if (!texture.IsRegistered(Context))
                            {
                                texture.Register(Context);
                            }
                            r[i] = texture.Handle;
                        }
                        else
                        {
                            throw new ApplicationException("Roughness texture should be grayscale.");
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Roughness texture not found.");
                    }
                }
            }

            uint[] m = Array.Empty<uint>();
            if (metalnessTextures != null)
            {
                MetalnessTextures.Clear();
                MetalnessTextures.AddRange(metalnessTextures);
                m = new uint[MetalnessTextures.Count];
                for (int i = 0; i < m.Length; i++)
                {
                    if (textures.TryGetValue(MetalnessTextures[i], out Texture7? texture))
                    {
                        if (texture.NChannels == 1)
                        {
                            if (!texture.IsRegistered(Context))
                            {
                                texture.Register(Context);
                            }
                            m[i] = texture.Handle;
                        }
                        else
                        {
                            throw new ApplicationException("Metalness texture should be grayscale.");
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Metalness texture not found.");
                    }
                }
            }

            uint[] u = Array.Empty<uint>();
            if (normalTextures != null)
            {
                NormalTextures.Clear();
                NormalTextures.AddRange(normalTextures);
                u = new uint[NormalTextures.Count];
                for (int i = 0; i < u.Length; i++)
                {
                    if (textures.TryGetValue(NormalTextures[i], out Texture7? texture))
                    {
                        if (texture.NChannels == 2)
                        {
                            if (!texture.IsRegistered(Context))
                            {
                                texture.Register(Context);
                            }
                            u[i] = texture.Handle;
                        }
                        else
                        {
                            throw new ApplicationException("Normal texture should be UV.");
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Normal texture not found.");
                    }
                }
            }

            // Without a native handle only local state changes; Register later sends the whole
            // merged state.
            if (Handle > 0)
            {
                StringBuilder errors = new StringBuilder(8192);
                // The change lists are copied into arrays so they can be pinned for the native
                // call.
                uint[] vuu = vu.ToArray();
                string[] vnuu = vnu.ToArray();
                float[] vff = vf.ToArray();
                string[] vnff = vnf.ToArray();
                Vector3[] vf3u = vf3.ToArray();
                string[] vnf3u = vnf3.ToArray();
                Vector4[] vf4u = vf4.ToArray();
                string[] vnf4u = vnf4.ToArray();
                fixed (uint* vu0 = vuu)
                fixed (float* vf0 = vff)
                fixed (Vector3* vf30 = vf3u)
                fixed (Vector4* vf40 = vf4u)
                fixed (uint* ct = c)
                fixed (uint* rt = r)
                fixed (uint* mt = m)
                fixed (uint* nt = u)
                {
                    // Texture arrays left empty because their list was not replaced go with a
                    // count of zero, while the last argument still comes from the counts of all
                    // four stored lists.
                    if (!Dll7.ApiUpdateMaterial(Context, Handle, vnuu, vu0, (uint)vuu.Length, vnff, vf0, (uint)vff.Length, vnf3u, vf30, (uint)vf3u.Length, vnf4u, vf40, (uint)vf4u.Length, ct, (uint)c.Length, rt, (uint)r.Length, mt, (uint)m.Length, nt, (uint)u.Length, (uint)Math.Max(ColorTextures.Count, Math.Max(RoughnessTextures.Count, Math.Max(MetalnessTextures.Count, NormalTextures.Count))), errors))
                    {
                        string message = "Material update failed.";
                        if (errors.Length > 1)
                        {
                            message += Environment.NewLine + errors.ToString();
                        }
                        throw new ApplicationException(message);
                    }
                }
            }
        }

        /// <summary>
        /// Newtonsoft's ShouldSerialize convention: empty collections are left out of the JSON.
        /// </summary>
        public bool ShouldSerializeVarUint() => VarUint.Count > 0;
        public bool ShouldSerializeVarFloat() => VarFloat.Count > 0;
        public bool ShouldSerializeVarFloat3() => VarFloat3.Count > 0;
        public bool ShouldSerializeVarFloat4() => VarFloat4.Count > 0;
        public bool ShouldSerializeColorTextures() => ColorTextures.Count > 0;
        public bool ShouldSerializeRoughnessTextures() => RoughnessTextures.Count > 0;
        public bool ShouldSerializeMetalnessTextures() => MetalnessTextures.Count > 0;
        public bool ShouldSerializeNormalTextures() => NormalTextures.Count > 0;

        /// <summary>
        /// Lets a material be passed wherever a uint handle is expected; converting a null
        /// reference throws NullReferenceException.
        /// </summary>
        public static implicit operator uint(Material7 material) => material.Handle;

        public uint ToUInt32() => Handle;

        /// <summary>
        /// False for null and for a material that has no native handle yet.
        /// </summary>
        public static bool IsValid(Material7? material) => material != null && material.Handle != 0;
    }
}
