/*
 * Names the renderer's ray-generation programs for each camera kind, each as a string joining a
 * CUDA source file and the entry point inside it with "::".
 */
namespace DralaRia.SharpOptiX
{
    public static class Camera7Program
    {
        /// <summary>
        /// Most camera kinds come in pairs: the second field names a _noise_lim variant that lives
        /// in its own source file with its own entry point.
        /// </summary>
        public static readonly string Ortho = "camera7_ortho.cu::__raygen__ortho_camera";
        public static readonly string OrthoNoiseLim = "camera7_ortho_noise_lim.cu::__raygen__ortho_camera_noise_lim";
        public static readonly string Pinhole = "camera7_pinhole.cu::__raygen__pinhole_camera";
        public static readonly string PinholeNoiseLim = "camera7_pinhole_noise_lim.cu::__raygen__pinhole_camera_noise_lim";
        public static readonly string Panoramic = "camera7_panoramic.cu::__raygen__panoramic_camera";
        public static readonly string PanoramicNoiseLim = "camera7_panoramic_noise_lim.cu::__raygen__panoramic_camera_noise_lim";
        /// <summary>
        /// DoF and ThinLens hold the same string, as do DoFNoiseLim and ThinLensNoiseLim, so either
        /// name of a pair picks the same program.
        /// </summary>
        public static readonly string DoF = "camera7_thinlens.cu::__raygen__dof_camera";
        public static readonly string DoFNoiseLim = "camera7_thinlens_noise_lim.cu::__raygen__dof_camera_noise_lim";
        public static readonly string ThinLens = "camera7_thinlens.cu::__raygen__dof_camera";
        /// <summary>
        /// ThinLensFast has no noise-limited counterpart among these fields.
        /// </summary>
        public static readonly string ThinLensFast = "camera7_thinlens_fast.cu::__raygen__dof_fast_camera";
        public static readonly string ThinLensNoiseLim = "camera7_thinlens_noise_lim.cu::__raygen__dof_camera_noise_lim";
        /// <summary>
        /// The chroma variants of the thin-lens and fisheye cameras each come as a plain and a
        /// noise-limited program.
        /// </summary>
        public static readonly string ThinLensChroma = "camera7_thinlens_chroma.cu::__raygen__thinlens_chroma_camera";
        public static readonly string ThinLensChromaNoiseLim = "camera7_thinlens_chroma_noise_lim.cu::__raygen__thinlens_chroma_camera_noise_lim";
        public static readonly string Fisheye = "camera7_fisheye.cu::__raygen__fisheye_camera";
        public static readonly string FisheyeNoiseLim = "camera7_fisheye_noise_lim.cu::__raygen__fisheye_camera_noise_lim";
        public static readonly string FisheyeChroma = "camera7_fisheye_chroma.cu::__raygen__fisheye_chroma_camera";
        public static readonly string FisheyeChromaNoiseLim = "camera7_fisheye_chroma_noise_lim.cu::__raygen__fisheye_chroma_camera_noise_lim";
        /// <summary>
        /// The four custom projection programs and TexTest have no noise-limited variants here;
        /// each sits in its own source file.
        /// </summary>
        public static readonly string CustomProj = "camera7_custom_proj.cu::__raygen__custom_proj_camera";
        public static readonly string CustomProjXYZ = "camera7_custom_proj_xyz.cu::__raygen__custom_proj_xyz_camera";
        public static readonly string CustomProjXYZtoXYZ = "camera7_custom_proj_xyz2xyz.cu::__raygen__custom_proj_xyz2xyz_camera";
        public static readonly string CustomProjXYZtoDir = "camera7_custom_proj_xyz2dir.cu::__raygen__custom_proj_xyz2dir_camera";
        public static readonly string TexTest = "camera7_tex_test.cu::__raygen__tex_test_camera";
    }
}
