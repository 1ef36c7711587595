/*
 * Holds the names of GPU programs as string constants, grouped into occlusion closest-hit programs
 * for shadow rays, radiance closest-hit programs and radiance miss programs. Each string gives a
 * CUDA source file, then "::", then an entry function in that file. The __closesthit__ and
 * __miss__ prefixes follow the OptiX 7 rule that an entry function's name begins with its program
 * kind. Within a class, the Pri, Curve and Mesh field prefixes pick the variant for one kind of
 * geometry, and the material word in a field name matches the word in its file and entry names.
 */
namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Shadow rays use these programs. The existing summary holds for the default entries only,
    /// because the transparency entries live in other files.
    /// </summary>
    public static class ShadowClosestHitProgram7
    {

        /// <summary>
        /// Same result for Primitive, Mesh, Curve all-light based occlusion
        /// </summary>
        public static readonly string Default                   = "chit7_occlusion.cu::__closesthit__occlusion";
        /// <summary>
        /// PriDefault, CurveDefault and MeshDefault hold exactly the same string as Default, so
        /// choosing any of the four selects one and the same occlusion program.
        /// </summary>
        public static readonly string PriDefault                = "chit7_occlusion.cu::__closesthit__occlusion";

        /// <summary>
        /// PriTransparency and CurveTransparency share one file and entry.
        /// </summary>
        public static readonly string PriTransparency           = "chit7_occlusion_transp.cu::__closesthit__occlusion_transparency";
        public static readonly string CurveDefault              = "chit7_occlusion.cu::__closesthit__occlusion";
        public static readonly string CurveTransparency         = "chit7_occlusion_transp.cu::__closesthit__occlusion_transparency";
        public static readonly string MeshDefault               = "chit7_occlusion.cu::__closesthit__occlusion";
        /// <summary>
        /// Only the mesh transparency variant has its own file, with a mesh_ word in both the file
        /// and the entry name.
        /// </summary>
        public static readonly string MeshTransparency          = "chit7_occlusion_transp_mesh.cu::__closesthit__mesh_occlusion_transparency";

    }

    /// <summary>
    /// There are three parallel sets of eleven radiance materials, Pri, Curve and Mesh: flat, cos,
    /// dot, diffuse, masked diffuse, reflective, masked reflective, glass, shadow catcher, radio
    /// scatter and radio target. SoftLight and HardLight exist once, with no geometry prefix.
    /// </summary>
    public static class RadianceClosestHitProgram7
    {
        /// <summary>
        /// Pri fields use the plain materials7_radiance__ file prefix and the
        /// __closesthit__radiance__ entry prefix, with no geometry word.
        /// </summary>
        public static readonly string PriFlat                   = "materials7_radiance__flat.cu::__closesthit__radiance__flat";
        public static readonly string PriCos                    = "materials7_radiance__cos.cu::__closesthit__radiance__cos";
        /// <summary>
        /// Each Dot field, whether Pri, Curve or Mesh, points at a blurred_dot file and entry, so
        /// the field name is shorter than the names it selects.
        /// </summary>
        public static readonly string PriDot                    = "materials7_radiance__blurred_dot.cu::__closesthit__radiance__blurred_dot";
        public static readonly string PriDiffuse                = "materials7_radiance__diffuse.cu::__closesthit__radiance__diffuse";
        public static readonly string PriDiffuseMasked          = "materials7_radiance__diffuse_masked.cu::__closesthit__radiance__diffuse_masked";
        public static readonly string PriReflective             = "materials7_radiance__reflective.cu::__closesthit__radiance__reflective";
        public static readonly string PriReflectiveMasked       = "materials7_radiance__reflective_masked.cu::__closesthit__radiance__reflective_masked";
        public static readonly string PriGlass                  = "materials7_radiance__glass.cu::__closesthit__radiance__glass";
        /// <summary>
        /// The shadow catcher, radio scatter and radio target entries follow the same file-to-entry
        /// naming as the other materials.
        /// </summary>
        public static readonly string PriShadowCatcher          = "materials7_radiance__shadow_catcher.cu::__closesthit__radiance__shadow_catcher";
        public static readonly string PriRadioScatter           = "materials7_radiance__radio_scatter.cu::__closesthit__radiance__radio_scatter";
        public static readonly string PriRadioTarget            = "materials7_radiance__radio_target.cu::__closesthit__radiance__radio_target";
        /// <summary>
        /// Both light programs use the Pri-style naming, materials7_radiance__ for the file and
        /// __closesthit__radiance__ for the entry.
        /// </summary>
        public static readonly string SoftLight                 = "materials7_radiance__light_soft.cu::__closesthit__radiance__light_soft";
        public static readonly string HardLight                 = "materials7_radiance__light_hard.cu::__closesthit__radiance__light_hard";
        /// <summary>
        /// Curve entries start with __closesthit__curve_radiance__, and Mesh entries further down
        /// start with __closesthit__mesh_radiance__. This keeps the same material's entry names
        /// apart across the three sets.
        /// </summary>
        public static readonly string CurveFlat                 = "materials7_curve_radiance__flat.cu::__closesthit__curve_radiance__flat";
        public static readonly string CurveCos                  = "materials7_curve_radiance__cos.cu::__closesthit__curve_radiance__cos";
        public static readonly string CurveDot                  = "materials7_curve_radiance__blurred_dot.cu::__closesthit__curve_radiance__blurred_dot";
        public static readonly string CurveDiffuse              = "materials7_curve_radiance__diffuse.cu::__closesthit__curve_radiance__diffuse";
        public static readonly string CurveDiffuseMasked        = "materials7_curve_radiance__diffuse_masked.cu::__closesthit__curve_radiance__diffuse_masked";
        public static readonly string CurveReflective           = "materials7_curve_radiance__reflective.cu::__closesthit__curve_radiance__reflective";
        public static readonly string CurveReflectiveMasked     = "materials7_curve_radiance__reflective_masked.cu::__closesthit__curve_radiance__reflective";
        public static readonly string CurveGlass                = "materials7_curve_radiance__glass.cu::__closesthit__curve_radiance__glass";
        public static readonly string CurveShadowCatcher        = "materials7_curve_radiance__shadow_catcher.cu::__closesthit__curve_radiance__shadow_catcher";
        public static readonly string CurveRadioScatter         = "materials7_curve_radiance__radio_scatter.cu::__closesthit__curve_radiance__radio_scatter";
        public static readonly string CurveRadioTarget          = "materials7_curve_radiance__radio_target.cu::__closesthit__curve_radiance__radio_target";
        /// <summary>
        /// Mesh files use a materials7_mesh_radiance__ prefix, so this set mirrors the Curve set
        /// word for word except for mesh in place of curve.
        /// </summary>
        public static readonly string MeshFlat                  = "materials7_mesh_radiance__flat.cu::__closesthit__mesh_radiance__flat";
        public static readonly string MeshCos                   = "materials7_mesh_radiance__cos.cu::__closesthit__mesh_radiance__cos";
        public static readonly string MeshDot                   = "materials7_mesh_radiance__blurred_dot.cu::__closesthit__mesh_radiance__blurred_dot";
        public static readonly string MeshDiffuse               = "materials7_mesh_radiance__diffuse.cu::__closesthit__mesh_radiance__diffuse";
        public static readonly string MeshDiffuseMasked         = "materials7_mesh_radiance__diffuse_masked.cu::__closesthit__mesh_radiance__diffuse_masked";
        public static readonly string MeshReflective            = "materials7_mesh_radiance__reflective.cu::__closesthit__mesh_radiance__reflective";
        public static readonly string MeshReflectiveMasked      = "materials7_mesh_radiance__reflective_masked.cu::__closesthit__mesh_radiance__reflective";
        public static readonly string MeshGlass                 = "materials7_mesh_radiance__glass.cu::__closesthit__mesh_radiance__glass";
        public static readonly string MeshShadowCatcher         = "materials7_mesh_radiance__shadow_catcher.cu::__closesthit__mesh_radiance__shadow_catcher";
        public static readonly string MeshRadioScatter          = "materials7_mesh_radiance__radio_scatter.cu::__closesthit__mesh_radiance__radio_scatter";
        public static readonly string MeshRadioTarget           = "materials7_mesh_radiance__radio_target.cu::__closesthit__mesh_radiance__radio_target";

    }

    /// <summary>
    /// OptiX runs a miss program when a ray hits no geometry. Each field here names one radiance
    /// miss entry, and every entry begins with __miss__radiance.
    /// </summary>
    public static class Miss7Program
    {
        /// <summary>
        /// DefaultRadiance is the only miss entry whose name has no suffix after radiance.
        /// </summary>
        public static readonly string DefaultRadiance           = "miss7_radiance.cu::__miss__radiance";
        public static readonly string AmbientRadiance           = "miss7_radiance_ambient.cu::__miss__radiance_ambient";
        /// <summary>
        /// The file and entry for VolumeRadiance carry ambient_and_vol, so this field's name drops
        /// the ambient part.
        /// </summary>
        public static readonly string VolumeRadiance            = "miss7_radiance_ambient_and_vol.cu::__miss__radiance_ambient_and_vol";
        /// <summary>
        /// TextureFixedRadiance points at a texturecart file and TextureEnvRadiance at an
        /// envtexture file. The field names use different words from the file names.
        /// </summary>
        public static readonly string TextureFixedRadiance      = "miss7_radiance_texturecart.cu::__miss__radiance_texturecart";
        public static readonly string TextureEnvRadiance        = "miss7_radiance_envtexture.cu::__miss__radiance_envtexture";
    }
}
