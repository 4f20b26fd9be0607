/*
 * Keeps a closed polygon as the inherited point list plus a parallel Actions list, where
 * Actions[i] belongs to side i, which runs from point i-1 to point i (side 0 closes from the last
 * point to the first). Points are appended only when not already present, and each point is added
 * together with its action, so both lists keep the same length. GetLine and GetTempLines read the
 * sides back with this indexing. IntersectionPositions reports where a line meets the outline and
 * inserts new vertices at the crossings, giving each new vertex the action of the side it splits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PopUp3D {
    class PopupPolygon : PopupBasePolygon {
        internal List<MainWindow.Action> Actions { get; private set; } //die Aktion gehört zur Einfahrt des Segments

        internal int PointCount => Points.Count;

        public PopupPolygon() : base() {
            Actions = new List<MainWindow.Action>();
        }

        /// <summary>
        /// The actions are copied into a new list here; the points are handed to the base
        /// constructor as they are.
        /// </summary>
        public PopupPolygon(PopupPolygon polygon) : base(polygon.Points) {
            Actions = new List<MainWindow.Action>();
            foreach (MainWindow.Action action in polygon.Actions) {
                Actions.Add(action);
            }
        }

        internal void AddPoint(Point point, MainWindow.Action action) {
            // A duplicate point is dropped together with its action, so Points and Actions stay
            // parallel.
            if (Points.IndexOf(point) > -1) {
                return;
            }
            Points.Add(point);
            Actions.Add(action);
        }

        internal void AddPoints(List<Point> points, MainWindow.Action action) {
            foreach (Point point in points) {
                if (Points.IndexOf(point) == -1) {
                    Points.Add(point);
                    Actions.Add(action);
                }
            }
        }

        /// <summary>
        /// Precondition: 0 &lt;= i &lt; PointCount, so an empty polygon throws. With four points, i
        /// = 0 yields Points[3] to Points[0] and i = 2 yields Points[1] to Points[2].
        /// </summary>
        internal MainWindow.Action GetLine(int i, out Point p1, out Point p2) {
            if (i == 0) {
                p1 = Points[Points.Count - 1]; // letzter und erster punkt sind die Seite 0
            } else {
                p1 = Points[i - 1]; // Seite i ist mit Punkt i-1 verbunden
            }
            p2 = Points[i]; // es gibt daher so viele Seiten wie Punkte

            return Actions[i]; // die Action ist es auch
        }

        internal List<PopupTempLine> GetTempLines() {
            List<PopupTempLine> result = new List<PopupTempLine>();
            for (int i = 0; i < Points.Count; i++) {
                Point p1;
                if (i == 0) {
                    p1 = Points[Points.Count - 1];
                } else {
                    p1 = Points[i - 1];
                }
                PopupTempLine line = new PopupTempLine(p1, Points[i], Actions[i]);
                result.Add(line);
            }
            return result;
        }

        /// <summary>
        /// The returned u values are parameters along line from P1 to P2, listed in traversal order
        /// and not sorted; a u equal to an earlier one is skipped. As a side effect, every crossing
        /// that is not already a vertex becomes a new vertex.
        /// </summary>
        internal List<double> IntersectionPositions(PopupLine line) {
            List<double> result = new List<double>();
            List<int> indexes = new List<int>();
            double u;
            Point last = Points.Last();
            // index trails the loop by one, so while testing the side that ends at point k it
            // holds k-1, which is -1 for side 0.
            int index = -1;
            foreach (Point point in Points) {
                if (GeometricTools.SegmentIntersection(line.P1, line.P2, last, point, out u, true)) {
                    if (result.IndexOf(u) < 0) {
                        result.Add(u);
                        indexes.Add(index);
                    }
                }
                if (line.Contains(point, out u, true)) {
                    if (result.IndexOf(u) < 0) {
                        result.Add(u);
                        // A vertex lying on the line is marked with -Int32.MaxValue so that the
                        // insertion pass below skips it.
                        indexes.Add(-Int32.MaxValue);
                    }
                }
                index++;
                last = point;
            }
            if (indexes.Count > 0) {
                // Walking backwards inserts at the higher positions first, so the smaller indexes
                // recorded earlier still point at the right sides.
                for (int i = indexes.Count - 1; i >= 0; i--) {
                    if (indexes[i] != -Int32.MaxValue) {
                        Point newPoint = GeometricTools.RoundedPoint(GeometricTools.SegmentPoint(line.P1, line.P2, result[i]));
                        if (Points.IndexOf(newPoint) < 0) { // den Punkt gibt es schon?
                            // Inserting at k puts the vertex between points k-1 and k; for side 0
                            // this is position 0, between the last point and the first.
                            Points.Insert(indexes[i] + 1, newPoint);
                            // Actions[k] is read before the insert, so both halves of the split
                            // side get the old side's action.
                            Actions.Insert(indexes[i] + 1, Actions[indexes[i] + 1]);
                        }
                    }
                }
            }
            return result;
        }

        internal void ApplyOffset(Vector offset) {
            // Every point is moved and rounded into a new list; Actions keeps its order and is not
            // touched.
            List<Point> newPoints = new List<Point>();
            foreach (Point point in Points) {
                newPoints.Add(GeometricTools.RoundedPoint(point + offset));
            }
            Points = newPoints;
        }

        public override string ToString() {
            string result = "Polygon with " + Points.Count.ToString() + " points\n";
            for (int i = 0; i < Points.Count; i++) {
                result += "[" + i.ToString() + "] " + Points[i].ToString() + ", " + Actions[i].ToString() + "\n";
            }
            return result;
        }
    }
}
