/*
 * Closed 2D polygon of WPF points, with the last point joined back to the first, offering tests
 * against points and PopupLine segments. Each method walks edges as previous-current pairs
 * starting from the last point, so all of them throw on an empty list through Last().
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace PopUp3D
{
    class PopupBasePolygon
    {
        internal List<System.Windows.Point> Points { get; set; }

        public PopupBasePolygon()
        {
            Points = new List<System.Windows.Point>();
        }

        public PopupBasePolygon(List<System.Windows.Point> points)
        {
            Points = points;
        }

        /// <summary>
        /// Even-odd ray cast: inside flips for each edge that straddles p's Y and crosses to the
        /// left of p. With strict false, a point on any edge also counts as inside.
        /// </summary>
        internal virtual bool Contains(System.Windows.Point p, bool strict = true)
        {
            bool inside = false;
            bool onSegment = false;
            System.Windows.Point current;
            System.Windows.Point previous = Points.Last();
            for (int i = 0; i < Points.Count; i++)
            {
                current = Points[i];
                if (!strict && GeometricTools.Contains(current, previous, p, out double _,false))
                {
                    onSegment = true;
                    break;
                }
                // One end is strictly below p.Y and the other at or above it, so a vertex lying
                // exactly at p.Y is counted once, not twice.
                if (current.Y < p.Y && previous.Y >= p.Y || previous.Y < p.Y && current.Y >= p.Y)
                {
                    if (current.X + (p.Y - current.Y) / (previous.Y - current.Y) * (previous.X - current.X) < p.X)
                    {
                        inside = !inside;
                    }
                }
                previous = current;
            }
            if (!strict && !inside)
            {
                inside = onSegment;
            }
            return inside;
        }

        /// <summary>
        /// Accepts a line whose ends are inside or on the outline and whose midpoint is strictly
        /// inside, but rejects it if either half crosses an edge; this catches chords that leave
        /// and re-enter a non-convex outline.
        /// </summary>
        internal bool Contains(PopupLine line)
        {
            System.Windows.Point middle = GeometricTools.SegmentPoint(line.P1, line.P2, 0.5);
            if (Contains(line.P1, false) && Contains(line.P2, false) && Contains(middle, true))
            {
                System.Windows.Point previous = Points.Last();
                foreach (System.Windows.Point point in Points)
                {
                    if (GeometricTools.SegmentIntersection(previous, point, line.P1, middle, out double _,true) ||
                        GeometricTools.SegmentIntersection(previous, point, line.P2, middle, out double _, true))
                    {
                        return false;
                    }
                    previous = point;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the line coincides with one of the edges, as judged by its SameExtremities.
        /// </summary>
        internal virtual bool Uses(PopupLine line)
        {
            System.Windows.Point previous = Points.Last();
            foreach (System.Windows.Point p in Points)
            {
                if (line.SameExtremities(previous, p))
                {
                    return true;
                }
                previous = p;
            }
            return false;
        }

        /// <summary>
        /// True as soon as any edge intersects the line.
        /// </summary>
        internal bool Intersects(PopupLine line)
        {
            System.Windows.Point previous = Points.Last();
            foreach (System.Windows.Point p in Points)
            {
                if (GeometricTools.SegmentIntersection(previous, p, line.P1, line.P2, out double _, true))
                {
                    return true;
                }
                previous = p;
            }
            return false;
        }

        public override string ToString()
        {
            string result = "Polygon with " + Points.Count.ToString() + " points\n";
            for (int i = 0; i < Points.Count; i++)
            {
                result += "[" + i.ToString() + "] " + Points[i].ToString() + "\n";
            }
            return result;
        }

    }
}
