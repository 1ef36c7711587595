/*
 * Keeps a host-side copy of a camera's eye, target, up, aperture, focus, field of view and blur,
 * and mirrors changes into a native camera through Dll calls keyed by the Context and Handle set
 * in Register. The public constructor registers at once. The JSON constructor only restores
 * values, so Context and Handle stay 0 until Register is called. The Set methods push the new
 * value first and store it locally only if the native call succeeds. The move and matrix-rotate
 * methods change the local vectors first and then push them. CameraProgram supplies ray-generation
 * program names.
 */
using Newtonsoft.Json;
using System;
using System.Numerics;

namespace DralaRia.SharpOptiX
{
    public static class CameraProgram
    {
        public static readonly string Src = "path_tracing_cameras.cu";

        /// <summary>
        /// Each name is the source file, then "::", then an entry point, and is meant to be passed
        /// as rayGeneration.
        /// </summary>
        public static readonly string Pinhole = Src + "::pinhole_camera";
        public static readonly string DoF = Src + "::dof_camera";
    }

    public class Camera : IDescribable
    {
        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 Eye { get; private set; } = new Vector3(0.0f, 0.0f, 1.0f);

        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 Target { get; private set; } = new Vector3(0.0f, 0.0f, 0.0f);

        [JsonConverter(typeof(Vector3Converter))]
        public Vector3 Up { get; private set; } = new Vector3(0.0f, 1.0f, 0.0f);

        public float FocalScale { get; private set; } = 1f;

        public float ApertureRadius { get; private set; } = 0.1f;

        public float ApertureFract { get; private set; } = 0.15f;

        public float Blur { get; private set; } = 1.0f;

        public float FoV { get; private set; } = 35f;

        /// <summary>
        /// Json.NET matches these parameter names to the serialized properties. No native call is
        /// made here, so a camera restored from JSON has Context and Handle of 0 until Register is
        /// called.
        /// </summary>
        [JsonConstructor]
        protected Camera(string rayGeneration, Vector3 eye, Vector3 target, Vector3 up,
                     float apertureRadius, float apertureFract, float focalScale, float fov, float blur)
        {
            RayGeneration = rayGeneration;
            Eye = eye;
            Target = target;
            Up = up;
            ApertureRadius = apertureRadius;
            ApertureFract = apertureFract;
            FocalScale = focalScale;
            FoV = fov;
            Blur = blur;
        }

        /// <summary>
        /// Both constructors assign every property, so the property initializers never survive
        /// construction. The values that apply come from these parameter defaults: aperture 0.5,
        /// fract 0, blur 0.
        /// </summary>
        public Camera(uint context, string rayGeneration, Vector3 eye, Vector3 target, Vector3 up,
                      float apertureRadius = 0.5f, float apertureFract = 0f, float focalScale = 1f, float fov = 35f, float blur = 0.0f)
        {
            RayGeneration = rayGeneration;
            Eye = eye;
            Target = target;
            Up = up;
            ApertureRadius = apertureRadius;
            ApertureFract = apertureFract;
            FocalScale = focalScale;
            FoV = fov;
            Blur = blur;

            // A fresh object has Context 0, so Register proceeds, and the camera is live in native
            // code once the constructor returns.
            if (!Register(context))
            {
                throw new ApplicationException("Camera setup failed.");
            }
        }

        /// <summary>
        /// Registration happens once: a nonzero Context makes later calls return false without
        /// touching native state. The current values are sent with an identity matrix in row-major
        /// order, and the returned handle identifies this camera in all later Dll calls.
        /// </summary>
        public bool Register(uint context)
        {
            if (Context != 0u)
            {
                return false;
            }

            Context = context;
            Handle = Dll.SetupCamera(context, RayGeneration, Eye, Target, Up, Matrix4x4Helper.RowMajorData(Matrix4x4.Identity), 
                                 ApertureRadius, ApertureFract, FocalScale, FoV, Blur);
            return true;
        }

        [JsonIgnore] public uint Context { get; private set; }
        /// <summary>
        /// Lets a Camera be passed wherever a native camera handle is expected; an unregistered
        /// camera converts to 0.
        /// </summary>
        public static implicit operator uint(Camera camera)
        {
            return camera.Handle;
        }
        [JsonIgnore] public uint Handle { get; private set; }

        public bool IsCurrent { get; set; }

        public string RayGeneration { get; private set; }

        /// <summary>
        /// Eye and target shift together, so the view direction is unchanged. The eye is pushed
        /// with update false, so only the last call can trigger a native refresh. Using &amp;
        /// rather than &amp;&amp; runs both calls even if the first fails. The local values are
        /// already changed whatever the result.
        /// </summary>
        public bool MoveBy(Vector3 shift, bool update = true)
        {
            Eye += shift;
            Target += shift;
            return Dll.SetCameraEye(Context, Handle, Eye, false) & Dll.SetCameraTarget(Context, Handle, Target, update);
        }

        /// <summary>
        /// Builds the camera frame: z points from target back to eye, y is the normalized Up (not
        /// made orthogonal to z), and x is y cross z. Example: eye (0,0,1), target origin, up
        /// (0,1,0) gives x (1,0,0), y (0,1,0), z (0,0,1). A shift of (0,0,-1) then moves one unit
        /// toward the target.
        /// </summary>
        public bool MoveByLocal(Vector3 shift, bool update = true)
        {
            Vector3 axisz = Vector3.Normalize(Eye - Target);
            Vector3 axisy = Vector3.Normalize(Up);
            Vector3 axisx = Vector3.Normalize(Vector3.Cross(axisy, axisz));

            shift = shift.X * axisx + shift.Y * axisy + shift.Z * axisz;
            return MoveBy(shift, update);
        }

        /// <summary>
        /// Uses the same frame as MoveByLocal and treats rot.X, rot.Y and rot.Z as radians about x,
        /// y and z. System.Numerics transforms row vectors, so in the product roll is applied
        /// first, then the X rotation, then the Y rotation.
        /// </summary>
        private Matrix4x4 GetYawPitchRoll(Vector3 rot)
        {
            Vector3 axisz = Vector3.Normalize(Eye - Target);
            Vector3 axisy = Vector3.Normalize(Up);
            Vector3 axisx = Vector3.Normalize(Vector3.Cross(axisy, axisz));

            // order of directions to preserve expected rotation direction
            var RotYaw = Matrix4x4.CreateFromAxisAngle(axisx, rot.X);
            var RotPitch = Matrix4x4.CreateFromAxisAngle(axisy, rot.Y);
            var RotRoll = Matrix4x4.CreateFromAxisAngle(axisz, rot.Z);

            return RotRoll * RotYaw * RotPitch;
        }

        public bool RotateBy(Matrix4x4 m, Vector3 center, bool update = true)
        {
            Vector3 upTarget = Eye + Up - center; // world space direction of a point 1 unit away from the center in direction of the Up vector
            upTarget = Vector3.Transform(upTarget, m); // rotated point

            Eye = Vector3.Transform(Eye - center, m) + center;
            Target = Vector3.Transform(Target - center, m) + center;

            // The rotated up tip is turned back into a direction relative to the new eye. Both
            // points went through the same transform about the same center, so with the identity
            // matrix Up comes back unchanged.
            Up = upTarget + center - Eye;

            // Three pushes, and only the last carries update, so the native side is asked to
            // refresh once after eye, target and up are all set.
            return Dll.SetCameraEye(Context, Handle, Eye, false) & Dll.SetCameraTarget(Context, Handle, Target, false) & Dll.SetCameraUp(Context, Handle, Up, update);
        }

        public bool RotateByLocal(Vector3 rot, Vector3 center, bool update = true)
        {
            return RotateBy(GetYawPitchRoll(rot), center, update);
        }

        /// <summary>
        /// An equal value skips the native call and reports success. Otherwise the local value
        /// changes only if the native call succeeds, which keeps the host copy and native state in
        /// step. SetTarget and SetUp follow the same pattern.
        /// </summary>
        public bool SetEye(Vector3 eye, bool update = true)
        {
            if (eye != Eye)
            {
                var ret = Dll.SetCameraEye(Context, Handle, eye, update);
                if (ret)
                {
                    Eye = eye;
                }
                return ret;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The native side computes the rotation from two 2D points. Eye and up are then read back
        /// into one stack vector, reused for both reads, and the read results are not checked.
        /// Target is left as it was locally.
        /// </summary>
        public unsafe bool RotateEye(Vector2 from, Vector2 to, bool update = true)
        {
            var ret = Dll.RotateCameraEye(Context, Handle, from.X, from.Y, to.X, to.Y, update);
            
            if (ret)
            {
                Vector3 vec = new Vector3();
                var ptr = &vec;
                Dll.GetCameraEye(Context, Handle, ptr);
                Eye = vec;
                Dll.GetCameraUp(Context, Handle, ptr);
                Up = vec;
            }
            return ret;
        }

        /// <summary>
        /// Orbits the eye about the target, which stays fixed. Up is carried as a point one unit
        /// from the eye so it rotates with the eye.
        /// </summary>
        public bool RotateEye(Matrix4x4 m, bool update = true)
        {
            Vector3 upTarget = Eye + Up - Target; // world space direction of a point 1 unit away from the eye in direction of the Up vector
            upTarget = Vector3.Transform(upTarget, m); // rotated point

            Eye = Vector3.Transform(Eye - Target, m) + Target;
            Up = upTarget + Target - Eye;

            return Dll.SetCameraEye(Context, Handle, Eye, false) & Dll.SetCameraUp(Context, Handle, Up, update);
        }

        public bool RotateEyeLocal(Vector3 rot, bool update = true)
        {
            return RotateEye(GetYawPitchRoll(rot), update);
        }

        public bool SetTarget(Vector3 target, bool update = true)
        {
            if (target != Target)
            {
                var ret = Dll.SetCameraTarget(Context, Handle, target, update);
                if (ret)
                {
                    Target = target;
                }
                return ret; 
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Same as the native RotateEye, but the native side moves the target, and target and up
        /// are read back.
        /// </summary>
        public unsafe bool RotateTarget(Vector2 from, Vector2 to, bool update = true)
        {
            var ret = Dll.RotateCameraTarget(Context, Handle, from.X, from.Y, to.X, to.Y, update);
            
            if (ret)
            {
                Vector3 vec = new Vector3();
                var ptr = &vec;
                Dll.GetCameraTarget(Context, Handle, ptr);
                Target = vec;
                Dll.GetCameraUp(Context, Handle, ptr);
                Up = vec;
            }
            return ret;
        }

        /// <summary>
        /// Rotates the target about the eye. Up is transformed directly as a vector rather than
        /// through a tip point.
        /// </summary>
        public bool RotateTarget(Matrix4x4 m, bool update = true)
        {
            Target = Vector3.Transform(Target - Eye, m) + Eye;
            Up = Vector3.Transform(Up, m);

            return Dll.SetCameraTarget(Context, Handle, Target, false) & Dll.SetCameraUp(Context, Handle, Up, update);
        }

        public bool RotateTargetLocal(Vector3 rot, bool update = true)
        {
            return RotateTarget(GetYawPitchRoll(rot), update);
        }

        public bool SetUp(Vector3 up, bool update = true)
        {
            if (up != Up)
            {
                var ret = Dll.SetCameraUp(Context, Handle, up, update);
                if (ret)
                {
                    Up = up;
                }
                return ret;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Focus is a multiple of the eye-target distance. Clamping happens before the equality
        /// check, so 0 becomes 0.001 and 250 becomes 100. Repeating an out-of-range value that
        /// clamps to the stored one makes no native call.
        /// </summary>
        public bool SetFocusRelative(float focus, bool update = true)
        {
            // limit focal scale to 0.1% of target distance
            focus = Math.Max(focus, 0.001f);
            // limit focal scale scale to 100x target distance
            focus = Math.Min(focus, 100.0f);

            if (focus != FocalScale)
            {
                var ret = Dll.SetCameraFocus(Context, Handle, focus, update);
                if (ret)
                {
                    FocalScale = focus;
                }
                return ret;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Converts a world distance to the relative scale: with the eye 4 units from the target, a
        /// focus of 2 becomes 0.5.
        /// </summary>
        public bool SetFocusAbsolute(float focus, bool update = true)
        {
            focus /= (Target - Eye).Length();
            return SetFocusRelative(focus, update);
        }

        /// <summary>
        /// Radius is clamped to [0.001, 100] before comparing, as in SetFocusRelative.
        /// </summary>
        public bool SetAperture(float aperture, bool update = true)
        {
            aperture = Math.Max(aperture, 0.001f);
            aperture = Math.Min(aperture, 100f);

            if (aperture != ApertureRadius)
            {
                var ret = Dll.SetCameraAperture(Context, Handle, aperture, update);
                if (ret)
                {
                    ApertureRadius = aperture;
                }
                return ret;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The field of view is clamped to [0.01, 358], so 0 becomes 0.01 and 400 becomes 358.
        /// </summary>
        public bool SetFoV(float fov, bool update = true)
        {
            fov = Math.Max(fov, 0.01f);
            fov = Math.Min(fov, 358f);
            if (fov != FoV)
            {
                var ret = Dll.SetCameraFoV(Context, Handle, fov, update);
                if (ret)
                {
                    FoV = fov;
                }
                return ret;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Context and Handle are excluded by JsonIgnore, so the output holds only what the JSON
        /// constructor and public setters need to rebuild the values.
        /// </summary>
        public string GetJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A camera counts as valid only once Register has produced a nonzero handle.
        /// </summary>
        public static bool IsValid(Camera camera)
        {
            return camera != null && camera.Handle != 0;
        }

        /// <summary>
        /// Each number is rounded to three decimals for display.
        /// </summary>
        public string Description()
        {
            return "Eye:\t" + Math.Round(Eye.X, 3) + ", " + Math.Round(Eye.Y, 3) + ", " + Math.Round(Eye.Z, 3) + "\n" +
                   "Target:\t" + Math.Round(Target.X, 3) + ", " + Math.Round(Target.Y, 3) + ", " + Math.Round(Target.Z, 3) + "\n" +
                   "Up:\t" + Math.Round(Up.X, 3) + ", " + Math.Round(Up.Y, 3) + ", " + Math.Round(Up.Z, 3) + ",\n" +
                   "FoV:\t\t" + Math.Round(FoV, 3) + ",\n" +
                   "Aperture:\t" + Math.Round(ApertureRadius, 3) + ",\n" +
                   "Focus:\t\t" + Math.Round(FocalScale, 3);
        }

        public override string ToString()
        {
            return "Camera " + Handle;
        }
    }
}
