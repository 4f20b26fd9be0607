/*
 * Holds a polygon as it is drawn point by point: Points are the fixed vertices, and the last entry
 * of Lines is the live segment whose far end follows the pointer. AddPoint commits the live
 * segment and starts a new one, UpdateP2Location moves its end and flags it when it crosses
 * another edge, and RemoveLastPoint steps back. Once closed, the polygon can be reordered into a
 * chain and turned into a cut polygon for the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using DrawingGraphics = System.Drawing.Graphics;


namespace PopUp3D
{
    class PopupTempPolygon : PopupBasePolygon
    {
        internal List<PopupTempLine> Lines { get; set; }
        internal double Offset { get; set; }
        internal int OffsetSign { get; set; }

        /// <summary>
        /// Starts with one zero-length live line at p, and p as the only vertex.
        /// </summary>
        public PopupTempPolygon(Point p)
        {
            Offset = 0;
            OffsetSign = 1;
            Lines = new List<PopupTempLine>();
            Points.Add(p);
            PopupTempLine l = new PopupTempLine();
            l.P1 = p;
            l.P2 = p;
            Lines.Add(l);
        }

        /// <summary>
        /// Builds a closed ring from the points, with a final line back to the first, and makes
        /// each point one vertex; at least one point is needed.
        /// </summary>
        public PopupTempPolygon(List<Point> points)
        {
            Offset = 0;
            OffsetSign = 1;
            Lines = new List<PopupTempLine>();
            for (int i=0; i<points.Count-1; ++i)
            {
                Lines.Add(new PopupTempLine(points[i], points[i + 1]));
                Points.Add(points[i]);
            }
            Lines.Add(new PopupTempLine(points[points.Count - 1], points[0]));
            Points.Add(points[points.Count - 1]);
        }

        /// <summary>
        /// Ignored while the live line is invalid. Clicking the first vertex returns true to close
        /// the polygon, and clicking the live line's own start adds nothing. Otherwise the live end
        /// becomes a vertex and a new live line runs from it to p.
        /// </summary>
        internal bool AddPoint(Point p)
        {
            if (!Lines.Last().Invalid)
            {
                if (p == Lines.First().P1)
                {
                    return true;
                }
                if (p != Lines.Last().P1)
                {
                    Points.Add(Lines.Last().P2);
                    PopupTempLine l = new PopupTempLine();
                    l.P1 = Lines.Last().P2;
                    l.P2 = p;
                    Lines.Add(l);
                }
            }
            return false;
        }

        internal void UpdateP2Location(Point p, bool horizontal, bool vertical)
        {
            Lines.Last().UpdateP2Location(p, horizontal, vertical);
            // The live line is checked against every other line of this polygon.
            Lines.Last().Invalid = Intersects(Lines.Last());
        }

        protected bool Intersects(PopupLine line)
        {
            foreach (PopupTempLine l in Lines)
            {
                if (l != line && l.Intersects(line, out double u, true))
                {
                    return true;
                }
            }
            return false;
        }

        internal void Draw(DrawingGraphics graphics, int width)
        {
            foreach (PopupTempLine l in Lines)
            {
                l.Draw(graphics, width, false);
            }
        }

        /// <summary>
        /// Sorts each line's points and rebuilds Lines as a chain in which each line starts where
        /// the previous one ended. The chain begins with the line FindFirstLine picks and runs
        /// until the walk is back at the first point.
        /// </summary>
        internal void ReorderLines()
        {
            List<PopupLine> lines = new List<PopupLine>();
            foreach (PopupTempLine l in Lines)
            {
                l.SortPoints();
                l.ResetUseCount();
                lines.Add(l);
            }
            Lines.Clear();

            PopupLine firstLine = Popup.FindFirstLine(lines);
            Lines.Add((PopupTempLine)firstLine);
            lines.Remove(firstLine);
            Point firstPoint = firstLine.FirstLineFirstPoint();
            Point currentPoint = firstLine.OtherPoint(firstPoint);
            PopupLine startline = firstLine;
            bool exit = false;
            while (!exit)
            {
                foreach (PopupLine l in lines)
                {
                    if (l.IsUsable &&
                        l != startline &&
                        l.IsExtremity(currentPoint))
                    {
                        Lines.Add((PopupTempLine)l);
                        // Removing during enumeration is followed at once by break, so the
                        // enumerator is not advanced again.
                        lines.Remove(l);
                        currentPoint = l.OtherPoint(currentPoint);
                        break;
                    }
                }
                exit = currentPoint == firstPoint;
            }
        }

        internal PopupPolygon GetCutPopupPolygon()
        {
            PopupPolygon polygon = new PopupPolygon();
            foreach (Point p in Points)
            {
                polygon.AddPoint(p, MainWindow.Action.Cut);
            }
            return polygon;
        }

        /// <summary>
        /// Drops the live line; true means none is left and the polygon is empty.
        /// </summary>
        internal bool RemoveLastPoint()
        {
            Lines.RemoveAt(Lines.Count - 1);
            if (Lines.Count == 0)
            {
                return true;
            }
            // The live segment now starts at the previous point, which is no longer a vertex.
            Points.RemoveAt(Points.Count - 1);
            return false;
        }

        /// <summary>
        /// Only P1 is read, which covers every vertex when the lines form a closed chain, since
        /// each P2 is the next line's P1.
        /// </summary>
        protected double MinX()
        {
            double minx = double.MaxValue;
            foreach (PopupTempLine l in Lines)
            {
                minx = Math.Min(minx, l.P1.X);
            }
            return minx;
        }
        protected double MaxX()
        {
            double maxx = double.MinValue;
            foreach (PopupTempLine l in Lines)
            {
                maxx = Math.Max(maxx, l.P1.X);
            }
            return maxx;
        }

        /// <summary>
        /// True when some line lies wholly on the left edge at X 0 or on the right edge at X width.
        /// </summary>
        internal bool IsOnBorder(double width)
        {
            foreach (PopupTempLine l in Lines)
            {
                if ((l.P1.X == 0 && l.P2.X == 0) ||
                   (l.P1.X == width && l.P2.X == width)
               )
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            string str = "";
            foreach (PopupTempLine l in Lines)
            {
                str += l.ToString()+"\n";
            }
            return str;
        }
    }
}
