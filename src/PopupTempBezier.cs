/*
 * Holds an editable cubic Bézier curve of four points: m_points[0] and [3] are the ends, and [1]
 * and [2] are control handles dragged by calling StartHandleUpdate, UpdateHandle and
 * EndHandleUpdate in that order. Points samples the curve into rounded points, TempLines joins
 * them into consecutive segments, and UpdateValidity sets m_valid to false when any two segments
 * intersect. Draw uses m_valid to pick the normal or the invalid tool color for the dashed curve
 * and its handle dots.
 */
using System;
using PopUp3D.Properties;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Drawing.Drawing2D;

namespace PopUp3D
{
    internal class PopupTempBezier
    {
        static readonly double DEFAULT_STEP_SIZE = 7;  // Schrittweite zum Auflösen der Bezierkurve
        static readonly int MIN_STEPS = 6; // minimale Anzahl Schritte zum Auflösen der Bezierkurve
        /// <summary>
        /// Using POINT_NUMBER here works even though it is declared below, because static fields
        /// are initialized before any instance field initializer runs.
        /// </summary>
        Point[] m_points = new Point[POINT_NUMBER]; // Punkte der Bezierkurve
        static readonly int POINT_NUMBER = 4; // Anzahl Punkte der Bezierkurve

        static readonly double HANDLE_SIZE = 1; // Größe des Grifftnuckts, um die Kuve anzufassen
        /// <summary>
        /// A value of 0 means no handle is grabbed; 1 or 2 is the index into m_points of the handle
        /// being moved.
        /// </summary>
        int m_currentHandle; // aktuell bewegter Kontrollpunkt
        bool m_valid; // wurde Kurve in gueltiger Form eingegeben?

        // gibt die Groesse dieser Bezierkurve zurueck, definiert als grösster Abstand zweier Punkte der Bezierkurve
        double Size() {
            // Takes the largest distance between any two of the four points; for instance (0,0),
            // (10,0), (20,0), (30,0) gives 30.
            double result = 0;
            for (int i = 0; i < POINT_NUMBER - 1; i++) {
                for (int j = i + 1; j < POINT_NUMBER; j++) {
                    double dist = (m_points[j] - m_points[i]).Length;
                    if (i != j && dist > result) {
                        result = dist;
                    }
                }
            }
            return result;
        }

        public PopupTempBezier(PopupTempLine tempLine) {
            m_valid = true;
            m_points[0] = tempLine.P1;
            m_points[3] = tempLine.P2;
            // Placing the controls at a quarter and three quarters of the line makes the new curve
            // lie on the straight line.
            m_points[1] = GeometricTools.SegmentPoint(tempLine.P1, tempLine.P2, 0.25);
            m_points[2] = GeometricTools.SegmentPoint(tempLine.P1, tempLine.P2, 0.75);
        }

        public PopupTempBezier(Point p0, Point p1, Point p2, Point p3) {
            m_valid = true;
            m_points[0] = p0;
            m_points[1] = p1;
            m_points[2] = p2;
            m_points[3] = p3;
        }

        // zeichnet die Bezierkurve
        internal void Draw(System.Drawing.Graphics graphics, int width) {
            // Passing four points to AddBeziers gives exactly one cubic segment. Only handles 1
            // and 2 get dots, and the dot size is the pixel size of HANDLE_SIZE times four.
            System.Drawing.Point[] points = new System.Drawing.Point[POINT_NUMBER];
            int ctr = 0;
            foreach (Point point in m_points) {
                points[ctr++] = Popup.DrawingPoint(point);
            }
            System.Drawing.Drawing2D.GraphicsPath beziers = new System.Drawing.Drawing2D.GraphicsPath();
            beziers.StartFigure();
            beziers.AddBeziers(points);
            System.Drawing.Pen dashPen = new System.Drawing.Pen(m_valid ? Settings.Default.ToolsColor : Settings.Default.ToolsInvalidColor, width);
            dashPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            dashPen.DashPattern = new float[] { 1.0F, 1.0F };
            graphics.DrawPath(dashPen, beziers);
            dashPen.Dispose();
            beziers.Dispose();
            // die Griffpunkte
            int handleSize = Popup.Pixels(HANDLE_SIZE) * 4;
            System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(m_valid ? Settings.Default.ToolsColor : Settings.Default.ToolsInvalidColor);
            DrawHandle(graphics, m_points[1], handleSize, brush);
            DrawHandle(graphics, m_points[2], handleSize, brush);
            brush.Dispose();
        }

        private void DrawHandle(System.Drawing.Graphics graphics, Point point, int size, System.Drawing.SolidBrush handleBrush) {
            System.Drawing.Point p = Popup.DrawingPoint(point);
            graphics.FillEllipse(handleBrush, p.X - size / 2, p.Y - size / 2, size, size);
        }

        // die Position auf der Bezierkurve kalkulieren
        static Point BezierPoint(double t, Point start, Point control1, Point control2, Point end) {
            // This is the Bernstein form (1-t)^3*P0 + 3t(1-t)^2*P1 + 3t^2(1-t)*P2 + t^3*P3, so t =
            // 0 gives start and t = 1 gives end.
            double oneMinusT = 1 - t;
            double x = Math.Pow(oneMinusT, 3.0) * start.X + 3.0 * control1.X * t * Math.Pow(oneMinusT, 2) +
                                3.0 * control2.X * Math.Pow(t, 2) * oneMinusT + end.X * Math.Pow(t, 3.0);
            double y = Math.Pow(oneMinusT, 3.0) * start.Y + 3.0 * control1.Y * t * Math.Pow(oneMinusT, 2) +
                                3.0 * control2.Y * Math.Pow(t, 2) * oneMinusT + end.Y * Math.Pow(t, 3.0);
            return new Point(x, y);
        }
        static Point BezierPoint(double t, Point[] points) {
            return GeometricTools.RoundedPoint(BezierPoint(t, points[0], points[1], points[2], points[3]));
        }

        // prüft ob der punkt nahe am Griffpunkt ist
        internal void StartHandleUpdate(Point point) {
            // A new handle is only picked when none is held. The distance is measured in model
            // units, and handle 1 wins when the point is within reach of both handles.
            if (m_currentHandle == 0) {
                if ((point - m_points[1]).Length < HANDLE_SIZE) {
                    m_currentHandle = 1;
                    return;
                }
                if ((point - m_points[2]).Length < HANDLE_SIZE) {
                    m_currentHandle = 2;
                    return;
                }
            }
        }

        // wird der Griffpunkt bewegt, bewegen wir den
        internal void UpdateHandle(Point point) {
            if (m_currentHandle > 0) {
                m_points[m_currentHandle] = point;
                // Each move re-runs the self-intersection test, so the color shown while dragging
                // follows the current shape.
                UpdateValidity();
            }
        }

        // ende des bewegen
        internal void EndHandleUpdate() {
            m_currentHandle = 0; // keinen greifen
        }

        internal List<PopupTempLine> TempLines() {
            List<PopupTempLine> result = new List<PopupTempLine>();
            Point lastPoint = new Point();
            foreach (Point point in Points()) {
                // A default Point serves as the "no previous point" marker, so each later sample
                // is joined to the one before it.
                if (lastPoint != new Point()) { // wenn wir nicht am ersten Punkt sind
                    result.Add(new PopupTempLine(lastPoint, point));
                }
                lastPoint = point;
            }
            return result;
        }

        internal List<Point> Points() {
            // die Schrittweite der aufzulösenden Bezierkurve
            List<Point> result = new List<Point>();
            // Example: Size 30 gives ceil(4.29) = 5, which is raised to 6 steps, so t takes the
            // values 0, 1/6, ..., 5/6 and the end point is added, giving 7 points; Size 70 gives
            // 10 steps and 11 points.
            int steps = (int) Math.Ceiling(Size() / DEFAULT_STEP_SIZE);    // für kurze Kurven gibt es wenig Schritte
            steps = Math.Max(steps, MIN_STEPS);   // aber mindestens sollen es immer so viele sein wie diese Konstante
            // The extra 1e-8 pushes the summed t past 1 after the last step, so floating-point
            // drift cannot add a seventh sample just below 1 next to the appended end point.
            double increment = 1.0 / steps + 0.00000001;      // Schrittweite, etwas vergrößert, um Rundungsfehler zu triggern
            // die Punkte der Kurve
            for (double t = 0; t < 1; t += increment) {
                result.Add(GeometricTools.RoundedPoint(BezierPoint(t, m_points)));
            }
            // The end point is added exactly, since the loop stops before t = 1.
            result.Add(GeometricTools.RoundedPoint(m_points[3]));
            return result;
        }

        internal void UpdateValidity() {
            List<PopupTempLine> tempLines = TempLines();
            foreach (PopupTempLine line1 in tempLines) {
                foreach (PopupTempLine line2 in tempLines) {
                    double u;
                    // Every ordered pair is compared, so each pair is tested twice; the first
                    // intersection found ends the check with m_valid false.
                    if (!ReferenceEquals(line1, line2) && line1.Intersects(line2, out u, true)) {
                        m_valid = false;
                        return;
                    }
                }
            }
            m_valid = true;
        }
    }
}
