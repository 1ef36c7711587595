/*
 * Writes a Vector4 as a JSON array in X, Y, Z, W order and reads it from either that array or an
 * object keyed X, Y, Z and W, throwing FormatException otherwise.
 */
using System;
using System.Numerics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
  public class Vector4Converter : JsonConverter<Vector4>
  {
    public override void WriteJson(JsonWriter writer, Vector4 value, JsonSerializer serializer)
    {
      writer.WriteStartArray();
      writer.WriteValue(value.X);
      writer.WriteValue(value.Y);
      writer.WriteValue(value.Z);
      writer.WriteValue(value.W);
      writer.WriteEndArray();
    }

    public override Vector4 ReadJson(JsonReader reader, Type objectType, Vector4 existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
      JToken x = null;
      JToken y = null;
      JToken z = null;
      JToken w = null;

      // Any other starting token, such as a JSON null, skips both branches and ends in the
      // exception below.
      if (reader.TokenType == JsonToken.StartObject)
      {
        JObject jobject = JObject.Load(reader);
        x = jobject["X"];
        y = jobject["Y"];
        z = jobject["Z"];
        w = jobject["W"];
      }
      else if (reader.TokenType == JsonToken.StartArray)
      {
        JArray jarray = JArray.Load(reader);
        if (jarray.Count == 4)
        {
          x = jarray[0];
          y = jarray[1];
          z = jarray[2];
          w = jarray[3];
        }
      }

      // Every component is required; for example [0, 0, 1, 1] yields Vector4(0, 0, 1, 1), while a
      // three-item array throws.
      if (x != null && y != null && z != null && w != null)
        return new Vector4(x.Value<float>(), y.Value<float>(), z.Value<float>(), w.Value<float>());

      throw new FormatException("Vector3 JSON representation corrupted.");
    }
  }
}
