using System;
using System.Collections.Generic;
using System.Numerics;
using Newtonsoft.Json;

namespace DralaRia.SharpOptiX
{
	/// <summary>
	/// .NET managed counterpart (wrapper) for the native OptiX context camera object.
	/// </summary>
	public class Camera7 : IDescribable
	{
		#region public fields

		/// <summary>
		/// Camera position.
		/// </summary>
		[JsonConverter(typeof(Vector3Converter))]
		public Vector3 Eye { get; private set; } = new Vector3(0f, 0f, 1f);

		/// <summary>
		/// Camera target position.
		/// </summary>
		[JsonConverter(typeof(Vector3Converter))]
		public Vector3 Target { get; private set; } = new Vector3(0);

		/// <summary>
		/// Camera up vector.
		/// </summary>
		[JsonConverter(typeof(Vector3Converter))]
		public Vector3 Up { get; private set; } = new Vector3(0f, 1f, 0f);

		/// <summary>
		/// Camera screen distance multiplier.
		/// </summary>
		public float FocalScale { get; private set; } = 1f;

		/// <summary>
		/// Camera aperture radius.
		/// </summary>
		public float ApertureRadius { get; private set; } = 0.1f;

		/// <summary>
		/// Camera aperture fraction.
		/// </summary>
		public float ApertureFract { get; private set; } = 0.15f;

		/// <summary>
		/// Camera out-of-DOF blur.
		/// </summary>
		public float Blur { get; private set; } = 1f;

		/// <summary>
		/// Vertical camera FoV angle.
		/// </summary>
		public float FoV { get; private set; } = 35f;

		/// <summary>
		/// Camera sensor X/Y ratio.
		/// </summary>
		public float Rxy { get; private set; } = 1f;

		/// <summary>
		/// Camera optical center (normalized).
		/// </summary>
		[JsonConverter(typeof(Vector2Converter))]
		public Vector2 Cxy { get; private set; } = new Vector2(0.5f);

		/// <summary>
		/// Camera sensor height (mm).
		/// </summary>
		public float SensorHeight { get; private set; } = 24;

		/// <summary>
		/// Camera mask/signal textures.
		/// </summary>
		public List<string> Textures { get; private set; } = new List<string>(8);

		#endregion

		#region constructors

		/// <summary>
		/// Constructs a half-initialized instance for later registration.
		/// </summary>
		[JsonConstructor]
		protected Camera7(
			string rayGeneration,
			WorkDistribution workDistribution,
			Vector3 eye,
			Vector3 target,
			Vector3 up,
			float apertureRadius,
			float apertureFract,
			float focalScale,
			float swirl,
			float bokehVignette,
			float chromaL,
			float chromaT,
			float fov,
			float rxy,
			Vector2 cxy,
			float sensorHeight,
			float blur,
			bool gimbalLock,
			string[] camTextures
		)
		{
			// Json.NET uses this constructor. It sets state only, with no registration, so Context
			// and Handle stay 0 until Register. Constructor parameters missing from the JSON
			// arrive as their defaults, such as chroma values that were skipped at 0.
			RayGeneration = rayGeneration;
			WorkDistribution = workDistribution;
			Eye = eye;
			Target = target;
			Up = up;
			ApertureRadius = apertureRadius;
			ApertureFract = apertureFract;
			FocalScale = focalScale;
			Swirl = swirl;
			BokehVignette = bokehVignette;
			ChromaL = chromaL;
			ChromaT = chromaT;
			FoV = fov;
			Rxy = rxy;
			Cxy = cxy;
			SensorHeight = sensorHeight;
			Blur = blur;
			GimbalLock = gimbalLock;

			// camTextures is null when the JSON left out an empty texture list (see
			// ShouldSerializeTextures).
			if (camTextures != null)
			{
				Textures.AddRange(camTextures);
			}
		}

		/// <summary>
		/// Constructs and registers a fully initialized instance.
		/// </summary>
		public Camera7(
			uint context,
			string rayGeneration,
			WorkDistribution workDistribution,
			Vector3 eye,
			Vector3 target,
			Vector3 up,
			float apertureRadius,
			float apertureFract,
			float focalScale,
			float swirl,
			float bokehVignette,
			float chromaL,
			float chromaT,
			float fov,
			float rxy,
			Vector2 cxy,
			float sensorHeight,
			float blur,
			bool gimbalLock,
			string[] camTextures,
			Dictionary<string, Texture7> textures
		)
		{
			RayGeneration = rayGeneration;
			WorkDistribution = workDistribution;
			Eye = eye;
			Target = target;
			Up = up;
			ApertureRadius = apertureRadius;
			ApertureFract = apertureFract;
			FocalScale = focalScale;
			Swirl = swirl;
			BokehVignette = bokehVignette;
			ChromaL = chromaL;
			ChromaT = chromaT;
			FoV = fov;
			Rxy = rxy;
			Cxy = cxy;
			SensorHeight = sensorHeight;
			Blur = blur;
			GimbalLock = gimbalLock;

			// Names keep their order, and Register resolves them to handles in that same order.
			if (camTextures != null)
			{
				Textures.AddRange(camTextures);
			}

			// This throws when Register returns false, which includes a zero native handle. A
			// missing texture name throws from Register itself.
			if (!Register(context, textures))
			{
				throw new ApplicationException("Camera setup failed.");
			}
		}

		#endregion

		#region registration

		/// <summary>
		/// Native context to which it is registered.
		/// </summary>
		[JsonIgnore]
		public uint Context { get; private set; }

		/// <summary>
		/// Registers the camera with a specific context.
		/// </summary>
		public unsafe bool Register(uint context, Dictionary<string, Texture7> textures)
		{
			// Context 0 marks an unregistered camera; a second call returns false without touching
			// the native side.
			if (Context != 0)
			{
				return false;
			}
			// Context is set before the texture lookup, so if a missing name makes Register throw,
			// later Register calls on this instance return false.
			Context = context;

			// textures is read only when Textures has names, so a null dictionary is accepted for
			// a camera without textures.
			uint[] ids = new uint[Textures.Count];

			for (int i = 0; i < ids.Length; ++i)
			{
				if(textures.TryGetValue(Textures[i], out var tex))
				{
					// A texture not yet known to this context is registered here before its handle
					// is taken.
					if (!tex.IsRegistered(context))
					{
						tex.Register(context);
					}
					ids[i] = tex.Handle;
				}
				else
				{
					throw new ApplicationException("Camera texture not found.");
				}
			}

			// For an empty array the fixed pointer is null, and it is passed with a count of 0.
			fixed (uint* pids = ids)
			{
				// WorkDistribution crosses as a uint. SensorHeight is not among the values sent.
				Handle = Dll7.ApiSetupCamera(
					context,
					RayGeneration,
					(uint)WorkDistribution,
					Eye,
					Target,
					Up,
					FoV,
					Rxy,
					Cxy,
					ApertureRadius,
					ApertureFract,
					FocalScale,
					Swirl,
					BokehVignette,
					ChromaL,
					ChromaT,
					Blur,
					GimbalLock,
					pids,
					(uint)Textures.Count
				);
			}

			// Success here means a nonzero native handle.
			return Handle != 0;
		}

		/// <summary>
		/// Native .NET wrapper handle.
		/// </summary>
		[JsonIgnore]
		public uint Handle { get; private set; }

		/// <summary>
		/// <c>true</c> if is the default camera, <c>false</c> otherwise.
		/// </summary>
		public bool IsCurrent { get; set; }

		/// <summary>
		/// Wrapper cast to handle (for interoperability).
		/// </summary>
		/// <param name="camera">.NET wrapper object.</param>
		/// <returns>Wrapper handle.</returns>
		public static implicit operator uint(Camera7 camera) => camera.Handle;

		/// <summary>
		/// Ray generation program file name. 
		/// </summary>
		public string RayGeneration { get; private set; }

		/// <summary>
		/// Task distribution mode.
		/// </summary>
		public WorkDistribution WorkDistribution { get; private set; }

		#endregion

		#region camera control

		/// <summary>
		/// Moves the entire camera.
		/// </summary>
		/// <param name="shift">Shift vector.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool MoveBy(Vector3 shift, bool update = true)
		{
			Eye += shift;
			Target += shift;
			// Native calls return 1 on success, and any other value counts as failure. Using &
			// runs both calls even if the first fails, and only the second carries update. Eye and
			// Target have already changed, whatever the calls return.
			return
				(Dll7.ApiSetCameraEye(Context, Handle, Eye, false) == 1) &
				(Dll7.ApiSetCameraTarget(Context, Handle, Target, update) == 1);
		}

		/// <summary>
		/// Moves the entire camera in local coordinate system.
		/// </summary>
		/// <param name="shift">Shift vector.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool MoveByLocal(Vector3 shift, bool update = true)
		{
			// Precondition: Eye differs from Target and Up is not parallel to the view line, or
			// Normalize gives NaN. X moves along camRight, Y along Up as given, and Z away from
			// Target, so (0,0,2) backs off 2 units.
			Vector3 viewDir = Vector3.Normalize(Eye - Target);
			Vector3 camUp = Vector3.Normalize(Up);
			Vector3 camRight = Vector3.Normalize(Vector3.Cross(camUp, viewDir));

			shift = (shift.X * camRight + shift.Y * camUp + shift.Z * viewDir);

			return MoveBy(shift, update);
		}

		/// <summary>
		/// Composes a 4D transformation matrix from yaw, pitch, roll rotation angles.
		/// </summary>
		/// <param name="rot">Rotation vector containing yaw, pitch, roll angles.</param>
		/// <returns>Transformation matrix.</returns>
		private Matrix4x4 GetYawPitchRoll(Vector3 rot)
		{
			// The axes come from the pose before rotation, and camUp is not made perpendicular to
			// viewDir. Angles are in radians.
			Vector3 viewDir = Vector3.Normalize(Eye - Target);
			Vector3 camUp = Vector3.Normalize(Up);
			
			Matrix4x4 rotX = Matrix4x4.CreateFromAxisAngle(
				Vector3.Normalize(Vector3.Cross(camUp, viewDir)),
				rot.X
			);
			Matrix4x4 rotY = Matrix4x4.CreateFromAxisAngle(camUp, rot.Y);
			// With row vectors the left factor applies first: the viewDir turn (rot.Z), then
			// rot.X, then rot.Y.
			return 
				Matrix4x4.CreateFromAxisAngle(viewDir, rot.Z) * rotX * rotY;
		}

		/// <summary>
		/// Rotates the entire camera.
		/// </summary>
		/// <param name="m">Transformation matrix to apply.</param>
		/// <param name="center">The center of rotation.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool RotateBy(Matrix4x4 m, Vector3 center, bool update = true)
		{
			// Up is carried as the point one Up step from Eye, so any translation in m cancels
			// when Eye is subtracted back.
			Vector3 up = Eye + Up - center;

			up = Vector3.Transform(up, m);

			Eye = Vector3.Transform(Eye - center, m) + center;
			Target = Vector3.Transform(Target - center, m) + center;
			Up = up + center - Eye;

			// Only the last call passes update, so the three changes reach the native side as one.
			return (Dll7.ApiSetCameraEye(Context, Handle, Eye, false) == 1) &
				(Dll7.ApiSetCameraTarget(Context, Handle, Target, false) == 1) &
				(Dll7.ApiSetCameraUp(Context, Handle, Up, update) == 1);
		}

		/// <summary>
		/// Rotates the entire camera in local coordinates.
		/// </summary>
		/// <param name="rot">Rotation vector containing yaw, pitch, roll angles.</param>
		/// <param name="center">The center of rotation.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool RotateByLocal(Vector3 rot, Vector3 center, bool update = true)
		{
			return RotateBy(GetYawPitchRoll(rot), center, update);
		}

		/// <summary>
		/// Sets camera eye position.
		/// </summary>
		/// <param name="eye">Wanted eye position.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetEye(Vector3 eye, bool update = true)
		{
			// An unchanged value skips the native call and reports success. The field changes only
			// when the native call returns 1.
			if(eye != Eye)
			{ 
				bool f = Dll7.ApiSetCameraEye(Context, Handle, eye, update) == 1;
				if (f)
				{
					Eye = eye;
				}
				return f;
			}
			return true;
		}
		
		/// <summary>
		/// Rotates camera eye position relative to the target.
		/// </summary>
		/// <param name="from">Initial point coordinates.</param>
		/// <param name="to">Final point coordinates.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public unsafe bool RotateEye(Vector2 from, Vector2 to, bool update = true)
		{
			// Only the drag delta is sent, and the native side computes the new pose. For example,
			// going from (0.2,0.5) to (0.3,0.5) passes (0.1,0).
			bool f = Dll7.ApiRotateCameraEye(Context, Handle, to.X - from.X, to.Y - from.Y, update) == 1;
			
			if (f)
			{
				Vector3 buf = default; // New values

				// Eye and then Up are read into one buffer in turn. A failed read makes the result
				// false, but the buffer is still copied.
				f &= Dll7.ApiGetCameraEye(Context, Handle, &buf) == 1;
				Eye = buf;

				f &= Dll7.ApiGetCameraUp(Context, Handle, &buf) == 1;
				Up = buf;
			}

			return f;
		}

		/// <summary>
		/// Rotates camera eye position relative to the target.
		/// </summary>
		/// <param name="m">Transformation matrix to apply.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool RotateEye(Matrix4x4 m, bool update = true)
		{
			Vector3 up = Eye + Up - Target;

			up = Vector3.Transform(up, m);

			// Eye turns about the fixed Target.
			Eye = Vector3.Transform(Eye - Target, m) + Target;
			Up = up + Target - Eye;

			return (Dll7.ApiSetCameraEye(Context, Handle, Eye, false) == 1) &
				(Dll7.ApiSetCameraUp(Context, Handle, Up, update) == 1);
		}

		/// <summary>
		/// Rotates camera eye position relative to the target using yaw, pitch, roll.
		/// </summary>
		/// <param name="rot">Rotation vector containing yaw, pitch, roll angles.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool RotateEyeLocal(Vector3 rot, bool update = true)
		{
			return RotateEye(GetYawPitchRoll(rot), update);
		}

		/// <summary>
		/// Sets camera target.
		/// </summary>
		/// <param name="target">Wanted target position.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetTarget(Vector3 target, bool update = true)
		{
			if (target != Target)
			{
				bool f = Dll7.ApiSetCameraTarget(Context, Handle, target, update) == 1;
				if (f)
				{
					Target = target;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Rotates camera target relative to the eye position.
		/// </summary>
		/// <param name="from">Initial point coordinates.</param>
		/// <param name="to">Final point coordinates.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public unsafe bool RotateTarget(Vector2 from, Vector2 to, bool update = true)
		{
			bool f = Dll7.ApiRotateCameraTarget(Context, Handle, to.X - from.X, to.Y - from.Y, update) == 1;

			if(f)
			{
				Vector3 buf = default; // New values

				// This is the same readback as in RotateEye, here for Target and Up.
				f &= Dll7.ApiGetCameraTarget(Context, Handle, &buf) == 1;
				Target = buf;
				
				f &= Dll7.ApiGetCameraUp(Context, Handle, &buf) == 1;
				Up = buf;
			}

			return f;
		}

		/// <summary>
		/// Rotates camera target relative to the eye position.
		/// </summary>
		/// <param name="m">Transformation matrix to apply.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool RotateTarget(Matrix4x4 m, bool update = true)
		{
			// Target turns about the fixed Eye.
			Target = Vector3.Transform(Target - Eye, m) + Eye;
			Up = Vector3.Transform(Up, m);

			return (Dll7.ApiSetCameraTarget(Context, Handle, Target, false) == 1) &
				(Dll7.ApiSetCameraUp(Context, Handle, Up, update) == 1);
		}

		/// <summary>
		/// Rotates camera target relative to the eye position using yaw, pitch, roll.
		/// </summary>
		/// <param name="rot">Rotation vector containing yaw, pitch, roll angles.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool RotateTargetLocal(Vector3 rot, bool update = true)
		{
			return RotateTarget(GetYawPitchRoll(rot), update);
		}
		
		/// <summary>
		/// Sets camera 'up' vector.
		/// </summary>
		/// <param name="up">Wanted 'up' vector.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetUp(Vector3 up, bool update = true)
		{
			if (up != Up)
			{
				bool f = Dll7.ApiSetCameraUp(Context, Handle, up, update) == 1;
				if (f)
				{
					Up = up;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Sets the depth of field relative to the distance to the target.
		/// </summary>
		/// <param name="focus">Depth of field.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetFocusRelative(float focus, bool update = true)
		{
			focus = Math.Max(focus, 0.001f);
			focus = Math.Min(focus, 100f);
			// The range is [0.001, 100]: 0 becomes 0.001 and 250 becomes 100. A value that clamps
			// to the current one, such as 250 when FocalScale is already 100, returns true without
			// a native call.
			if (focus != FocalScale)
			{
				bool f = (Dll7.ApiSetCameraFocus(Context, Handle, focus, update) == 1);
				if (f)
				{
					FocalScale = focus;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Sets the depth of field relative to world coordinate system.
		/// </summary>
		/// <param name="focus">Depth of field.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetFocusAbsolute(float focus, bool update = true)
		{
			// This turns a world distance into a fraction of the Eye–Target distance: focus 5 at
			// 10 units gives 0.5.
			focus /= (Target - Eye).Length();
			return SetFocusRelative(focus, update);
		}

		/// <summary>
		/// PSF relative defocused parts brightness.
		/// </summary>
		public float ChromaL { get; private set; }

		/// <summary>
		/// Json.NET leaves ChromaL out when it is 0 or negative, and it then deserializes as 0.
		/// </summary>
		public bool ShouldSerializeChromaL() => ChromaL > 0f;

		/// <summary>
		/// Bokeh 'signal'/'mask' vs brightness (blink) threshold.
		/// </summary>
		public float ChromaT { get; private set; }

		/// <summary>
		/// Denotes whether to serialize <see cref="ChromaT"/> or not.
		/// </summary>
		/// <returns><c>true</c> if there is anything to serialize, <c>false</c> otherwise.</returns>
		public bool ShouldSerializeChromaT() => ChromaT > 0f;

		/// <summary>
		/// Sets the camera aperture radius.
		/// </summary>
		/// <param name="aperture">Camera aperture.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetAperture(float aperture, bool update = true)
		{
			// The aperture is kept in [0.001, 100].
			aperture = Math.Max(aperture, 0.001f);
			aperture = Math.Min(aperture, 100f);
			if (aperture != ApertureRadius)
			{
				bool f = Dll7.ApiSetCameraAperture(Context, Handle, aperture, update) == 1;
				if (f)
				{
					ApertureRadius = aperture;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Sets PSF swirl degree.
		/// </summary>
		/// <param name="swirl">Swirl factor.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetSwirl(float swirl, bool update = true)
		{
			// Swirl is kept in [-3, 3]; for example, -5 becomes -3.
			swirl = Math.Max(swirl, -3f);
			swirl = Math.Min(swirl, 3f);
			
			if (swirl != Swirl)
			{
				bool f = Dll7.ApiSetCameraSwirl(Context, Handle, swirl, update) == 1;
				if (f)
				{
					Swirl = swirl;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// PSF swirl degree.
		/// </summary>
		public float Swirl { get; private set; }

		/// <summary>
		/// Fraction of PSF increase in size on vign.
		/// </summary>
		/// <param name="bokehVignette">Bokeh vignette factor.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetBokehVignette(float bokehVignette, bool update = true)
		{
			// The value is kept in [0, 1].
			bokehVignette = Math.Max(bokehVignette, 0f);
			bokehVignette = Math.Min(bokehVignette, 1f);

			if (bokehVignette != BokehVignette)
			{
				bool f = Dll7.ApiSetCameraBokehVignette(Context, Handle, bokehVignette, update) == 1;
				if (f)
				{
					BokehVignette = bokehVignette;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Fraction of PSF increase in size on vign.
		/// </summary>
		public float BokehVignette { get; private set; }

		/// <summary>
		/// Vertical FoV angle.
		/// </summary>
		/// <param name="fov">FoV angle.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetFoV(float fov, bool update = true)
		{
			// FoV is kept in [0.01, 358].
			fov = Math.Max(fov, 0.01f);
			fov = Math.Min(fov, 358f);
			if (fov != FoV)
			{
				bool f = Dll7.ApiSetCameraFov(Context, Handle, fov, update) == 1;
				if (f)
				{
					FoV = fov;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Camera sensor X/Y ratio.
		/// </summary>
		/// <param name="rxy">sensor X/Y ratio.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetRxy(float rxy, bool update = true)
		{
			// Rxy is kept in [0.01, 100].
			rxy = Math.Max(rxy, 0.01f);
			rxy = Math.Min(rxy, 100f);
			if (rxy != Rxy)
			{
				bool f = Dll7.ApiSetCameraRxy(Context, Handle, rxy, update) == 1;
				if (f)
				{
					Rxy = rxy;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Camera optical center (normalized).
		/// </summary>
		/// <param name="cxy">Camera optical center.</param>
		/// <param name="update">Flag to submit changes immediately.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetCxy(Vector2 cxy, bool update = true)
		{
			// There is no clamping here, so any value goes to the native side.
			if (cxy != Cxy)
			{
				bool f = Dll7.ApiSetCameraCxy(Context, Handle, cxy, update) == 1;
				if (f)
				{
					Cxy = cxy;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Camera sensor height (mm).
		/// </summary>
		/// <param name="h">Sensor height.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetSensorHeight(float h)
		{
			// The height is kept in [0.01, 1000000]. Only the managed value changes and there is
			// no native call, so this always returns true.
			h = Math.Max(h, 0.01f);
			h = Math.Min(h, 1000000f);
			SensorHeight = h;
			return true;
		}

		/// <summary>
		/// True if geometric camera model. False if solid angle model.
		/// </summary>
		public bool GimbalLock { get; private set; }

		/// <summary>
		/// Changes the camera model to geometric or solid angle.
		/// </summary>
		/// <param name="state"><c>true</c> for the geometric model, <c>false</c> for the solid angle model.</param>
		/// <returns><c>true</c> if the operation finished successfully, <c>false</c> in otherwise.</returns>
		public bool SetGimbalLock(bool state)
		{
			if (state != GimbalLock)
			{
				// This native call takes no update flag, only the new state.
				bool f = Dll7.ApiSetCameraGLock(Context, Handle, state) == 1;
				if (f)
				{
					GimbalLock = state;
				}
				return f;
			}
			return true;
		}

		/// <summary>
		/// Denotes whether to serialize <see cref="Textures"/> or not.
		/// </summary>
		/// <returns><c>true</c> if there is anything to serialize, <c>false</c> otherwise.</returns>
		public bool ShouldSerializeTextures() => Textures.Count > 0;
		#endregion

		/// <summary>
		/// Gets JSON serialized representation.
		/// </summary>
		/// <returns>JSON string.</returns>
		public string GetJson() => JsonConvert.SerializeObject(this, Formatting.None);

		/// <summary>
		/// Checks if a camera is valid.
		/// </summary>
		/// <param name="camera">Camera to check.</param>
		/// <returns><c>true</c> on valid wrapper, <c>false</c> otherwise.</returns>
		public static bool IsValid(Camera7 camera) => camera != null && camera.Handle != 0;

		#region IDescribable

		/// <summary>
		/// Parameters description.
		/// </summary>
		/// <returns>Parameters description.</returns>
		public string Description() => String.Format("Eye:\t{0}, {1}, {2}\nTarget:\t{3}, {4}, {5}\nUp:\t{6}, {7}, {8},\nFoV:\t\t{9},\nAperture:\t{10},\nFocus:\t\t{11}",
				Math.Round(Eye.X, 3),
				Math.Round(Eye.Y, 3),
				Math.Round(Eye.Z, 3),
				Math.Round(Target.X, 3),
				Math.Round(Target.Y, 3),
				Math.Round(Target.Z, 3),
				Math.Round(Up.X, 3),
				Math.Round(Up.Y, 3),
				Math.Round(Up.Z, 3),
				Math.Round(FoV, 3),
				Math.Round(ApertureRadius, 3),
				Math.Round(FocalScale, 3)
			);

		/// <summary>
		/// String representation of the camera.
		/// </summary>
		/// <returns>String description of the camera.</returns>
		public override string ToString() => "Camera " + Handle;
		#endregion
	}
}
