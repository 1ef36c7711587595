/*
 * Outcome of a recompute: upload success or failure, or whether the world changed; values run 0 to
 * 3.
 */
namespace DralaRia.SharpOptiX
{
    public enum RecomputeState
    {
        UploadDone = 0,
        UploadFailed = 1,
        WorldUpdated = 2,
        WorldUnchanged = 3
    };
}
