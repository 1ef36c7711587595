/*
 * Serializes a SceneRaytracer7 to JSON as a one-way summary. WriteJson builds a JObject from the
 * scene's size, material and texture keys, per-geometry type, material, size and description,
 * camera descriptions and lights, then writes it to the given writer. Reading is refused.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Writes the scene's description without its data buffers: output size, names of materials, textures and
    /// postprocessing programs, type, material, size and description of each geometry, description of each
    /// camera and the current one, and the lights.
    /// </summary>
    public class SceneMetadataConverter : JsonConverter
    {
        /// <summary>
        /// IsAssignableFrom also matches subclasses of SceneRaytracer7.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(SceneRaytracer7).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// With CanRead false, Json.NET does not use this converter when deserializing.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("Scene metadata is write-only.");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var scene = (SceneRaytracer7)value;
            // CurrentCamera is the key of the first camera equal to the current one, or null if
            // none matches, since the default pair has a null key.
            var meta = new JObject
            {
                ["Width"] = scene.Width,
                ["Height"] = scene.Height,
                ["Materials"] = new JArray(scene.Materials.Keys),
                ["Textures"] = new JArray(scene.Textures.Keys),
                ["PostprocPrograms"] = new JArray(scene.PostprocPrograms),
                ["GeometryObjects"] = new JObject(scene.GeometryObjects.Select(g => new JProperty(g.Key, new JObject
                {
                    ["Type"] = g.Value.Type.ToString(),
                    ["Material"] = g.Value.Material,
                    ["Size"] = g.Value.Size,
                    ["Description"] = g.Value.Description()
                }))),
                ["Cameras"] = new JObject(scene.Cameras.Select(c => new JProperty(c.Key, c.Value.Description()))),
                ["CurrentCamera"] = scene.Cameras.FirstOrDefault(c => c.Value == scene.CurrentCamera).Key,
                ["Lights"] = JObject.FromObject(scene.Lights)
            };
            meta.WriteTo(writer);
        }
    }
}
