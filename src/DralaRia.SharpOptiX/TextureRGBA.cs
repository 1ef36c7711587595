/*
 * Keeps a four-channel float texture on the host as a Vector4 array, with its shape described by
 * Width, Height and Dim set in each constructor. Pixels come from an image file read through
 * ImageFileIO, from an array passed in, or from the flat float array used for JSON. Some
 * constructors set only the shape and leave Data null. Validate compares the shape with the pixel
 * count, and ApplyToFixed lends a pinned pointer to the pixels to a callback.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using CUdeviceptr = System.UInt64;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
  public class TextureRGBA : Texture
  {
    /// <summary>
    /// Four channels
    /// </summary>
    [JsonIgnore]
    public System.Numerics.Vector4[] Data { get; private set; } = null;
    #region Serialization
    /// <summary>
    /// Data is excluded from JSON, so this float array is the serialized form of the pixels, and
    /// its setter rebuilds Data from it.
    /// </summary>
    public override float[] DataArray
    {
      get { return SerializeHelper.ToArray(this.Data, false); }
      set { this.Data = SerializeHelper.Vector4FromArray(value); }
    }
    /// <summary>
    /// After this, Validate dereferences a null Data, and ApplyToFixed passes a null pointer.
    /// </summary>
    public override void ReleaseHostCopy()
    {
      this.Data = null;
    }
    #endregion
    #region Constructors
    public TextureRGBA() : base()
    {
      this.Format = RTformat.RT_FORMAT_FLOAT4;
    }
    /// <summary>
    /// Loads the file at once and throws ApplicationException with the loader's message on failure.
    /// Width and Height come from the image.
    /// </summary>
    public TextureRGBA(string srcFileName, float prescale = 1.0f, float baseline = 0.0f,
      float exposure = 1.0f, float gamma = 1.0f)
    {
      this.Format = RTformat.RT_FORMAT_FLOAT4;
      this.Source = srcFileName;
      this.Prescale = prescale;
      this.Baseline = baseline;
      this.Exposure = exposure;
      this.Gamma = gamma;
      string message;
      if (!LoadData(out message, true))
        throw new System.ApplicationException(message);
      this.Dim = 2;
    }
    /// <summary>
    /// Sets only a one-row shape and leaves Data null.
    /// </summary>
    public TextureRGBA(int length) : base()
    {
      this.Format = RTformat.RT_FORMAT_FLOAT4;
      this.Width = length;
      this.Height = 1;
      this.Dim = 1;
    }
    public TextureRGBA(System.Numerics.Vector4[] texData) : base()
    {
      this.Format = RTformat.RT_FORMAT_FLOAT4;
      this.Width = texData.Length;
      this.Height = 1;
      this.Data = texData;
      this.Dim = 1;
    }
    public TextureRGBA(int width, int height)
    {
      this.Format = RTformat.RT_FORMAT_FLOAT4;
      this.Width = width;
      this.Height = height;
      this.Dim = 2;
    }
    public TextureRGBA(System.Numerics.Vector4[] texData, int width, int height) : base()
    {
      // The pixel count must equal the shape, for example width 4 and height 3 need 12 elements.
      if (width * height != texData.Length) throw new System.ArgumentException(Texture.dataLengthInconsistent);
      this.Format = RTformat.RT_FORMAT_FLOAT4;
      this.Width = width;
      this.Height = height;
      this.Data = texData;
      this.Dim = 2;
    }
    #endregion
    #region Data Manipulation
    /// <summary>
    /// When overwrite is false and Data already exists, this returns true without touching the
    /// file. Otherwise a missing file returns false with its name, and TIFF and other images go to
    /// separate ImageFileIO readers with the same tone settings.
    /// </summary>
    protected override bool LoadData(out string message, bool overwrite = true)
    {
      message = String.Empty;
      if (overwrite || this.Data == null)
      {
        if (!System.IO.File.Exists(this.Source))
        {
          message = String.Format("Texture file {0} not found.", this.Source);
          return false;
        }
        int texWidth;
        int texHeight;
        if (ImageFileIO.IsTiff(this.Source))
          this.Data = ImageFileIO.ReadNormalizedTextureRgbTiff(this.Source, out texWidth, out texHeight
            , this.Prescale, this.Baseline, this.Exposure, this.Gamma);
        else
          this.Data = ImageFileIO.ReadNormalizedTextureRgb24bpp(this.Source, out texWidth, out texHeight
            , this.Prescale, this.Baseline, this.Exposure, this.Gamma);
        this.Width = texWidth;
        this.Height = texHeight;
      }
      return true;
    }
    protected override bool Validate(out string message)
    {
      message = String.Empty;
      // Example: a 512 by 256 texture needs 131072 elements.
      if (this.Width * this.Height != Data.Length)
      {
        message = Texture.dataLengthInconsistent;
        return false;
      }
      return true;
    }
    /// <summary>
    /// Data stays pinned only while f runs, so f must not keep the pointer; a null Data reaches f
    /// as IntPtr.Zero.
    /// </summary>
    public override bool ApplyToFixed(Func<IntPtr, bool> f)
    {
      unsafe
      {
        fixed (System.Numerics.Vector4* ptr = this.Data)
        {
          return f(new IntPtr(ptr));
        }
      }
    }
    #endregion
  }
}
