/*
 * Displacement mapping modes numbered from 1, leaving 0 without a member.
 */
namespace DralaRia.SharpOptiX 
{
    public enum DisplacementMapping
    {
        NormalTilt = 1,
        DisplacedSurface,
    };
}
