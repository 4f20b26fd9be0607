/*
 * Static 2D and 3D geometry helpers on the WPF Point, Vector, Point3D and Vector3D types, plus
 * conversions to millimetres. Segment tests report a parametric position, where 0 is the first
 * endpoint and 1 the second, and several take a strict flag that excludes or includes endpoints
 * within EPSILON. The 2D angle helpers work in degrees, but RotateVector takes radians.
 * RotateVector3D takes degrees, but AngleBetween returns radians. Circle relies on IsSmall and
 * EPSILON from here.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    /// <summary>
    /// Common functions for points and vectors
    /// </summary>
    class GeometricTools
    {
        #region Defines
        /// <summary>
        /// MM_TO_INCH is 1/25.4, the inches in a millimetre. INCHCENT_TO_MM is 25.4/100, the
        /// millimetres in a hundredth of an inch.
        /// </summary>
        public const double MM_TO_INCH = 0.03937007874015748;
        public const double INCHCENT_TO_MM = 0.254;

        /// <summary>
        /// EPSILON is an absolute tolerance for lengths and parametric positions. ANGLE_EPSILON is
        /// in degrees because Vector.AngleBetween returns degrees.
        /// </summary>
        public const double EPSILON = 0.00000001;
        public const double ANGLE_EPSILON = 0.05;
        public const double BOUNDARIES_EPSILON = 1.0;
        public const double RIGHT_ANGLE = 90.0;
        public const int ROUNDING_DECIMALS = 3;

        #endregion
        /// <summary>
        /// Horizontal vector
        /// </summary>
        public static readonly Vector HORIZONTAL = new Vector(1, 0);
        public static readonly Vector NULL_VECTOR = new Vector();
        public static readonly Vector3D NULL_VECTOR_3D = new Vector3D();
        public static readonly Vector3D X_AXIS = new Vector3D(1, 0, 0);
        public static readonly Vector3D Y_AXIS = new Vector3D(0, 1, 0);
        public static readonly Vector3D Z_AXIS = new Vector3D(0, 0, 1);

        internal static bool SegmentIntersection(Point p1, Point p2, Point lp1, Point lp2, out double pos, bool strict = true)
        {
            // pos keeps double.MaxValue when the segments are collinear. Collinearity is tested
            // with exact zero cross products and returns false at once.
            pos = double.MaxValue;
            // If the segments are aligned they won't intersect
            if (AlignedSegments(p1, p2, lp1, lp2) == true)
                return false;

            double u1 = lp2.X - lp1.X;
            double u2 = lp2.Y - lp1.Y;
            double v1 = p2.X - p1.X;
            double v2 = p2.Y - p1.Y;
            // denom is the cross product of the two directions. Zero means parallel, and then only
            // the horizontal same-line case can succeed, with pos measured along lp1→lp2 instead.
            double denom = u1 * v2 - v1 * u2;

            // Segments parallel and perpendicular to the screen
            if (denom == 0)
            {
                if (u2 == 0 && v2 == 0 && lp1.Y == p1.Y)
                {
                    double minX = Math.Min(p1.X, p2.X);
                    double maxX = Math.Max(p1.X, p2.X);

                    if (lp1.X < minX)
                        pos = (minX - lp1.X) / (lp2.X - lp1.X);
                    else if (lp1.X > maxX)
                        pos = (maxX - lp1.X) / (lp2.X - lp1.X);

                    // Here we check if we are in between the segment
                    if (pos > 0.0 && pos < 1.0)
                        return true;
                }

                return false;
            }

            // Solves p1 + pos·(p2 − p1) = lp1 + pos2·(lp2 − lp1), so pos lies along p1→p2 and pos2
            // along lp1→lp2. For p1 (0,0), p2 (4,0), lp1 (1,−1), lp2 (1,1): denom is −8, pos 0.25
            // and pos2 0.5.
            pos = (-u2 * (lp1.X - p1.X) + u1 * (lp1.Y - p1.Y)) / denom;
            double pos2 = (v1 * (lp1.Y - p1.Y) - v2 * (lp1.X - p1.X)) / denom;
            
            // Strict needs a crossing strictly inside both segments. Non-strict also accepts
            // touching endpoints within EPSILON.
            if (strict == true)
                return pos2 > EPSILON && pos2 < (1.0 - EPSILON) && pos > EPSILON && pos < (1.0 - EPSILON);
            else
                return pos2 >= -EPSILON && pos2 <= (1.0 + EPSILON) && pos >= -EPSILON && pos <= (1.0 + EPSILON);
         }

        internal static bool Contains(Point p1, Point p2, Point point, out double position, bool strict = true)
        {
            position = 0.0;
            Vector segment = new Vector(p2.X - p1.X, p2.Y - p1.Y);
            // A point counts as aligned when the angle from the segment to it is under
            // ANGLE_EPSILON, so a point behind p1 (near 180°) is rejected. For p1 (0,0), p2 (10,0)
            // and point (4,0), position is 0.4.
            Vector direction = new Vector(point.X - p1.X, point.Y - p1.Y);

            // Lines are aligned, we only have nor work
            if (Math.Abs(Vector.AngleBetween(segment, direction)) < ANGLE_EPSILON)
                position = direction.Length / segment.Length;
            else
                return false;

            if (strict == true)
                return position > EPSILON && position < (1.0 - EPSILON);
            else
                return position > -EPSILON && position < (1.0 + EPSILON);
        }

        /// <summary>
        /// Get the point corresponding to the position passed
        /// </summary>
        internal static Point SegmentPoint(Point p1, Point p2, double pos)
        {
            // Linear interpolation: pos 0 gives p1 and 1 gives p2. Values outside 0..1 extrapolate
            // along the line.
            Point point = p1;
            Vector v = new Vector(p2.X - p1.X, p2.Y - p1.Y) * pos;
            point.Offset(v.X, v.Y);

            return point;
        }

        internal static Vector RotateVector(Vector v, double angle)
        {
            // The angle is in radians; rotating (1,0) by π/2 gives (0,1) up to rounding.
            return new Vector(v.X * Math.Cos(angle) - v.Y * Math.Sin(angle),
                v.X * Math.Sin(angle) + v.Y * Math.Cos(angle));
        }

        public static int ComparePoints(Point p1, Point p2)
        {
            // Orders by X, then Y, with exact comparisons, and returns +1 when p1 is smaller. A
            // sort with this comparison therefore puts larger X first: (2,0) sorts before (1,5).
            if (p1.X != p2.X)
                return Math.Sign(p2.X - p1.X);

            else if (p1.Y != p2.Y)
                return Math.Sign(p2.Y - p1.Y);

            return 0;
        }

        internal static double Angle(Point common, Point p1, Point p2)
        {
            double result;
            Vector vp1 = new Vector(p1.X - common.X, p1.Y - common.Y);
            Vector vp2 = new Vector(p2.X - common.X, p2.Y - common.Y);
            result = Vector.AngleBetween(vp1, vp2);           
            // AngleBetween gives signed degrees, and adding 360 maps them into [0, 360). Around
            // the origin, p1 (1,0) and p2 (0,−1) give −90, which is returned as 270.
            if (result < 0)
                result = result + 360;
            return result;
        }

        internal static double AngleToHorizontal(Point common, Point p)
        {
            Vector p1 = p - common;
            // Unlike Angle, the signed result is not normalized and can be negative.
            double angle = Vector.AngleBetween(HORIZONTAL, p1);
            return angle;
        }


        /// <summary>
        /// Check it is vertical and top
        /// </summary>
        internal static int VerticalDirection(Vector3D vector)
        {
            vector.Normalize();
            // Normalizing keeps the sign of X + Y, so (0,−3,0) gives −1 and (1,−1,0) gives 0. A
            // zero vector normalizes to NaN, and Math.Sign throws on NaN.
            return Math.Sign(vector.X + vector.Y);
        }

        internal static Point RoundedPoint(Point point)
        {
            return new Point(Math.Round(point.X, ROUNDING_DECIMALS),
                Math.Round(point.Y, ROUNDING_DECIMALS));
        }

        internal static bool AlignedSegments(Point p1, Point p2, Point lp1, Point lp2)
        {
            Vector v1 = p2 - p1;
            Vector v2 = lp2 - lp1;
            Vector v3 = lp1 - p1;

            // Exact collinearity: v1 is parallel to v2 and lp1 lies on the line through p1 and p2,
            // with no tolerance.
            return Vector.CrossProduct(v1, v2) == 0 &&
                Vector.CrossProduct(v1, v3) == 0;
        }

        internal static Point UpperLeftPoint(Point p1, Point p2)
        {
            // Takes component-wise minima, so the result need not be either input: (5,1) and (2,4)
            // give (2,1).
            return new Point(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y));
        }

        internal static bool IsPointOut(Point p, Size s, bool strict = true)
        {
            // Strict counts points on the border as inside; the non-strict form counts them as
            // outside.
            if (strict == true)
                return p.X < 0.0 || p.Y < 0.0 || p.X > s.Width || p.Y > s.Height;
            else
                return p.X <= 0.0 || p.Y <= 0.0 || p.X >= s.Width || p.Y >= s.Height;
        }

        internal static bool PointOnLineSide(Point lp1, Point lp2, int sign, Point p)
        {
            // Sign of the cross product of p − lp1 with the line direction, 0 on the line. With
            // lp1 (0,0) and lp2 (1,0), the point (0,1) gives −1.
            int position =  Math.Sign((p.X - lp1.X) * (lp2.Y - lp1.Y) - (p.Y - lp1.Y) * (lp2.X - lp1.X));
            return position == sign;
        }

        internal static Point GridPoint(Point point, double gridSize)
        {
            Point newPoint = point;
            // Snaps each coordinate to the nearest multiple of gridSize, so 17 becomes 20 with
            // size 10. A zero or negative size returns the point unchanged.
            if (gridSize > 0)
            {
                newPoint.X =
                    gridSize * Math.Round(newPoint.X / gridSize);
                newPoint.Y =
                    gridSize * Math.Round(newPoint.Y / gridSize);
            }
            return newPoint;
        }

        internal static bool SegmentIntersection(Point3D p1, Point3D p2, Point3D lp1, Point3D lp2, out double pos)
        {
            Vector3D vector1 = p2 - p1;
            Vector3D vector2 = lp2 - lp1;
            Vector3D direction = lp1 - p1;
            // Closest-approach parameters of the two lines: pos along p1→p2, posB along lp1→lp2.
            // For p1 (0,0,0), p2 (2,0,0), lp1 (1,−1,0), lp2 (1,1,0), both are 0.5. Parallel
            // directions make the denominator zero, so the results are NaN and the method returns
            // false.
            pos = Vector3D.DotProduct(Vector3D.CrossProduct(direction, vector2), Vector3D.CrossProduct(vector1, vector2)) / Vector3D.CrossProduct(vector1, vector2).LengthSquared;
            double posB = Vector3D.DotProduct(Vector3D.CrossProduct(direction, vector1), Vector3D.CrossProduct(vector1, vector2)) / Vector3D.CrossProduct(vector1, vector2).LengthSquared;

            return posB >= -EPSILON && posB <= (1.0 + EPSILON) && pos >= -EPSILON && pos <= (1.0 + EPSILON);
        }

        internal static bool AlignedSegments(Point3D p1, Point3D p2, Point3D lp1, Point3D lp2)
        {
            Vector3D vectorA = p2 - p1;
            Vector3D vectorB = lp2 - lp1;
            // Tests only that the directions are parallel, not that the segments share a line. The
            // tolerance applies to the unnormalized cross product, so it scales with segment
            // lengths.
            return IsSmall(Vector3D.CrossProduct(vectorA, vectorB));
        }

        internal static bool SegmentContains(Point3D p1, Point3D p2, Point3D p, out double pos, bool strict = true)
        {
            pos = 0.0;
            Vector3D vector = p2 - p1;
            Vector3D direction = p - p1;
            if (IsSmall(Vector3D.CrossProduct(vector, direction)) == false)
                return false;

            Vector3D p2dir = p - p2;
            // Both ratios are unsigned, so requiring posB below 1 rejects points beyond p1. For p1
            // (0,0,0), p2 (10,0,0) and p (−2,0,0), pos is 0.2 but posB is 1.2.
            double posB = p2dir.Length / vector.Length;
            
            pos = direction.Length / vector.Length;
            if (strict == true)
                return pos > EPSILON && pos < (1.0 - EPSILON) && posB < (1.0 - EPSILON);
            else
                return pos >= -EPSILON && pos <= (1.0 + EPSILON) && posB <= (1.0 + EPSILON);
        }

        internal static bool IsSmall(Vector3D v)
        {
            return v.Length < EPSILON;
        }

        internal static bool SegmentContains(Point3D p1, Point3D p2, Point3D p, bool strict = true)
        {
            double pos;
            return SegmentContains(p1, p2, p, out pos, strict);
        }
       
        internal static Point3D SegmentPoint(Point3D p1, Point3D p2, double pos)
        {
            Vector3D v = p2 - p1;
            return p1 + v * pos;
        }

        internal static Point3D SegmentProjectionPoint(Point3D linePoint1, Point3D linePoint2, Point3D point)
        {
            Vector3D s1s2 = linePoint2 - linePoint1;
            Vector3D s1p = point - linePoint1;
            // Orthogonal projection onto the infinite line, not clamped to the segment: the line
            // (0,0,0)–(2,0,0) projects (5,3,0) to (5,0,0).
            return linePoint1 + s1s2 * (Vector3D.DotProduct(s1p, s1s2) / Vector3D.DotProduct(s1s2, s1s2));
        }

        internal static bool SamePoints(Point3D p1, Point3D p2)
        {
            return (p2 - p1).Length < EPSILON;
        }

        internal static bool SameVectors(Vector3D v1, Vector3D v2)
        {
            return (v2 - v1).Length < EPSILON;
        }

        internal static Point3D SegmentProjectionPoint(Point3D linePoint, Vector3D direction, Point3D point)
        {
            return SegmentProjectionPoint(linePoint, linePoint + direction, point);
        }

        internal static Vector3D RotateVector3D(Vector3D v, Vector3D axis, double angle)
        {
            Matrix3D rotation = Matrix3D.Identity;
            // The WPF Quaternion constructor takes the angle in degrees.
            Quaternion q = new Quaternion(axis, angle);
            rotation.Rotate(q);

            return rotation.Transform(v);
        }

        internal static double AngleBetween(Vector3D v1, Vector3D v2)
        {
            return Math.Acos(Vector3D.DotProduct(v1, v2) / v1.Length / v2.Length);
        }

        internal static int PointsToMm(int points)
        {
            // Multiplies by 0.254 and rounds, so 1000 gives 254; MmToPoints reverses this.
            return (int)Math.Round(points * INCHCENT_TO_MM);
        }

        internal static int MmToPoints(int mm)
        {
            return (int)Math.Round(mm / INCHCENT_TO_MM);
        }

        internal static double PixelsToMm(int pixels, int dpi)
        {
            // pixels / dpi gives inches, and dividing by inches per millimetre gives millimetres:
            // 96 pixels at 96 dpi give 25.4.
            return pixels / (double)dpi / MM_TO_INCH;
        }
    }
}
