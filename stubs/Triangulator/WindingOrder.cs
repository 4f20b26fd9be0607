// Replacement for the outside Triangulator library, written for this project because no
// package registry serves that library.

namespace Triangulator
{
    /// <summary>
    /// Direction in which a polygon's vertices run, in the mathematical sense with the Y axis
    /// pointing up: counter-clockwise outlines have a positive signed area.
    /// </summary>
    public enum WindingOrder
    {
        Clockwise,
        CounterClockwise
    }
}
