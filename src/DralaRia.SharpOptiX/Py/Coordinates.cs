/*
 * Coordinate display modes Hidden, Box and Axes; the enum is internal to the assembly.
 */
namespace DralaRia.SharpOptiX.Py
{
    enum Coordinates
    {
        Hidden, Box, Axes
    };
}
