namespace DralaRia.SharpOptiX
{
    public static class BuffersHelper
    {
        /// <summary>
        /// Helper method to check flags (Buffers is a flag enum).
        /// </summary>
        /// <param name="b"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static bool HasAnyFlag(this Buffers b, Buffers mask)
        {
            // True when b shares at least one bit with mask; a zero mask always gives false.
            return (b & mask) != 0;
        }
    }
}
