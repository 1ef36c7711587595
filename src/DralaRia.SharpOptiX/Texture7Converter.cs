/*
 * Chooses the concrete Texture7 subclass for a JSON object from its integer Format property;
 * Create only builds the empty instance and fills no fields.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
  public class Texture7Converter : JsonCreationConverter<Texture7>
  {
    protected static readonly string formatNotSupported = "Texture format not supported.";
    protected static readonly string formatNotSpecified = "Texture format not specified.";

    protected override Texture7 Create(Type objectType, JObject jObject)
    {
      JToken format = jObject["Format"];

      if (format != null)
      {
        // Six formats map to subclasses: one, two and four channel floats, and the same channel
        // counts as unsigned bytes; any other value throws.
        switch ((RTformat) format.Value<int>())
        {
          case RTformat.RT_FORMAT_FLOAT:
            return new Texture7Gray();
          case RTformat.RT_FORMAT_FLOAT2:
            return new Texture7UV();
          case RTformat.RT_FORMAT_FLOAT4:
            return new Texture7RGBA();
          case RTformat.RT_FORMAT_UNSIGNED_BYTE:
            return new Texture7Gray8();
          case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
            return new Texture7UV8();
          case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
            return new Texture7RGBA8();
          default:
            throw new NotSupportedException(formatNotSupported);
        }
      }

      // Reached only when the Format key is absent.
      throw new FormatException(formatNotSpecified);
    }
  }
}
