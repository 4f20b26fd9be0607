/*
 * Models a plane by one point and a unit normal and answers plane questions: parallelism,
 * membership, where a line meets it, and the segment where two planes meet. IntersectionSegment
 * depends on the static MaxZ, which all planes share and which must be set beforehand.
 */
using System;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    class Plane3D : IEquatable<Plane3D>
    {
        private Vector3D m_normal;
        private Point3D m_point;
        internal static double MaxZ { get; set; }
        /// <summary>
        /// Constant term of n·p + D = 0 for this plane's unit normal.
        /// </summary>
        internal double D
        {
            get
            {
                return (-m_normal.X * m_point.X) + (-m_normal.Y * m_point.Y) + (-m_normal.Z * m_point.Z);
            }
        }
        public Plane3D(Point3D point, Vector3D normal)
        {
            m_normal = normal;
            m_normal.Normalize();
            m_point = point;
        }

        internal bool IsParallel(Plane3D p)
        {
            // Both normals have unit length, so this tests whether the absolute cosine of their
            // angle is within EPSILON of 1.
            return ((m_normal.Length * p.m_normal.Length) - Math.Abs(Vector3D.DotProduct(m_normal, p.m_normal))) < GeometricTools.EPSILON;
        }

        internal Point3D IntersectionZ0(Plane3D plane)
        {
            // Solves the two plane equations with z = 0 by Cramer's rule; m1 is the Z component of
            // the normals' cross product.
            double m1 = m_normal.X * plane.m_normal.Y -  plane.m_normal.X * m_normal.Y;
            double x = ((m_normal.Y * plane.D) - (plane.m_normal.Y * D)) / m1;
            double y = ((plane.m_normal.X * D) - (m_normal.X * plane.D)) / m1;
            return new Point3D(x, y, 0);
        }

        /// <summary>
        /// Slides point along line until it reaches the plane. For plane z=0 and line (0,0,2) from
        /// (3,0,-1), dot is -0.5, so the point moves by (0,0,1) to (3,0,0); because Point3D is a
        /// value type, the caller's point is unchanged.
        /// </summary>
        internal Point3D LineIntersection(Vector3D line, Point3D point)
        {
            double dot = Vector3D.DotProduct(point - m_point, m_normal) / Vector3D.DotProduct(line, m_normal);
            Vector3D v = line * -dot;
            point.Offset(v.X, v.Y, v.Z);
            return point;
        }

        internal bool Contains(Point3D point)
        {
            return Math.Abs(Vector3D.DotProduct(point - m_point, m_normal)) < GeometricTools.EPSILON;
        }

        internal bool IntersectionSegment(Plane3D plane, out Point3D p1, out Point3D p2)
        {
            p1 = new Point3D();
            p2 = new Point3D();
            Vector3D direction = Vector3D.CrossProduct(m_normal, plane.m_normal);
            if (GeometricTools.IsSmall(direction))
            {
                return false;
            }
            Point3D point = IntersectionZ0(plane);
            // Clips the intersection line to z = -1 and z = MaxZ + 1, giving a segment that
            // reaches just past the range 0..MaxZ.
            Plane3D p0 = new Plane3D(new Point3D(0, 0, -1), GeometricTools.Z_AXIS);
            Plane3D p1Z = new Plane3D(new Point3D(0, 0, MaxZ+1), GeometricTools.Z_AXIS);
            p1 = p0.LineIntersection(direction, point);
            p2 = p1Z.LineIntersection(direction, point);
            return true;
        }

        public bool Equals(Plane3D other)
        {
            if (GeometricTools.SameVectors(m_normal,other.m_normal))
            {
                if (GeometricTools.SamePoints(m_point,other.m_point))
                {
                    return true;
                }
                // With the same normal, an offset between the two points at a right angle to that
                // normal means the other point lies in this plane.
                Vector3D v = m_point - other.m_point;
                v.Normalize();
                if (Math.Abs(Vector3D.AngleBetween(v,m_normal)-GeometricTools.RIGHT_ANGLE) < GeometricTools.EPSILON)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
