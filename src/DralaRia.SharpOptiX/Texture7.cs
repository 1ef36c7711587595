using System;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.Serialization;
using System.Text;
using BitMiracle.LibTiff.Classic;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
	/// <summary>
	/// .NET managed counterpart (wrapper) for the native OptiX context texture sampler object.
	/// </summary>
	public abstract class Texture7
	{
		#region public fields

		/// <summary>
		/// Texture baseline shifting (subtracted before prescale).
		/// </summary>
		public float Baseline { get; set; } = 0;

		/// <summary>
		/// Json.NET calls ShouldSerialize methods by name, so each of these properties is written
		/// only when it differs from its default.
		/// </summary>
		public bool ShouldSerializeBaseline() => Baseline != 0f;

		/// <summary>
		/// Texture prescaling factor (affects source data, 1 = unaffected).
		/// </summary>
		public float Prescale { get; set; } = 1;

		public bool ShouldSerializePrescale() => Prescale != 1f;

		/// <summary>
		/// Texture exposure factor (affects display, 1 = unaffected).
		/// </summary>
		public float Exposure { get; set; } = 1;

		public bool ShouldSerializeExposure() => Exposure != 1f;

		/// <summary>
		/// Texture gamma correction factor (affects display, 1 = unaffected).
		/// </summary>
		public float Gamma { get; set; } = 1;

		public bool ShouldSerializeGamma() => Gamma != 1f;

		private string _source = string.Empty;

		/// <summary>
		/// Source to load texture data from.
		/// </summary>
		public string Source
		{
			get => _source;
			// Double backslashes are replaced first and single ones second, so "a\\b\c" becomes
			// "a/b/c" with one separator each. Assigning null throws, because Replace is called on
			// the value.
			set => _source = value.Replace(@"\\", @"/").Replace('\\', '/');
		}

		/// <summary>
		/// Source is written only when it holds more than whitespace.
		/// </summary>
		public bool ShouldSerializeSource() => !string.IsNullOrWhiteSpace(Source);

		/// <summary>
		/// Texture width.
		/// </summary>
		public int Width { get; set; } = 0;

		/// <summary>
		/// Width, Height and Dim are written only when there is no Source. With a Source they come
		/// back from LoadData on deserialization.
		/// </summary>
		public bool ShouldSerializeWidth() => string.IsNullOrWhiteSpace(Source);

		/// <summary>
		/// Texture height.
		/// </summary>
		public int Height { get; set; } = 0;

		public bool ShouldSerializeHeight() => string.IsNullOrWhiteSpace(Source);

		/// <summary>
		/// Texture dimension.
		/// </summary>
		public int Dim { get; set; } = 2;

		public bool ShouldSerializeDim() => string.IsNullOrWhiteSpace(Source);

		/// <summary>
		/// Texture internal texel data format.
		/// </summary>
		public RTformat Format { get; set; }
		
		/// <summary>
		/// Bits-per-channel of the internal texture data representation.
		/// </summary>
		[JsonIgnore]
		public uint BitsPerChannel
		{
			get
			{
				// Only the float, unsigned byte and unsigned short formats are known here. Any
				// other Format throws, and so do NChannels and PixelSize.
				switch (Format)
				{
					case RTformat.RT_FORMAT_FLOAT:
					case RTformat.RT_FORMAT_FLOAT2:
					case RTformat.RT_FORMAT_FLOAT4:
						return 32;

					case RTformat.RT_FORMAT_UNSIGNED_BYTE:
					case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
					case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
						return 8;

					case RTformat.RT_FORMAT_UNSIGNED_SHORT:
					case RTformat.RT_FORMAT_UNSIGNED_SHORT2:
					case RTformat.RT_FORMAT_UNSIGNED_SHORT4:
						return 16;

					default:
						throw new NotSupportedException(formatNotSupported);
				}
			}
		}

		/// <summary>
		/// Number of channels of the internal texture data representation.
		/// </summary>
		[JsonIgnore]
		public uint NChannels
		{
			get
			{
				// PixelSize is NChannels times bytes per channel. FLOAT4 gives 4 * (32 >> 3) = 16
				// bytes and UNSIGNED_BYTE2 gives 2 * 1 = 2.
				switch (Format)
				{
					case RTformat.RT_FORMAT_FLOAT:
					case RTformat.RT_FORMAT_UNSIGNED_BYTE:
					case RTformat.RT_FORMAT_UNSIGNED_SHORT:
						return 1;

					case RTformat.RT_FORMAT_FLOAT2:
					case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
					case RTformat.RT_FORMAT_UNSIGNED_SHORT2:
						return 2;

					case RTformat.RT_FORMAT_FLOAT4:
					case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
					case RTformat.RT_FORMAT_UNSIGNED_SHORT4:
						return 4;

					default:
						throw new NotSupportedException(formatNotSupported);
				}
			}
		}

		/// <summary>
		/// Internal texel memory footprint.
		/// </summary>
		[JsonIgnore]
		public uint PixelSize => NChannels * (BitsPerChannel >> 3);

		/// <summary>
		/// Texel data addressing mode.
		/// </summary>
		public TextureAddressMode AddressMode { get; set; } = TextureAddressMode.Mirror;

		/// <summary>
		/// Texel data interpolation mode.
		/// </summary>
		public TextureFilterMode FilterMode { get; set; } = TextureFilterMode.Trilinear;

		/// <summary>
		/// Host texel data as float array.
		/// </summary>
		public abstract float[] DataArray { get; set; }

		/// <summary>
		/// Denotes whether there is anything to serialize or not.
		/// </summary>
		/// <returns><c>true</c> if there is anything to serialize, <c>false</c> otherwise.</returns>
		public bool ShouldSerializeDataArray() => string.IsNullOrWhiteSpace(Source) && HasHostCopy();

		/// <summary>
		/// Checks whether the copy of the texture data (float representation) is available.
		/// </summary>
		/// <returns><c>true</c> on successful check, <c>false</c> otherwise.</returns>
		public abstract bool HasHostCopy();

		/// <summary>
		/// Host texel data as byte array.
		/// </summary>
		public abstract byte[] BytesArray { get; set; }

		/// <summary>
		/// Denotes whether there is anything to serialize or not.
		/// </summary>
		/// <returns><c>true</c> if there is anything to serialize, <c>false</c> otherwise.</returns>
		public bool ShouldSerializeBytesArray() => string.IsNullOrWhiteSpace(Source) && HasHostBytesCopy();

		/// <summary>
		/// Checks whether the copy of the texture data (byte representation) is available.
		/// </summary>
		/// <returns><c>true</c> on successful check, <c>false</c> otherwise.</returns>
		public abstract bool HasHostBytesCopy();

		/// <summary>
		/// Discards the copies (both float and byte representation) of the texture data from host.
		/// </summary>
		public abstract void ReleaseHostCopy();
		#endregion

		#region data access

		protected static readonly string dataLengthInconsistent = "Texture data length not equal to width * height.";
		protected static readonly string formatNotSupported = "Texture format not supported.";

		/// <summary>
		/// With overwrite false an existing host copy is kept, and only a missing one is loaded
		/// from Source.
		/// </summary>
		protected abstract bool LoadData(out string message, bool overwrite = true);
		protected abstract bool Validate(out string message);
		/// <summary>
		/// Pins the host array for the duration of f, so the pointer passed to f must not be used
		/// after f returns.
		/// </summary>
		public abstract bool ApplyToFixed(Func<IntPtr, bool> f);
		#endregion

		#region constructors

		/// <summary>
		/// Attempts to construct from a file.
		/// </summary>
		/// <param name="srcFileName">Path to a source image file.</param>
		/// <param name="dstFormat">Desired texture texel format.</param>
		/// <param name="prescale">Texture prescaling factor (affects source data, 1 = unaffected).</param>
		/// <param name="baseline">Texture baseline shifting (subtracted before prescale).</param>
		/// <param name="exposure">Texture exposure factor (affects display, 1 = unaffected).</param>
		/// <param name="gamma">Texture gamma correction factor (affects display, 1 = unaffected).</param>
		/// <returns>Wrapper object.</returns>
		public static Texture7 Create(string srcFileName, RTformat dstFormat, float prescale = 1f, float baseline = 0f, float exposure = 1f, float gamma = 1f)
		{
			// Only the float and unsigned byte formats have a file-backed subclass. FLOAT2 always
			// gets the Flat tilt mapping, and the unsigned short formats throw.
			switch (dstFormat) 
			{
				case RTformat.RT_FORMAT_FLOAT:
					return new Texture7Gray(srcFileName, prescale, baseline, exposure, gamma);

				case RTformat.RT_FORMAT_FLOAT2:
					return new Texture7UV(srcFileName, prescale, baseline, exposure, gamma, TextureMapping.Flat);

				case RTformat.RT_FORMAT_FLOAT4:
					return new Texture7RGBA(srcFileName, prescale, baseline, exposure, gamma);

				case RTformat.RT_FORMAT_UNSIGNED_BYTE:
					return new Texture7Gray8(srcFileName, prescale, baseline, exposure, gamma);

				case RTformat.RT_FORMAT_UNSIGNED_BYTE2:
					return new Texture7UV8(srcFileName, prescale, baseline, exposure, gamma);
					
				case RTformat.RT_FORMAT_UNSIGNED_BYTE4:
					return new Texture7RGBA8(srcFileName, prescale, baseline, exposure, gamma);

				default:
					throw new NotSupportedException(formatNotSupported);
			}
		}

		/// <summary>
		/// Default ctor.
		/// </summary>
		protected Texture7()
		{
		}
		#endregion

		#region data registration

		/// <summary>
		/// Native context to which it is registered.
		/// </summary>
		[JsonIgnore]
		public uint Context { get; private set; }

		/// <summary>
		/// Json.NET calls this after the properties are populated, so Source, the factors and any
		/// DataArray are already set.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserialized(StreamingContext context)
		{
			// LoadData runs before Validate, so a texture read from its Source has Data, Width and
			// Height filled in before the length check. With overwrite false, data already
			// restored from DataArray is kept and the file is not read. Whichever step fails first
			// supplies the message that is thrown.
			if (!LoadData(out string msg, overwrite: false) || !Validate(out msg))
			{
				throw new ApplicationException(msg);
			}
		}

		/// <summary>
		/// Checks whether it is registered with a specific native context or not.
		/// </summary>
		public bool IsRegistered(uint context) => Context == context;

		/// <summary>
		/// Registers the texture with a specific context using its internal constant host data representation.
		/// </summary>
		public unsafe bool Register(uint context)
		{
			// A texture registers with one context only. A nonzero Context means it is already
			// registered, and the call returns false without touching the native side.
			if (Context != 0)
			{
				return false;
			}

			// Context is assigned before the upload, so it stays set even when the upload throws,
			// and later Register calls then return false.
			Context = context;

			StringBuilder err = new StringBuilder(256);

			// The result of ApplyToFixed is not checked, so failure surfaces only as the exception
			// below. With no host copy the pointer is zero, because fixed on a null array yields a
			// null pointer.
			ApplyToFixed(ptr =>
			{
				Handle = Dll7.ApiSetupTexture(
				   context,
				   (uint)Width, (uint)Height,
				   BitsPerChannel, NChannels,
				   (uint)AddressMode, (uint)FilterMode,
				   ptr.ToPointer(), // host data pointer
				   false, // host memory data source
				   err // diagnostics
				);

				if (Handle == 0)
				{
					string msg = "Texture upload failed.";

					// Native diagnostics are appended only when the buffer holds more than one
					// character.
					if (err.Length > 1)
					{
						msg += Environment.NewLine + err.ToString();
					}

					throw new ApplicationException(msg);
				}

				return true;
			});
					
			return true;
		}

		/// <summary>
		/// Registers the texture with a specific context using raw GPU/CPU data array (of float)
		/// </summary>
		public unsafe bool Register(uint context, IntPtr data, bool is_gpu, int length)
		{
			if (Context != 0)
			{
				return false;
			}
			
			Context = context;

			// Raw data is always treated as a 1D strip of length texels, replacing the size and
			// dimension the texture had.
			Width = length;
			Height = 1;
			Dim = 1;

			StringBuilder err = new StringBuilder(256);

			Handle = Dll7.ApiSetupTexture(
				context,
				(uint)Width, (uint)Height,
				BitsPerChannel, NChannels,
				(uint)AddressMode, (uint)FilterMode,
				data.ToPointer(), // data pointer
				is_gpu, // memory data source
				err // diagnostics
			);

			if (Handle == 0)
			{
				string msg = "Texture upload failed.";

				if (err.Length > 1)
				{
					msg += Environment.NewLine + err.ToString();
				}

				throw new ApplicationException(msg);
			}

			// After the upload the raw data is also mirrored into the host array, if one exists.
			// The byte count is texels times PixelSize: 100 FLOAT4 texels give 100 * 16 = 1600
			// bytes, so the host array must hold at least that many texels.
			ApplyToFixed(ptr =>
			{
				if(ptr != IntPtr.Zero)
				{ 
					// Device data is copied back to the host, while host data needs only a plain
					// memory copy.
					if (is_gpu)
						return OS.CopyFromDevice(ptr, data, (ulong)(length * PixelSize));
					OS.MemCpy(ptr, data, length * PixelSize);
				}
				return true;
			});

			return true;
		}

		/// <summary>
		/// Registers the texture with a specific context using raw GPU/CPU data array (of float)
		/// </summary>
		public unsafe bool Register(uint context, IntPtr data, bool is_gpu, int width, int height)
		{
			if (Context != 0)
			{
				return false;
			}
			

			// A 2D upload replaces the stored size with width x height and sets Dim to 2.
			Context = context;
			Width = width;
			Height = height;
			Dim = 2;

			StringBuilder err = new StringBuilder(256);

			Handle = Dll7.ApiSetupTexture(
				context,
				(uint)Width, (uint)Height,
				BitsPerChannel, NChannels,
				(uint)AddressMode, (uint)FilterMode,
				data.ToPointer(), // data pointer
				is_gpu, // memory data source
				err // diagnostics
			);

			if (Handle == 0)
			{
				string msg = "Texture upload failed.";

				if (err.Length > 1)
				{
					msg += Environment.NewLine + err.ToString();
				}

				throw new ApplicationException(msg);
			}

			// This mirrors the data as in the 1D case, using width * height texels. 64 x 32 FLOAT2
			// texels give 2048 * 8 = 16384 bytes.
			ApplyToFixed(ptr =>
			{
				if (ptr != IntPtr.Zero)
				{
					if (is_gpu)
						return OS.CopyFromDevice(ptr, data, (ulong)(width * height * PixelSize));
					OS.MemCpy(ptr, data, width * height * PixelSize);
				}
				return true;
			});

			return true;
		}

		/// <summary>
		/// Native .NET wrapper handle.
		/// </summary>
		[JsonIgnore]
		public uint Handle { get; private set; }

		/// <summary>
		/// Wrapper cast to handle (for interoperability)
		/// </summary>
		/// <param name="texture">.NET wrapper object</param>
		/// <returns>Wrapper handle</returns>
		public static implicit operator uint(Texture7 texture) => texture.Handle;

		/// <summary>
		/// Cast wrapper handle to <c>uint</c>.
		/// </summary>
		/// <returns>Handle.</returns>
		public uint ToUInt32() => Handle;

		/// <summary>
		/// Checks if a texture is valid.
		/// </summary>
		/// <param name="texture">Texture to check.</param>
		/// <returns><c>true</c> on valid wrapper, <c>false</c> otherwise.</returns>
		public static bool IsValid(Texture7 texture) => texture != null && texture.Handle != 0;
		#endregion

		#region public methods

		/// <summary>
		/// Uploads the host data to the GPU.
		/// </summary>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public unsafe bool Update()
		{
			// An unregistered texture has no native handle, so Update reports false instead of
			// throwing.
			if (Handle == 0)
			{
				return false;
			}

			StringBuilder err = new StringBuilder(256);
						

			if(!ApplyToFixed(ptr =>
			{
				// The native call signals success with 1, and any other value leads to the
				// exception below. Only the size is passed, so format and channel layout stay as
				// they were at registration.
				return Dll7.ApiUpdateTexture(
					Context,
					Handle,
					(uint)Width, (uint)Height,
					ptr.ToPointer(), // host data pointer
					false, // host memory data source
					err // diagnostics
				) == 1;
			}))
			{
				string msg = "Texture update failed.";

				if (err.Length > 1)
				{
					msg += Environment.NewLine + err.ToString();
				}

				throw new ApplicationException(msg);
			}

			return true;
		}

		/// <summary>
		/// Uploads the given data to the GPU.
		/// </summary>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public unsafe bool Update(IntPtr data, bool is_gpu, int length)
		{
			if (Handle == 0)
			{
				return false;
			}

			// The native texture is reshaped to a 1D strip of length texels before the upload,
			// replacing the stored size.
			Width = length;
			Height = 1;
			Dim = 1;
			StringBuilder err = new StringBuilder(256);

			if (Dll7.ApiUpdateTexture(
					Context,
					Handle,
					(uint)Width, (uint)Height,
					data.ToPointer(), // data pointer
					is_gpu, // memory data source
					err // diagnostics
				) != 1)
			{
				string msg = "Texture update failed.";

				if (err.Length > 1)
				{
					msg += Environment.NewLine + err.ToString();
				}

				throw new ApplicationException(msg);
			}

			ApplyToFixed(ptr =>
			{
				if (ptr != IntPtr.Zero)
				{
					if (is_gpu)
						return OS.CopyFromDevice(ptr, data, (ulong)(length * PixelSize));
					OS.MemCpy(ptr, data, length * PixelSize);
				}
				return true;
			});

			return true;
		}

		/// <summary>
		/// Uploads the given data to the GPU.
		/// </summary>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public unsafe bool Update(IntPtr data, bool is_gpu, int width, int height)
		{
			if (Handle == 0)
			{
				return false;
			}

			Width = width;
			Height = height;
			Dim = 2;
			StringBuilder err = new StringBuilder(256);

			if (Dll7.ApiUpdateTexture(
					Context,
					Handle,
					(uint)Width, (uint)Height,
					data.ToPointer(), // data pointer
					is_gpu, // memory data source
					err // diagnostics
				) != 1)
			{
				string msg = "Texture update failed.";

				if (err.Length > 1)
				{
					msg += Environment.NewLine + err.ToString();
				}

				throw new ApplicationException(msg);
			}

			ApplyToFixed(ptr =>
			{
				if (ptr != IntPtr.Zero)
				{
					if (is_gpu)
						return OS.CopyFromDevice(ptr, data, (ulong)(width * height * PixelSize));
					OS.MemCpy(ptr, data, width * height * PixelSize);
				}
				return true;
			});

			return true;
		}
		#endregion
	}
}
