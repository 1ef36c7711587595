namespace DralaRia.SharpOptiX
{
    // For compatibility with `optix::Acceleration::Builder` enum class
    public enum AccelMode : uint
    {
        /// <summary>
        /// Numbering starts at 1, so default(AccelMode) is 0 and matches no member.
        /// </summary>
        Trbvh = 1,
        Sbvh = 2,
        Bvh = 3,
        NoAccel = 4
    }
}
