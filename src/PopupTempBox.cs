/*
 * Models a rectangle dragged out in the pattern: m_p1 is the fixed start corner and m_p2 the
 * opposite corner, set by UpdateP2. P2 takes m_p2's X with m_p1's Y and P3 takes m_p1's X with
 * m_p2's Y, so P1, P2, P4, P3 run around the outline. The Min/Max properties normalize the corners
 * for any drag direction and are used for drawing and point containment. The box also tests lines
 * against itself, clips the part above a line (BoxPart), and converts itself into a PopupPolygon
 * whose sides are all cuts.
 */
using System;
using PopUp3D.Properties;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PopUp3D
{
    internal class PopupTempBox
    {
        /// <summary>
        /// This is how far BoxPart stretches a line to the left and right so that it spans the
        /// whole box.
        /// </summary>
        const double MAX_X = 1000;

        internal PaperPolygon SourcePolygon {
            get;
            private set; // eine Seite, falls ein Problem beim Speichern auftaucht
        }
        internal bool Invalid { get; set; }
        private Point m_p1, m_p2;

        // Abmessungen des Kästchens im Muster, m_p1 und m_p2 sind Diagonalpunkte
        internal double Width { get => P2().X - P1().X; }
        /// <summary>
        /// Width is signed and turns negative when the box is dragged leftwards, while Height is a
        /// length; m_p1 = (10,10) with m_p2 = (4,14) gives Width -6 and Height 4.
        /// </summary>
        internal double Height { get => (P3() - P1()).Length; }
        internal double Diagonal { get => (m_p2 - m_p1).Length; }
        const double SMALL_DIAGONAL = 3;
        /// <summary>
        /// A box whose diagonal is under 3 units counts as small.
        /// </summary>
        internal bool IsSmall { get => Diagonal < SMALL_DIAGONAL; }
        internal double MinX { get => Math.Min(m_p1.X, m_p2.X); }
        internal double MaxX { get => Math.Max(m_p1.X, m_p2.X); }
        internal double MinY { get => Math.Min(m_p1.Y, m_p2.Y); }
        internal double MaxY { get => Math.Max(m_p1.Y, m_p2.Y); }

        public PopupTempBox(Point p, PaperPolygon sourcePolygon) {
            m_p1 = p;
            SourcePolygon = sourcePolygon;
            Invalid = false;
        }

        // überschreibt Punkt p2, damit der Inhalt andere Abmessungen hat
        internal void UpdateP2(Point p, Size size, bool square = false, bool strict = true) {
            if (square) {
                // Square mode clamps both offsets to the smaller one and keeps their signs: m_p1 =
                // (0,0) with p = (5,-8) gives factor 5 and p = (5,-5).
                double factor = Math.Min(Math.Abs(p.X - m_p1.X), Math.Abs(p.Y - m_p1.Y));
                p.X = m_p1.X + Math.Sign(p.X - m_p1.X) * factor;
                p.Y = m_p1.Y + Math.Sign(p.Y - m_p1.Y) * factor;
            }
            m_p2 = p;
            // The box is marked invalid when either corner lies outside size; strict is inverted
            // before it is passed to IsPointOut.
            Invalid = GeometricTools.IsPointOut(p, size, !strict) || GeometricTools.IsPointOut(m_p1, size, !strict);
        }

        // gibt die vier Eckpunkte des Rechtecks im Muster zurück
        internal Point P1() {
            return m_p1;
        }
        internal Point P2() {
            return new Point(m_p2.X, m_p1.Y);
        }
        internal Point P3() {
            return new Point(m_p1.X, m_p2.Y);
        }
        internal Point P4() {
            return m_p2;
        }
        internal Point Corner1() {
            return new Point(P1().X, P1().Y);
        }
        internal Point Corner2() {
            return new Point(P2().X, P2().Y);
        }
        internal Point Corner3() {
            return new Point(P3().X, P3().Y);
        }
        internal Point Corner4() {
            return new Point(P4().X, P4().Y);
        }

        internal void Draw(System.Drawing.Graphics graphics, int width) {
            System.Drawing.Pen dashPen;
            if(Invalid) {
                dashPen = new System.Drawing.Pen(Settings.Default.ToolsInvalidColor, width);

            } else {
                dashPen = new System.Drawing.Pen(Settings.Default.ToolsColor, width);
            }
            dashPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            dashPen.DashPattern = new float[] { 1.0F, 1.0F };
            // Using min/max keeps the width and height of the System.Drawing rectangle positive
            // when the box was dragged up or left.
            int minX = Popup.Pixels(MinX);
            int minY = Popup.Pixels(MinY);
            int normalizedWidth = Popup.Pixels(MaxX - MinX);
            int normalizedHeight = Popup.Pixels(MaxY - MinY);
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(minX, minY, normalizedWidth, normalizedHeight);
            graphics.DrawRectangle(dashPen, rectangle);
            dashPen.Dispose();
        }

        // ist der Punkt im Kasten?
        internal bool Contains(Point p) {
            // The edges count as inside.
            return p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
        }

        // ist die Linie im Kasten? Bei echt im Kasten müssen die Endpunkte der Linie auf dem Rand liegen
        internal bool Contains(PopupLine line, bool strict = true) {
            if (Contains(line.P1) && Contains(line.P2)) { // alle liegen auf dem Kasten oder in ihm
                if (!strict) { // wir sind nicht streng
                    return true;
                }
                // In strict mode a horizontal line lying on the top or bottom edge, or a vertical
                // one on the left or right edge, counts as on the border and not inside.
                if (line.Horizontal() && (line.P1.Y == m_p1.Y || line.P1.Y == m_p2.Y))  { // line ist horizontal auf dem Rechteck
                    return false;                                           // und nicht echt darin
                }
                if (line.Vertical()) {
                    if (line.P1.X == m_p1.X || line.P1.X == m_p2.X) {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        // gibt es eine einzige Schnittstelle mit der Linie?
        internal bool Intersects(PopupLine l) {
            // The four sides are tested in outline order, and the first hit returns true.
            double u;
            return GeometricTools.SegmentIntersection(l.P1, l.P2, P1(), P2(), out u, true) ||
                   GeometricTools.SegmentIntersection(l.P1, l.P2, P2(), P4(), out u, true) ||
                   GeometricTools.SegmentIntersection(l.P1, l.P2, P4(), P3(), out u, true) ||
                   GeometricTools.SegmentIntersection(l.P1, l.P2, P3(), P1(), out u, true);
        }

        // gibt das Polygon von oder links des Kastens zurück, dem Teil, der unter der Linie line ist
        internal List<Point> BoxPart(PopupTempLine line) {
            List<Point> result = new List<Point>();
            Point p1 = line.P1;
            Point p2 = line.P2;
            // Only X is shifted, so the stretched line keeps its endpoints' Y values and becomes
            // 2000 units longer.
            p1.Offset(-MAX_X, 0);
            p2.Offset(MAX_X, 0);
            PopupTempLine l = new PopupTempLine(p1, p2);
            result.Add(m_p1);
            result.Add(P2()); // oberer linker Eckpunkt immer
            double u;
            // Example: with a box from (0,0) to (10,10) and a line at y = 4, the result is (0,0),
            // (10,0), (10,4), (0,4).
            bool right = GeometricTools.SegmentIntersection(P2(), P4(), l.P1, l.P2, out u, true);
            Point point = GeometricTools.SegmentPoint(P2(), P4(), u);
            result.Add(point); // eventuell der untere rechte
            bool left = GeometricTools.SegmentIntersection(P3(), m_p1, l.P1, l.P2, out u, true);
            point = GeometricTools.SegmentPoint(P3(), m_p1, u);
            result.Add(point); // eventuell der untere linke
            // When the stretched line crosses neither the right nor the left side, no part is
            // returned.
            if (!right && !left) {
                result.Clear();
            }
            return result;
        }

        internal double HeightUnder(PopupTempLine line) {
            // Subtracts the distance from m_p1 down to the line's first point from the full
            // height; a height of 10 with a line at y = 4 gives 6.
            return Math.Abs(m_p2.Y - m_p1.Y) - Math.Abs(line.P1.Y - m_p1.Y);
        }

        internal PopupPolygon TempPolygon() {
            PopupPolygon result = new PopupPolygon();
            // The corners are added in the order 1, 2, 4, 3 to walk around the rectangle.
            // Coinciding corners are dropped by AddPoint, so a degenerate box yields fewer points.
            result.AddPoint(Corner1(), MainWindow.Action.Cut);
            result.AddPoint(Corner2(), MainWindow.Action.Cut);
            result.AddPoint(Corner4(), MainWindow.Action.Cut);
            result.AddPoint(Corner3(), MainWindow.Action.Cut);
            return result;
        }

    }
}
