/*
 * Represents a segment on a paper polygon by storing the indices of its two ends in that polygon's
 * point list, so P1 and P2 always read the polygon's current coordinates. The direction, midpoint,
 * containment, intersection and distance helpers work on those live points. A line can be paired
 * with a fold so that the two can be checked for agreement.
 */
using System;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    class PaperLine
    {
        /// <summary>
        /// Indices into Polygon's points; the constructor orders them so that P1.Z is never greater
        /// than P2.Z.
        /// </summary>
        private int m_p1index;
        private int m_p2index;
        protected internal PaperBasePolygon Polygon { get; set; }
        internal int P1Index
        {
            get { return m_p1index; }
        }
        internal int P2Index
        {
            get { return m_p2index; }
        }
        internal Point3D P1
        {
            get { return Polygon.GetPoint(m_p1index); }
        }
        internal Point3D P2
  {
            get { return Polygon.GetPoint(m_p2index); }
        }

        internal PaperLine LinkedLine { get; private set; }

        public double MinX { get { return Math.Min(P1.X, P2.X); } }
        public double MaxX { get { return Math.Max(P1.X, P2.X); } }
        public double MinY { get { return Math.Min(P1.Y, P2.Y); } }
        public double MaxY { get { return Math.Max(P1.Y, P2.Y); } }
        public double MinZ { get { return Math.Min(P1.Z, P2.Z); } }
        public double MaxZ { get { return Math.Max(P1.Z, P2.Z); } }
        public PaperLine(Point3D p1, Point3D p2, PaperBasePolygon polygon)
        {
            LinkedLine = null;
            // Equal Z values fall to the else branch, so p2 becomes the first end in that case.
            if (p1.Z < p2.Z)
            {
                m_p1index = polygon.PointIndex(p1);
                m_p2index = polygon.PointIndex(p2);
            }
            else
            {
                m_p1index =polygon.PointIndex(p2);
                m_p2index = polygon.PointIndex(p1);
            }
            Polygon = polygon;
        }

        internal Vector3D GetVector3D()
        {
            return new Vector3D(P2.X - P1.X, P2.Y - P1.Y, P2.Z - P1.Z);
        }

        internal Vector3D GetNormalizedVector3D()
        {
            Vector3D vector = GetVector3D();
            vector.Normalize();
            return vector;
        }

        internal bool SameExtremities(Point3D p1, Point3D p2)
        {
            return GeometricTools.SamePoints(P1, p1) && GeometricTools.SamePoints(P2, p2) || GeometricTools.SamePoints(P1, p2) && GeometricTools.SamePoints(P2, p1);
        }

        internal bool Contains(Point3D p)
        {
            return GeometricTools.SegmentContains(P1, P2, p, out double _, false);
        }

        /// <summary>
        /// Measures from P1 to where the other line meets the plane through P1 perpendicular to
        /// this line. For example, with this line (0,0,0)-(0,0,2) and the other line
        /// (3,0,-1)-(3,0,1), the crossing is (3,0,0) and the result is 3.
        /// </summary>
        internal double Distance(PaperLine line)
        {
            Plane3D plane = new Plane3D(P1, P2 - P1);
            return (plane.LineIntersection(line.P2-line.P1,line.P1) - P1).Length;
        }

        public override string ToString()
        {
            return "[" + m_p1index.ToString() + "] " + P1.ToString() + " - [" + m_p2index.ToString() + "] " + P2.ToString() + "\n";
        }

        internal Point3D Middle()
        {
            return P1 + ((P2 - P1) / 2);
        }

        /// <summary>
        /// Sets the pairing in both directions, so each line reports the other as LinkedLine.
        /// </summary>
        internal void Link(PaperFold line)
        {
            LinkedLine = line;
            line.LinkedLine = this;
        }

        /// <summary>
        /// Requires Link to have been called first; it compares P1 with P1 and P2 with P2 only,
        /// never the swapped pairing.
        /// </summary>
        internal bool IsConsistent()
        {
            return GeometricTools.SamePoints(P1, LinkedLine.P1) && GeometricTools.SamePoints(P2, LinkedLine.P2);
        }

        protected static readonly double EPSILON = 0.001;

        internal bool Intersects(PaperLine line, out Point3D point)
        {
            // pos is a fraction along this segment from P1 toward P2, which GetPoint turns back
            // into coordinates; point stays at the origin when there is no intersection.
            point = new Point3D();
            bool intersects = GeometricTools.SegmentIntersection(P1, P2, line.P1, line.P2, out double pos);
            if (intersects)
            {
                point = GetPoint(pos);
            }
            return intersects;
        }

        private Point3D GetPoint(double pos)
        {
            return P1 + ((P2 - P1) * pos);
        }

        internal PopupTempLine PopupLine()
        {
            return new PopupTempLine(Polygon.PopupPoint(P1, 0), Polygon.PopupPoint(P2, 0));
        }
    }
}
