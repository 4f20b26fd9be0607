/*
 * Models an ellipse dragged out inside the bounding box spanned by m_p1 and m_p2. Draw shows it as
 * a dashed ellipse, and TempPolygon approximates it with four cubic Bézier quarters sampled into
 * points, producing a polygon whose sides are all cuts.
 */
using System;
using PopUp3D.Properties;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PopUp3D
{
    internal class PopupTempEllipse
    {
        private Point m_p1, m_p2;
        // Einbeziehung der Kreiskonstante
        private static readonly double CONTROL_FACTOR = 0.5522847498;
        public PopupTempEllipse(Point point) {
            m_p1 = point;
            m_p2 = point;
        }
        internal void UpdateP2(Point point, bool circle) {
            if (circle) {
                // Circle mode clamps both offsets to the smaller one and keeps their signs, so the
                // bounding box becomes a square.
                double factor = Math.Min(Math.Abs(point.X - m_p1.X), Math.Abs(point.Y - m_p1.Y));
                point.X = m_p1.X + Math.Sign(point.X - m_p1.X) * factor;
                point.Y = m_p1.Y + Math.Sign(point.Y - m_p1.Y) * factor;
            }
            m_p2 = point;
            return; // keine weitere Bestimmung, die temp-Punkte sind im Drawing feixibel
        }

        internal void Draw(System.Drawing.Graphics graphics, int width) {
            System.Drawing.Point p1 = Popup.DrawingPoint(GeometricTools.UpperLeftPoint(m_p1, m_p2));
            System.Drawing.Point p2 = Popup.DrawingPoint(m_p1);
            System.Drawing.Point p3 = Popup.DrawingPoint(m_p2);
            System.Drawing.Pen dashPen = new System.Drawing.Pen(Settings.Default.ToolsColor, width);
            dashPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            dashPen.DashPattern = new float[] { 1.0F, 1.0F };
            // The rectangle starts at the upper-left point and uses absolute sizes, so any drag
            // direction gives a valid rectangle.
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(p1, new System.Drawing.Size(Math.Abs(p3.X - p2.X), Math.Abs(p3.Y - p2.Y)));
            graphics.DrawEllipse(dashPen, rectangle);
            dashPen.Dispose();
        }

        internal PopupPolygon TempPolygon() {
            PopupPolygon result = new PopupPolygon();
            // The half vectors are signed, so the construction holds for any drag direction. Each
            // quarter runs from one edge midpoint to the next, with its controls pulled toward the
            // corner the two edges share.
            Vector halfWidth = new Vector((m_p2.X - m_p1.X) / 2, 0);
            Vector halfHeight = new Vector(0, (m_p2.Y - m_p1.Y) / 2);
            Vector controlWidth = halfWidth * CONTROL_FACTOR;
            Vector controlHeight = halfHeight * CONTROL_FACTOR;
            PopupTempBezier b1 = new PopupTempBezier(m_p1 + halfWidth, m_p1 + halfWidth - controlWidth,
                                                   m_p1 + halfHeight - controlHeight, m_p1 + halfHeight);
            List<Point> points = b1.Points();
            // The last sample equals the next quarter's start and is removed; for b4 it equals the
            // first point of b1.
            points.RemoveAt(points.Count - 1);
            result.AddPoints(points, MainWindow.Action.Cut);
            PopupTempBezier b2 = new PopupTempBezier(m_p1 + halfHeight, m_p1 + halfHeight + controlHeight,
                                                   m_p2 - halfWidth - controlWidth, m_p2 - halfWidth);
            points = b2.Points();
            points.RemoveAt(points.Count - 1);
            result.AddPoints(points, MainWindow.Action.Cut);

            PopupTempBezier b3 = new PopupTempBezier(m_p2 - halfWidth, m_p2 - halfWidth + controlWidth,
                                                   m_p2 - halfHeight + controlHeight, m_p2 - halfHeight);
            points = b3.Points();
            points.RemoveAt(points.Count - 1);
            result.AddPoints(points, MainWindow.Action.Cut);
            PopupTempBezier b4 = new PopupTempBezier(m_p2 - halfHeight, m_p2 - halfHeight - controlHeight,
                                                   m_p1 + halfWidth + controlWidth, m_p1 + halfWidth);
            points = b4.Points();
            points.RemoveAt(points.Count - 1);
            result.AddPoints(points, MainWindow.Action.Cut);
            return result;
        }
    }
}
