using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    /// <summary>
    /// Circle in 3D space
    /// </summary>
    class Circle
    {
        private Point3D m_centre;
        private Vector3D m_normal;
        private double m_radius;

        /// <summary>
        /// The normal is stored normalised, so the plane and dot-product tests in Intersections can
        /// compare it against unit-length tolerances.
        /// </summary>
        public Circle(Point3D centre, Vector3D normal, double radius)
        {
            m_centre = centre;
            m_normal = normal;
            m_normal.Normalize();
            m_radius = radius;
        }

        /// <summary>
        /// Calculates circle to circle intersections. Only intersections
        /// between circles of the same plane will be assumed.
        /// </summary>
        /// <param name="c">Other circle</param>
        /// <param name="p1">Output parameter for first intersection point</param>
        /// <param name="p2">Output parameter for second intersection point</param>
        /// <returns>True if the intersections are foun correctly</returns>
        internal bool Intersections(Circle c, out Point3D p1, out Point3D p2)
        {
            p1 = new Point3D();
            p2 = new Point3D();
            // Check that both planes are the same
            if (GeometricTools.IsSmall(Vector3D.CrossProduct(m_normal, c.m_normal)) == true)
            {
                Vector3D direction = c.m_centre - m_centre;
                // Project the direction onto the plane normal. It has to be zero
                if (Math.Abs(Vector3D.DotProduct(direction, m_normal)) < GeometricTools.EPSILON)
                {
                    double length = direction.Length;
                    // Check that the circles are touching
                    if (length <= m_radius + c.m_radius && Math.Abs(m_radius - c.m_radius) <= length)
                    {
                        // Circle intersections
                        //http://mathworld.wolfram.com/Circle-CircleIntersection.html

                        direction.Normalize();
                        // This vector is in the common plane and perpendicular to the centre line,
                        // giving the direction to step off the chord's midpoint.
                        Vector3D perpendicularComponent =
                            Vector3D.CrossProduct(direction, m_normal);

                        // Example: radii 5 and 5 with centres 8 apart give r1 = 64, d = 4 and h =
                        // 3. The points lie 4 back from c's centre towards this centre, 3 to each
                        // side.
                        double r1 = Math.Pow(length, 2) + Math.Pow(c.m_radius, 2) - Math.Pow(m_radius, 2);
                        double r2 = 2 * length;
                        double d = r1 / r2;

                        double h = 0.5 * Math.Sqrt(4 * Math.Pow(length, 2) * Math.Pow(c.m_radius, 2) - Math.Pow(r1, 2)) / length;

                        // Because direction points from this centre to c's centre, subtracting
                        // direction * d moves from c's centre back towards this one.
                        p1 = c.m_centre - direction * d + perpendicularComponent * h;
                        p2 = c.m_centre - direction * d - perpendicularComponent * h;
                        return true;
                    }
                    else
                        return false;

                }
                else
                    return false;
            }
            else
                return false;

        }
    }
}
