namespace DralaRia.SharpOptiX
{
    /// <summary>
    /// Result codes of the ray tracing launch, as returned by the native renderer.
    /// Success-class codes carry no bit of <see cref="RT_ERROR_MASK"/>.
    /// </summary>
    public enum RTresult : uint
    {
        RT_SUCCESS = 0,
        RT_ACCUM_DONE = 1,
        RT_NO_UPDATES = 2,
        RT_ERROR_MASK = 0x100,
        /// <summary>
        /// Codes from 0x101 up include the RT_ERROR_MASK bit, so (result &amp; RT_ERROR_MASK) != 0
        /// separates failures from the success-class codes 0 to 2.
        /// </summary>
        RT_LAUNCH_TIMEOUT = 0x101,
        RT_CALLBACK_TIMEOUT = 0x102,
        RT_ERROR_LAUNCH_FAILED = 0x103,
        RT_ERROR_UNKNOWN = 0x1FF
    }
}
