using System;
using RTcontext = System.IntPtr;
using RTbuffer = System.IntPtr;
using RTvariable = System.IntPtr;
using RTprogram = System.IntPtr;
using RTgeometry = System.IntPtr;
using RTgeometryinstance = System.IntPtr;
using RTmaterial = System.IntPtr;
using RTacceleration = System.IntPtr;
using RTgeometrytriangles = System.IntPtr;
using System.Numerics;
using System.IO;

using Newtonsoft.Json;
using DralaRia.SharpEncoder;

namespace DralaRia.SharpOptiX
{
	/// <summary>
	/// Grayscale images interpreted as floats
	/// </summary>
	public class Texture7Gray : Texture7
	{
		#region Constructors

		/// <summary>
		/// Create texture holder with default properties.
		/// </summary>
		public Texture7Gray()
		{
			this.Format = RTformat.RT_FORMAT_FLOAT;
		}

		/// <summary>
		/// Returns standardized intensity-only texturemap from file such that grayscale value is 1.0 for white
		/// and 0.0 for black so that any value that is an integer division of 255 will have a unique value.
		/// Defaults to no scaling or other transformation (normalized bytes are in [0,1]).
		/// If processing a 3-component image use gamma tranformation to effect standard NTSC grayscale conversion.
		/// In all cases image files are opened with System.Drawing.Bitmap.
		/// In this class, of course, image is converted to grayscale.
		/// </summary>
		/// <param name="srcFileName"></param>
		/// <param name="prescale"></param>
		/// <param name="baseline"></param>
		/// <param name="exposure"></param>
		/// <param name="gamma"></param>
		public Texture7Gray(string srcFileName,
			float prescale = 1.0f,
			float baseline = 0.0f,
			float exposure = 1.0f,
			float gamma = 1.0f)
		{
			Format = RTformat.RT_FORMAT_FLOAT;
			Source = srcFileName;
			Prescale = prescale;
			Baseline = baseline;
			Exposure = exposure;
			Gamma = gamma;
			string message;
			// LoadData takes Width and Height from the file, and a missing file throws
			// ApplicationException naming it.
			if (!LoadData(out message)) throw new ApplicationException(message);
			Dim = 2;
		}

		/// <summary>
		/// Set texture as a 1 x length 1D map
		/// </summary>
		/// <param name="length"></param>
		public Texture7Gray(int length)
		{
			Format = RTformat.RT_FORMAT_FLOAT;
			Width = length;
			Height = 1;
			Dim = 1;
			// 1D lookup tables clamp at their ends instead of using the default Mirror addressing.
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create 1D lookup table
		/// </summary>
		/// <param name="texData"></param>
		public Texture7Gray(float[] texData)
		{
			Format = RTformat.RT_FORMAT_FLOAT;
			SetData(texData); // width = texData.Length, height = 1, dim = 1, Data = texData
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create uninitialized 2D texture
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7Gray(int width, int height)
		{
			Format = RTformat.RT_FORMAT_FLOAT;
			Width = width;
			Height = height;
			Dim = 2;
		}

		/// <summary>
		/// Create and populate 2D texture
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7Gray(float[] texData, int width, int height)
		{
			Format = RTformat.RT_FORMAT_FLOAT;
			SetData(texData, width, height);
		}

		#endregion

		#region Methods

		public void SetData(float[] texData)
		{
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
		}

		public void SetData(float[] texData, int width, int height)
		{
			// The product is taken in long so that a size such as 65536 x 65536 cannot wrap to 0
			// and pass the check.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		protected override bool LoadData(out string message, bool overwrite = true)
		{
			message = string.Empty;

			// overwrite false keeps existing Data, so on deserialization restored data is not
			// replaced by the file.
			if (overwrite || Data == null)
			{
				if (!File.Exists(Source))
				{
					message = string.Format("Texture file {0} not found.", Source);
					return false;
				}

				int m; // width
				int n; // height
				if (ImageFileIO.IsTiff(Source))
					Data = ImageFileIO.ReadNormalizedTextureGrayTiff(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				else
					Data = ImageFileIO.ReadNormalizedTextureGray8bpp(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);

				Width = m;
				Height = n;
			}
			return true;
		}

		protected override bool Validate(out string message)
		{
			message = string.Empty;

			if ((long)Width * (long)Height != Data.Length) { message = dataLengthInconsistent; return false; }

			return true;
		}

		public override bool ApplyToFixed(Func<IntPtr, bool> f)
		{
			unsafe
			{
				// A null Data gives a zero pointer. Register passes that pointer on, and the raw
				// overloads use it to skip mirroring.
				fixed (float* p = Data) { return f((IntPtr)p); }
			}
		}


		/// <summary>
		/// There is no byte copy here. BytesArray always reads null and ignores assignments, so it
		/// is never serialized.
		/// </summary>
		public override bool HasHostBytesCopy() { return false; }

		public override byte[] BytesArray
		{
			get { return null; }
			set { }
		}

		public override bool HasHostCopy()
		{
			return Data != null;
		}

		/// <summary>
		/// Data is hidden from Json, and DataArray carries the texels instead.
		/// </summary>
		[JsonIgnore]
		public float[] Data { get; private set; } = null;

		public override float[] DataArray
		{
			get { return Data; }
			set { Data = value; }
		}

		public override void ReleaseHostCopy()
		{
			Data = null;
		}

		#endregion
	}

	/// <summary>
	/// Tilt maps 2-component, each side runs -1 to 1 so that vertical
	/// tangent is (1,0,tan(theta)) and horizontal tangent is (0,1,tan(phi)).
	/// </summary>
	public partial class Texture7UV : Texture7
	{
		#region Constructors

		/// <summary>
		/// Mapping selects the recipe used by LoadData and is serialized with the texture, so
		/// deserialization rebuilds the same kind of tilt map.
		/// </summary>
		public TextureMapping Mapping { get; set; } = TextureMapping.Flat;

		/// <summary>
		/// Create texture holder with default properties.
		/// </summary>
		public Texture7UV()
		{
			this.Format = RTformat.RT_FORMAT_FLOAT2;
		}

		/// <summary>
		/// Returns standardized normal-tilt map texture from file such that grayscale value is 1.0 for white
		/// and 0.0 for black so that any value that is an integer division of 255 will have a unique value.
		/// Defaults to no scaling or other transformation (normalized bytes are in [0,1]).
		/// If processing a 3-component image use gamma tranformation to effect standard NTSC grayscale conversion.
		/// Bulk of construction is performed by the tilt-map recipe selected by mapping.
		/// In all cases image files are opened with System.Drawing.Bitmap.
		/// In this class, of course, image is converted to grayscale and the tilt map is the side effect.
		/// </summary>
		/// <param name="srcFileName"></param>
		/// <param name="prescale"></param>
		/// <param name="baseline"></param>
		/// <param name="exposure"></param>
		/// <param name="gamma"></param>
		/// <param name="mapping"></param>
		public Texture7UV(
			string srcFileName,
			float prescale = 1.0f,
			float baseline = 0.0f,
			float exposure = 1.0f,
			float gamma = 1.0f,
			TextureMapping mapping=TextureMapping.Flat
			)
		{
			Format = RTformat.RT_FORMAT_FLOAT2;
			Source = srcFileName;
			Prescale = prescale;
			Baseline = baseline;
			Exposure = exposure;
			Gamma = gamma;
			// Mapping must be set before LoadData, because LoadData picks the tilt-map recipe from
			// it.
			Mapping = mapping;
			string message;
			if (!LoadData(out message)) throw new ApplicationException(message);
			Dim = 2;
		}

		/// <summary>
		/// Set texture as a 1 x length 1D UV map
		/// </summary>
		/// <param name="length"></param>
		public Texture7UV(int length)
		{
			Format = RTformat.RT_FORMAT_FLOAT2;
			Width = length;
			Height = 1;
			Dim = 1;
			// 1D maps clamp at their ends instead of using the default Mirror addressing.
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create 1D lookup table
		/// </summary>
		/// <param name="texData"></param>
		public Texture7UV(Vector2[] texData)
		{
			Format = RTformat.RT_FORMAT_FLOAT2;
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create uninitialized 2D texture
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7UV(int width, int height)
		{
			Format = RTformat.RT_FORMAT_FLOAT2;
			Width = width;
			Height = height;
			Dim = 2;
		}

		/// <summary>
		/// Create and populate 2D texture
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7UV(Vector2[] texData, int width, int height)
		{
			// The check is done in long so that large sizes cannot wrap and pass it.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Format = RTformat.RT_FORMAT_FLOAT2;
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		/// <summary>
		/// Initializes from float array with creation of tilt map according to mapping
		/// and eliminates the float array copy.
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="mapping"></param>
		/// <returns></returns>
		public static Texture7UV CreateNormalTiltMap(float[] texData, int width, int height, TextureMapping mapping)
		{
			Vector2[] uvData;
			switch (mapping)
			{
				case TextureMapping.Flat:
					uvData = CreateFlatNormalTiltMap_internal(texData, width, height);
					break;
				case TextureMapping.Spherical:
					uvData = CreateSphericalNormalTiltMap_internal(texData, width, height);
					break;
				default:
					{
						throw new NotImplementedException("Mapping not implemented.");
					}
			}
			// Mapping is set after construction. This constructor does not read a file, so the
			// recipe has already run and the value is only recorded.
			return new Texture7UV(uvData, width, height){ Mapping = mapping };
		}

		/// <summary>
		/// Initializes from IntPtr array with creation of tilt map according to mapping
		/// and eliminates the float array copy.
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="mapping"></param>
		/// <returns></returns>
		public static Texture7UV CreateNormalTiltMap(IntPtr texData, int width, int height, TextureMapping mapping)
		{
			Vector2[] uvData;
			switch (mapping)
			{
				case TextureMapping.Flat:
					uvData = CreateFlatNormalTiltMap_internal(texData, width, height);
					break;
				case TextureMapping.Spherical:
					uvData = CreateSphericalNormalTiltMap_internal(texData, width, height);
					break;
				default:
					{
						throw new NotImplementedException("Mapping not implemented.");
					}
			}
			return new Texture7UV(uvData, width, height){ Mapping = mapping };
		}

		#endregion

		#region Methods

		/// <summary>
		/// Tilt-map recipe.
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns></returns>
		private static unsafe Vector2[] CreateSphericalNormalTiltMap_internal(float[] texData, int width, int height)
		{
			// Length is checked here, before pinning, because the IntPtr overload receives no
			// length to check against.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			fixed (float* p = texData)
			{
				return CreateSphericalNormalTiltMap_internal((IntPtr)p, width, height);
			}
		}

		/// <summary>
		/// Tilt-map recipe.
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <returns></returns>
		private static unsafe Vector2[] CreateFlatNormalTiltMap_internal(float[] texData, int width, int height)
		{
			// Length is checked before pinning, because the IntPtr overload cannot check it.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			fixed (float* p = texData)
			{
				return CreateFlatNormalTiltMap_internal((IntPtr)p, width, height);
			}
		}

		public void SetData(Vector2[] texData)
		{
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
		}


		public void SetData(Vector2[] texData, int width, int height)
		{
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		protected override bool LoadData(out string message, bool overwrite = true)
		{
			message = string.Empty;

			if (overwrite || Data == null)
			{
				if (!File.Exists(Source))
				{
					message = string.Format("Texture file {0} not found.", Source);
					return false;
				}

				int m; // width
				int n; // height
				float[] texData;
				if (ImageFileIO.IsTiff(Source))
					texData = ImageFileIO.ReadNormalizedTextureGrayTiff(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				else
					texData = ImageFileIO.ReadNormalizedTextureGray8bpp(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);

				// The gray floats read from the file are turned into the tilt map, and only the
				// Vector2 result is kept as Data.
				switch(Mapping)
				{
					case TextureMapping.Flat:
						{
							Data = CreateFlatNormalTiltMap_internal(texData, m, n);
							break;
						}
					case TextureMapping.Spherical:
						{
							Data = CreateSphericalNormalTiltMap_internal(texData, m, n);
							break;
						}
					default:
						{
							// A mapping other than Flat or Spherical throws before Data, Width or
							// Height change.
							throw new NotImplementedException("Mapping not implemented.");
						}
				}

				// Width and Height are taken from the file only after the tilt map is built, so a
				// failed conversion leaves them unchanged.
				Width = m;
				Height = n;
			}
			return true;
		}

		protected override bool Validate(out string message)
		{
			message = string.Empty;

			if ((long)Width * (long)Height != Data.Length) { message = dataLengthInconsistent; return false; }

			return true;
		}

		public override bool ApplyToFixed(Func<IntPtr, bool> f)
		{
			unsafe
			{
				// A Vector2 is two contiguous floats, matching the 8-byte FLOAT2 texel given to
				// the native side.
				fixed (Vector2* p = Data) { return f((IntPtr)p); }
			}
		}


		public override bool HasHostBytesCopy() { return false; }

		public override byte[] BytesArray
		{
			get { return null; }
			set { }
		}

		public override bool HasHostCopy()
		{
			return Data != null;
		}

		[JsonIgnore]
		public Vector2[] Data { get; private set; } = null;

		/// <summary>
		/// Json sees the texels only as a flat float array, and SerializeHelper converts between
		/// that array and Data, which is itself ignored.
		/// </summary>
		public override float[] DataArray
		{
			get { return SerializeHelper.ToArray(Data, false); }
			set { Data = SerializeHelper.Vector2FromArray(value, 0); }
		}

		public override void ReleaseHostCopy()
		{
			Data = null;
		}

		#endregion
	}

	/// <summary>
	/// RGBA images interpreted as floats
	/// </summary>
	public class Texture7RGBA : Texture7
	{
		#region Constructors

		/// <summary>
		/// Create texture holder with default properties.
		/// </summary>
		public Texture7RGBA()
		{
			this.Format = RTformat.RT_FORMAT_FLOAT4;
		}

		/// <summary>
		/// Returns standardized color texturemap from file such that grayscale value is 1.0 for white
		/// and 0.0 for black so that any value that is an integer division of 255 will have a unique value.
		/// Defaults to no scaling or other transformation (normalized bytes are in [0,1]).
		/// In all cases image files are opened with System.Drawing.Bitmap.
		/// </summary>
		/// <param name="srcFileName"></param>
		/// <param name="prescale"></param>
		/// <param name="baseline"></param>
		/// <param name="exposure"></param>
		/// <param name="gamma"></param>
		public Texture7RGBA(string srcFileName,
			float prescale = 1.0f,
			float baseline = 0.0f,
			float exposure = 1.0f,
			float gamma = 1.0f)
		{
			// File-loaded color textures use Wrap addressing. The 1D constructors use Clamp, and
			// the rest keep the default Mirror.
			AddressMode = TextureAddressMode.Wrap;
			Format = RTformat.RT_FORMAT_FLOAT4;
			Source = srcFileName;
			Prescale = prescale;
			Baseline = baseline;
			Exposure = exposure;
			Gamma = gamma;
			string message;
			if (!LoadData(out message)) throw new ApplicationException(message);
			Dim = 2;
		}

		/// <summary>
		/// Set texture as a 1 x length 1D map
		/// </summary>
		/// <param name="length"></param>
		public Texture7RGBA(int length)
		{
			Format = RTformat.RT_FORMAT_FLOAT4;
			Width = length;
			Height = 1;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create 1D lookup table
		/// </summary>
		/// <param name="texData"></param>
		public Texture7RGBA(Vector4[] texData)
		{
			Format = RTformat.RT_FORMAT_FLOAT4;
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create uninitialized 2D texture
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7RGBA(int width, int height)
		{
			Format = RTformat.RT_FORMAT_FLOAT4;
			Width = width;
			Height = height;
			Dim = 2;
		}

		/// <summary>
		/// Create and populate 2D texture
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7RGBA(Vector4[] texData, int width, int height)
		{
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Format = RTformat.RT_FORMAT_FLOAT4;
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Supply updated 1D lookup table
		/// </summary>
		/// <param name="texData"></param>
		public void SetData(Vector4[] texData)
		{
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
		}

		/// <summary>
		/// Supply updated 2D texture
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public void SetData(Vector4[] texData, int width, int height)
		{
			// The product is taken in long so that large sizes cannot wrap and pass the check.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		protected override bool LoadData(out string message, bool overwrite = true)
		{
			message = string.Empty;
			if (overwrite || Data == null)
			{
				if (!File.Exists(Source))
				{
					message = string.Format("Texture file {0} not found.", Source);
					return false;
				}
				int m; // width
				int n; // height
				// Both readers return Vector4 texels, so RGB files also fill four channels.
				if (ImageFileIO.IsTiff(Source))
					Data = ImageFileIO.ReadNormalizedTextureRgbTiff(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				else
					Data = ImageFileIO.ReadNormalizedTextureRgb24bpp(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				Width = m; Height = n;
			}
			return true;
		}

		protected override bool Validate(out string message)
		{
			message = string.Empty;

			if ((long)Width * (long)Height != Data.Length) { message = dataLengthInconsistent; return false; }

			return true;
		}

		public override bool ApplyToFixed(Func<IntPtr, bool> f)
		{
			unsafe
			{
				// A Vector4 is four contiguous floats, matching the 16-byte FLOAT4 texel.
				fixed (Vector4* p = Data) { return f((IntPtr)p); }
			}
		}

		public override bool HasHostBytesCopy() { return false; }

		public override byte[] BytesArray
		{
			get { return null; }
			set { }
		}

		public override bool HasHostCopy()
		{
			return Data != null;
		}

		[JsonIgnore]
		public Vector4[] Data { get; private set; } = null;

		public override float[] DataArray
		{
			get { return SerializeHelper.ToArray(Data, false); }
			// As with UV, the texels travel through Json as a flat float array converted by
			// SerializeHelper.
			set { Data = SerializeHelper.Vector4FromArray(value, 0); }
		}

		public override void ReleaseHostCopy()
		{
			Data = null;
		}

		#endregion
	}
}
