/*
 * Picks the concrete Texture subclass for JSON deserialization from the integer Format property:
 * one float channel gives TextureGray, two give TextureUV and four give TextureRGBA. A missing
 * Format raises FormatException, and any other value raises NotSupportedException.
 */
using System;
using Newtonsoft.Json.Linq;

namespace DralaRia.SharpOptiX
{
  public class TextureConverter : JsonCreationConverter<Texture>
  {
    protected override Texture Create(Type objectType, Newtonsoft.Json.Linq.JObject jObject)
    {
      var formatToken = jObject["Format"];
      if (formatToken == null)
        throw new FormatException("Texture format not specified.");
      RTformat format = (RTformat)formatToken.Value<Int32>();
      switch (format)
      {
        case RTformat.RT_FORMAT_FLOAT: return new TextureGray();
        case RTformat.RT_FORMAT_FLOAT2: return new TextureUV();
        case RTformat.RT_FORMAT_FLOAT4: return new TextureRGBA();
        default: throw new NotSupportedException("Texture format not supported.");
      }
    }
  }
}
