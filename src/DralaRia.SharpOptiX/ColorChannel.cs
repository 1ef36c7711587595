/*
 * Names color channels, from Gray at 0 through Alpha at 4.
 */
namespace DralaRia.SharpOptiX
{
    public enum ColorChannel
    {
        Gray, Red, Green, Blue, Alpha 
    };
}
