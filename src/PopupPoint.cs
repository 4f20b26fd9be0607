/*
 * Holds a location that lines share by reference, so moving one PopupPoint moves the ends of every
 * line that points at it.
 */
using System.Windows;

namespace PopUp3D
{
    class PopupPoint
    {
        // The point location.
        internal Point Point { get; set; }

        // Constructors
        public PopupPoint(Point point)
        {
            Point = point;
        }
        public PopupPoint(PopupPoint pp)
        {
            // Copies only the location, so later moves of either point don't affect the other.
            Point = pp.Point;
        }

        // Moves a point by certain vector
        internal void Move(Vector offset)
        {
            Point = Point + offset;
        }

        public override string ToString()
        {
            return Point.ToString();
        }
    }
}
