/*
 * Names of the variables that tune the levels stage and the gamma stage, whose program is
 * tone_mapping.
 */
namespace DralaRia.SharpOptiX
{
    public static class PostprocessingVar
    {
        public static readonly string LevelsLow = "levels_low_range";
        public static readonly string LevelsHigh = "levels_high_range";
        public static readonly string Exposure = "tonemap_exposure";
        public static readonly string Gamma = "tonemap_igamma";
    }
}
