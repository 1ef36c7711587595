/*
 * Writes a UIntVector2 as a two-element JSON array [X, Y] and reads it back from either that array
 * or an object with X and Y properties.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
  public class UIntVector2Converter : JsonConverter<UIntVector2>
  {
    public override void WriteJson(JsonWriter writer, UIntVector2 value, JsonSerializer serializer)
    {
      writer.WriteStartArray();
      writer.WriteValue(value.X);
      writer.WriteValue(value.Y);
      writer.WriteEndArray();
    }

    public override UIntVector2 ReadJson(JsonReader reader, Type objectType, UIntVector2 existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
      JToken x = null;
      JToken y = null;

      if (reader.TokenType == JsonToken.StartObject)
      {
        JObject jobject = JObject.Load(reader);
        x = jobject["X"];
        y = jobject["Y"];
      }
      else if (reader.TokenType == JsonToken.StartArray)
      {
        JArray jarray = JArray.Load(reader);
        if (jarray.Count == 2)
        {
          x = jarray[0];
          y = jarray[1];
        }
      }

      // Both tokens stay null for a wrong-length array, a missing key or any other token type, so
      // all of those throw; for example [1,2] and {"X":1,"Y":2} both give (1, 2).
      if (x != null && y != null)
        return new UIntVector2(x.Value<uint>(), y.Value<uint>());

      throw new FormatException("Vector3 JSON representation corrupted.");
    }
  }
}
