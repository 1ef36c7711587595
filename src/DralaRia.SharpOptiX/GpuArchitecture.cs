/*
 * Target GPU compute capabilities, each valued at ten times the number in its name (compute_86 is
 * 860, compute_120 is 1200). auto is 0.
 */
namespace DralaRia.SharpOptiX
{
    public enum GpuArchitecture
    {
        auto        = 0,
        compute_50  = 500,
        compute_52  = 520,
        compute_53  = 530,
        compute_60  = 600,
        compute_61  = 610,
        compute_62  = 620,
        compute_70  = 700,
        compute_72  = 720,
        compute_75  = 750,
        compute_86  = 860,
        compute_89  = 890,
        compute_120 = 1200,
    }
}
