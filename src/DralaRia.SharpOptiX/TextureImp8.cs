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
	/// Grayscale images represented as byte buffers.
	/// </summary>
	public class Texture7Gray8 : Texture7
	{
		#region Constructors

		/// <summary>
		/// Only the format is fixed here; Width, Height, Dim and Data stay unset until SetData,
		/// BytesArray or LoadData supplies them.
		/// </summary>
		public Texture7Gray8()
		{
			this.Format = RTformat.RT_FORMAT_UNSIGNED_BYTE;
		}

		/// <summary>
		/// Returns standardized intensity-only texturemap from file such that grayscale value is 1.0 for white
		/// and 0.0 for black so that any value that is an integer division of 255 will have a unique value.
		/// Defaults to no scaling or other transformation (normalized bytes are in [0,1]).
		/// If processing a 3-component image use gamma tranformation to effect standard NTSC grayscale conversion.
		/// In all cases image files are opened with System.Drawing.Bitmap.
		/// In this class, of course, image is converted to grayscale and returned as a byte[].
		/// </summary>
		/// <param name="srcFileName"></param>
		/// <param name="prescale"></param>
		/// <param name="baseline"></param>
		/// <param name="exposure"></param>
		/// <param name="gamma"></param>
		public Texture7Gray8(string srcFileName,
			float prescale = 1.0f,
			float baseline = 0.0f,
			float exposure = 1.0f,
			float gamma = 1.0f)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE;
			Source = srcFileName;
			Prescale = prescale;
			Baseline = baseline;
			Exposure = exposure;
			Gamma = gamma;
			string message;
			// LoadData sets Width, Height and Data from the file and reports failure through
			// message, which becomes the exception text.
			if (!LoadData(out message)) throw new ApplicationException(message);
			// Reached only after a successful load, so a thrown constructor never leaves a
			// half-built 2D texture.
			Dim = 2;
		}

		/// <summary>
		/// Create texture as a 1 x length 1D map.
		/// </summary>
		/// <param name="length"></param>
		public Texture7Gray8(int length)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE;
			Width = length;
			Height = 1;
			Dim = 1;
			// A 1D map is a lookup table, so reads past either end return the end entries instead
			// of wrapping round.
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Presupplied byte[] becomes copy on host for Texture7Gray8 texture.
		/// </summary>
		/// <param name="texData"></param>
		public Texture7Gray8(byte[] texData)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE;
			SetData(texData); // width = texData.Length, height = 1, dim = 1, Data = texData
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// Create uninitialized 2D texture of specified width and height.
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7Gray8(int width, int height)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE;
			Width = width;
			Height = height;
			Dim = 2;
		}

		/// <summary>
		/// Presupplied byte[] becomes copy on host for Texture7Gray8 texture.
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public Texture7Gray8(byte[] texData, int width, int height)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE;
			// Length is checked before anything is stored, so a mismatch throws with no fields
			// changed.
			SetData(texData, width, height);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Supply updated 1D lookup table
		/// </summary>
		/// <param name="texData"></param>
		public void SetData(byte[] texData)
		{
			// Width takes the whole array length, so no consistency check is needed; a null array
			// throws before any field changes.
			Width = texData.Length;
			Height = 1;
			// The caller's array is stored as is, so later edits to it reach this texture.
			Data = texData;
			Dim = 1;
		}

		/// <summary>
		/// Supply updated 2D texture
		/// </summary>
		/// <param name="texData"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		public void SetData(byte[] texData, int width, int height)
		{
			// Multiplied as long so the product cannot wrap: 65536 * 65536 is 0 in int and would
			// match an empty array.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		/// <summary>
		/// Loads texture data from Source and assigns Width, Height and Data.
		/// Existing Data is used instead if overwrite is false and array is not null.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="overwrite"></param>
		/// <returns></returns>
		protected override bool LoadData(out string message, bool overwrite = true)
		{
			message = string.Empty;
			// With overwrite false and Data present, the file is not read and Width and Height
			// keep their current values.
			if (overwrite || Data == null)
			{
				if (!File.Exists(Source))
				{
					message = string.Format("Texture file {0} not found.", Source);
					return false;
				}
				int m; // width
				int n; // height
				// TIFF files go through their own reader; every other format goes through the 8
				// bpp reader. Both report the size through m and n.
				if (ImageFileIO.IsTiff(Source))
					Data = ImageFileIO.ReadByteTextureGrayTiff(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				else
					Data = ImageFileIO.ReadByteTextureGray8bpp(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				// Size always comes from the file, never from earlier settings.
				Width = m; Height = n;
			}
			return true;
		}

		protected override bool Validate(out string message)
		{
			message = string.Empty;

			// Data must be non-null here; Validate is meant for a texture that still holds its
			// host copy.
			if ((long)Width * (long)Height != Data.Length) { message = dataLengthInconsistent; return false; }

			return true;
		}

		public override bool ApplyToFixed(Func<IntPtr, bool> f)
		{
			unsafe
			{
				// The array is pinned only while f runs, so f must not keep the pointer. A null or
				// empty Data gives f a zero pointer.
				fixed (byte* p = Data) { return f((IntPtr)p); }
			}
		}


		public override float[] DataArray
		{
			// Byte textures have no float view; their texels are reached through BytesArray.
			get { return null; }
			set { }
		}

		/// <summary>
		/// Refers to the float host copy, which this class never holds; the byte copy is reported
		/// by HasHostBytesCopy.
		/// </summary>
		public override bool HasHostCopy()
		{
			return false;
		}

		public override bool HasHostBytesCopy() { return Data != null; }

		/// <summary>
		/// Kept out of JSON; the texels are exposed to callers through BytesArray.
		/// </summary>
		[JsonIgnore]
		public byte[] Data { get; private set; } = null;

		/// <summary>
		/// Returns and stores the same array, not a copy. Setting it changes neither Width, Height
		/// nor Dim.
		/// </summary>
		public override byte[] BytesArray
		{
			get { return Data; }
			set { Data = value; }
		}

		/// <summary>
		/// Only the host array is dropped; Width, Height and Format still describe the texture.
		/// </summary>
		public override void ReleaseHostCopy()
		{
			Data = null;
		}
		#endregion
	}


	/// <summary>
	/// Tilt-map ubyte 2-component, each side runs -128 to 127 so that vertical
	/// tangent is (1,0,tan(theta)) and horizontal tangent is (0,1,tan(phi)).
	/// </summary>
	public class Texture7UV8 : Texture7
	{
		#region Constructors

		/// <summary>
		/// Defaults to Flat; nothing in this class reads it.
		/// </summary>
		public TextureMapping Mapping { get; set; } = TextureMapping.Flat;

		public Texture7UV8()
		{
			this.Format = RTformat.RT_FORMAT_UNSIGNED_BYTE2;
		}

		/// <summary>
		/// Returns standardized intensity-only texturemap from file such that grayscale value is 1.0 for white
		/// and 0.0 for black so that any value that is an integer division of 255 will have a unique value.
		/// Defaults to no scaling or other transformation (normalized bytes are in [0,1]).
		/// If processing a 3-component image use gamma tranformation to effect standard NTSC grayscale conversion.
		/// In all cases image files are opened with System.Drawing.Bitmap.
		/// In this class, of course, image is converted to grayscale and returned as a byte[].
		/// </summary>
		/// <param name="srcFileName"></param>
		/// <param name="prescale"></param>
		/// <param name="baseline"></param>
		/// <param name="exposure"></param>
		/// <param name="gamma"></param>
		public Texture7UV8(string srcFileName,
			float prescale = 1.0f,
			float baseline = 0.0f,
			float exposure = 1.0f,
			float gamma = 1.0f)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE2;
			Source = srcFileName;
			Prescale = prescale;
			Baseline = baseline;
			Exposure = exposure;
			Gamma = gamma;
			string message;
			if (!LoadData(out message)) throw new ApplicationException(message);
			Dim = 2;
		}

		public Texture7UV8(int length)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE2;
			Width = length;
			Height = 1;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		/// <summary>
		/// The array is stored by reference, as a 1 x length map that clamps at its ends.
		/// </summary>
		public Texture7UV8(UByteVector2[] texData)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE2;
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		public Texture7UV8(int width, int height)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE2;
			Width = width;
			Height = height;
			Dim = 2;
		}

		public Texture7UV8(UByteVector2[] texData, int width, int height)
		{
			// Checked in long before any field is set; see the Texture7Gray8 overload for the
			// overflow case.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE2;
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		#endregion

		#region Methods
		public void SetData(UByteVector2[] texData)
		{
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
		}

		public void SetData(UByteVector2[] texData, int width, int height)
		{
			// A mismatch throws before the old Data, Width and Height are replaced.
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		protected override bool LoadData(out string message, bool overwrite = true)
		{
			message = "Not implemented.";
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
				// Pinned only for the duration of f; a null or empty Data gives a zero pointer.
				fixed (UByteVector2* p = Data) { return f((IntPtr)p); }
			}
		}

		public override float[] DataArray
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		public override bool HasHostCopy()
		{
			return false;
		}

		public override bool HasHostBytesCopy() { return Data != null; }

		[JsonIgnore]
		public UByteVector2[] Data { get; private set; } = null;

		public override byte[] BytesArray
		{
			// Each get builds a new byte array. The setter parses from offset 0 and leaves Width
			// and Height unchanged.
			get { return SerializeHelper.ToArray(Data, false); }
			set { Data = SerializeHelper.UByteVector2FromArray(value, 0); }
		}

		public override void ReleaseHostCopy()
		{
			Data = null;
		}
		#endregion
	}

	/// <summary>
	/// RGBA images represented as ubyte byte buffers.
	/// </summary>
	public class Texture7RGBA8 : Texture7
	{
		#region Constructors

		public Texture7RGBA8()
		{
			this.Format = RTformat.RT_FORMAT_UNSIGNED_BYTE4;
		}

		/// <summary>
		/// Returns standardized RGBA color texturemap from file
		/// Defaults to no scaling or other transformation (normalized bytes are in [0,1]).
		/// In all cases image files are opened with System.Drawing.Bitmap.
		/// </summary>
		/// <param name="srcFileName"></param>
		/// <param name="prescale"></param>
		/// <param name="baseline"></param>
		/// <param name="exposure"></param>
		/// <param name="gamma"></param>
		public Texture7RGBA8(string srcFileName,
			float prescale = 1.0f,
			float baseline = 0.0f,
			float exposure = 1.0f,
			float gamma = 1.0f)
		{
			// A texture loaded from a file wraps at its edges, unlike the 1D constructors below,
			// which clamp.
			AddressMode = TextureAddressMode.Wrap;
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE4;
			Source = srcFileName;
			Prescale = prescale;
			Baseline = baseline;
			Exposure = exposure;
			Gamma = gamma;
			string message;
			if (!LoadData(out message)) throw new ApplicationException(message);
			Dim = 2;
		}

		public Texture7RGBA8(int length)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE4;
			Width = length;
			Height = 1;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		public Texture7RGBA8(UByteVector4[] texData)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE4;
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
			AddressMode = TextureAddressMode.Clamp;
		}

		public Texture7RGBA8(int width, int height)
		{
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE4;
			Width = width;
			Height = height;
			Dim = 2;
		}

		public Texture7RGBA8(UByteVector4[] texData, int width, int height)
		{
			if ((long)width * (long)height != texData.Length) throw new ArgumentException(dataLengthInconsistent);
			Format = RTformat.RT_FORMAT_UNSIGNED_BYTE4;
			Width = width;
			Height = height;
			Data = texData;
			Dim = 2;
		}

		#endregion

		#region Methods
		public void SetData(UByteVector4[] texData)
		{
			Width = texData.Length;
			Height = 1;
			Data = texData;
			Dim = 1;
		}

		public void SetData(UByteVector4[] texData, int width, int height)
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
				// A non-TIFF file goes through the 24 bpp reader, which still yields
				// four-component texels.
				if (ImageFileIO.IsTiff(Source))
					Data = ImageFileIO.ReadByteTextureRgbTiff(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
				else
					Data = ImageFileIO.ReadByteTextureRgb24bpp(Source, out m, out n, Prescale, Baseline, Exposure, Gamma);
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
				fixed (UByteVector4* p = Data) { return f((IntPtr)p); }
			}
		}

		public override float[] DataArray
		{
			get { return null; }
			set { }
		}

		public override bool HasHostCopy()
		{
			return false;
		}

		public override bool HasHostBytesCopy() { return Data != null; }


		[JsonIgnore]
		public UByteVector4[] Data { get; private set; } = null;

		public override byte[] BytesArray
		{
			get { return SerializeHelper.ToArray(Data, false); }
			// Each get allocates a new byte array; setting it does not change the dimensions.
			set { Data = SerializeHelper.UByteVector4FromArray(value, 0); }
		}

		public override void ReleaseHostCopy()
		{
			Data = null;
		}

		#endregion
	}
}
