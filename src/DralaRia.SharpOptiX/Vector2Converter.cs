/*
 * Serializes a Vector2 as a two-float JSON array and accepts either that array or an object with X
 * and Y keys when reading.
 */
using System;
using System.Numerics;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
  public class Vector2Converter : JsonConverter<Vector2>
  {
    public override void WriteJson(JsonWriter writer, Vector2 value, JsonSerializer serializer)
    {
      writer.WriteStartArray();
      writer.WriteValue(value.X);
      writer.WriteValue(value.Y);
      writer.WriteEndArray();
    }

    public override Vector2 ReadJson(JsonReader reader, Type objectType, Vector2 existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
      JToken x = null;
      JToken y = null;

      if (reader.TokenType == JsonToken.StartObject)
      {
        JObject jobject = JObject.Load(reader);
        // Key lookup is case-sensitive, so a lowercase x or y counts as missing.
        x = jobject["X"];
        y = jobject["Y"];
      }
      else if (reader.TokenType == JsonToken.StartArray)
      {
        JArray jarray = JArray.Load(reader);
        // Only an exact length of two is accepted; [1, 2, 3] leaves both tokens null and falls
        // through to the exception.
        if (jarray.Count == 2)
        {
          x = jarray[0];
          y = jarray[1];
        }
      }

      if (x != null && y != null)
        return new Vector2(x.Value<float>(), y.Value<float>());

      throw new FormatException("Vector3 JSON representation corrupted.");
    }
  }
}
