/*
 * Converts a Vector3 to a three-float JSON array and back, also accepting an object with X, Y and
 * Z keys on input; anything else throws FormatException.
 */
using System;
using System.Numerics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
  public class Vector3Converter : JsonConverter<Vector3>
  {
    public override void WriteJson(JsonWriter writer, Vector3 value, JsonSerializer serializer)
    {
      writer.WriteStartArray();
      writer.WriteValue(value.X);
      writer.WriteValue(value.Y);
      writer.WriteValue(value.Z);
      writer.WriteEndArray();
    }

    public override Vector3 ReadJson(JsonReader reader, Type objectType, Vector3 existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
      JToken x = null;
      JToken y = null;
      JToken z = null;

      if (reader.TokenType == JsonToken.StartObject)
      {
        JObject jobject = JObject.Load(reader);
        x = jobject["X"];
        y = jobject["Y"];
        z = jobject["Z"];
      }
      else if (reader.TokenType == JsonToken.StartArray)
      {
        JArray jarray = JArray.Load(reader);
        // An array of any length other than three, such as [1, 2], is rejected by leaving all
        // tokens null.
        if (jarray.Count == 3)
        {
          x = jarray[0];
          y = jarray[1];
          z = jarray[2];
        }
      }

      // All three components must be present; an object missing only Z still throws.
      if (x != null && y != null && z != null)
        return new Vector3(x.Value<float>(), y.Value<float>(), z.Value<float>());

      throw new FormatException("Vector3 JSON representation corrupted.");
    }
  }
}
