/*
 * Camera projection kinds: the first eight take implicit values 0 to 7, and the custom projections
 * and TexTest sit apart at 95 to 99.
 */
namespace DralaRia.SharpOptiX 
{
    public enum CameraType
    {
        Pinhole,
        DoF,
        Panoramic,
        Ortho,
        Fisheye,
        ThinLensChroma,
        FisheyeChroma,
        ThinLensFast,
        CustomProjXYZtoDir = 95,
        CustomProjXYZtoXYZ = 96,
        CustomProjXYZ = 97,
        CustomProj = 98,
        TexTest = 99
    }
}
