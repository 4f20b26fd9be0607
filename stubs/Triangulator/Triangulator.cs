// Replacement for the outside Triangulator library, written for this project because no
// package registry serves that library.

using System;
using System.Collections.Generic;
using System.Windows;

namespace Triangulator
{
    /// <summary>
    /// Ear-clipping triangulation of simple polygons, and cutting of holes into them through a
    /// bridge so that a polygon with holes becomes a single outline. Only the points given are
    /// ever returned, never new or rounded ones.
    /// </summary>
    public static class Triangulator
    {
        /// <summary>
        /// Relative tolerance for cross products, scaled by the square of the points' extent.
        /// </summary>
        private const double RELATIVE_EPSILON = 1e-12;

        /// <summary>
        /// Joins the hole to the shape with a bridge from a hole vertex to a shape vertex that
        /// sees it, giving one outline that runs around the shape and, the opposite way, around
        /// the hole. Both bridge vertices stand twice in the result. The shape may come from
        /// earlier calls: its bridges are then taken apart and all holes joined again, from the
        /// one reaching furthest right, so that no bridge runs through a hole cut later.
        /// </summary>
        public static Point[] CutHoleInShape(Point[] shape, Point[] hole)
        {
            if (shape == null)
            {
                throw new ArgumentNullException(nameof(shape));
            }

            if (hole == null || hole.Length < 3 || shape.Length < 3)
            {
                return (Point[])shape.Clone();
            }

            var holes = new List<Point[]>();
            Point[] result = RemoveBridges(shape, holes);
            holes.Add(hole);
            holes.Sort((a, b) => MaxX(b).CompareTo(MaxX(a)));

            foreach (Point[] each in holes)
            {
                result = AddBridge(result, each);
            }

            return result;
        }

        /// <summary>
        /// Triangulates a simple outline, which may be concave, contain collinear vertices or
        /// come from CutHoleInShape. The output holds the input points in the desired winding
        /// order, and the indices point into it, three per triangle. Triangles of zero area are
        /// left out.
        /// </summary>
        public static void Triangulate(Point[] input, WindingOrder desired, out Point[] output, out int[] indices)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            int sign = desired == WindingOrder.CounterClockwise ? 1 : -1;
            output = (Point[])input.Clone();

            if (SignedArea(output) * sign < 0)
            {
                Array.Reverse(output);
            }

            var triangles = new List<int>();

            if (output.Length >= 3)
            {
                ClipEars(output, sign, Epsilon(output, output), triangles);
            }

            indices = triangles.ToArray();
        }

        /// <summary>
        /// Removes one vertex at a time, preferring true ears, and adds the triangles of nonzero
        /// area to the list. Every pass removes a vertex, so it always ends.
        /// </summary>
        private static void ClipEars(Point[] points, int sign, double epsilon, List<int> triangles)
        {
            var remaining = new List<int>(points.Length);

            for (int i = 0; i < points.Length; i++)
            {
                remaining.Add(i);
            }

            int start = 0;

            while (remaining.Count > 3)
            {
                int count = remaining.Count;
                int ear = -1;

                for (int k = 0; k < count && ear < 0; k++)
                {
                    int i = (start + k) % count;

                    if (IsEar(points, remaining, i, sign, epsilon))
                    {
                        ear = i;
                    }
                }

                if (ear < 0)
                {
                    ear = LeastBadVertex(points, remaining, sign, epsilon);
                }

                AddTriangle(points, remaining, ear, epsilon, triangles);
                remaining.RemoveAt(ear);
                start = (ear + count - 2) % remaining.Count;
            }

            AddTriangle(points, remaining, 1, epsilon, triangles);
        }

        /// <summary>
        /// Adds the triangle at the given remaining vertex and its two neighbours, unless its
        /// area is zero.
        /// </summary>
        private static void AddTriangle(Point[] points, List<int> remaining, int i, double epsilon, List<int> triangles)
        {
            int count = remaining.Count;
            int previous = remaining[(i + count - 1) % count];
            int current = remaining[i];
            int next = remaining[(i + 1) % count];

            if (Math.Abs(Cross(points[previous], points[current], points[next])) > epsilon)
            {
                triangles.Add(previous);
                triangles.Add(current);
                triangles.Add(next);
            }
        }

        /// <summary>
        /// A vertex is an ear when it turns the outline's way, no other vertex lies in or on
        /// its triangle (copies of the triangle's corners aside) and the diagonal between its
        /// neighbours crosses no edge.
        /// </summary>
        private static bool IsEar(Point[] points, List<int> remaining, int i, int sign, double epsilon)
        {
            int count = remaining.Count;
            Point a = points[remaining[(i + count - 1) % count]];
            Point b = points[remaining[i]];
            Point c = points[remaining[(i + 1) % count]];

            if (sign * Cross(a, b, c) <= epsilon)
            {
                return false;
            }

            for (int k = 0; k < count; k++)
            {
                Point p = points[remaining[k]];

                if (p != a && p != b && p != c && InTriangle(p, a, b, c, sign, epsilon))
                {
                    return false;
                }
            }

            for (int k = 0; k < count; k++)
            {
                if (ProperlyCross(a, c, points[remaining[k]], points[remaining[(k + 1) % count]], epsilon))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fallback when no ear is found: a vertex whose triangle has zero area, else the convex
        /// vertex whose triangle holds the fewest other vertices, else the least reflex one.
        /// </summary>
        private static int LeastBadVertex(Point[] points, List<int> remaining, int sign, double epsilon)
        {
            int count = remaining.Count;
            int best = -1;
            int bestInside = int.MaxValue;
            int leastReflex = 0;
            double leastReflexTurn = double.MinValue;

            for (int i = 0; i < count; i++)
            {
                Point a = points[remaining[(i + count - 1) % count]];
                Point b = points[remaining[i]];
                Point c = points[remaining[(i + 1) % count]];
                double turn = sign * Cross(a, b, c);

                if (Math.Abs(turn) <= epsilon)
                {
                    return i;
                }

                if (turn > leastReflexTurn)
                {
                    leastReflexTurn = turn;
                    leastReflex = i;
                }

                if (turn > 0)
                {
                    int inside = 0;

                    for (int k = 0; k < count; k++)
                    {
                        Point p = points[remaining[k]];

                        if (p != a && p != b && p != c && InTriangle(p, a, b, c, sign, epsilon))
                        {
                            inside++;
                        }
                    }

                    if (inside < bestInside)
                    {
                        bestInside = inside;
                        best = i;
                    }
                }
            }

            return best >= 0 ? best : leastReflex;
        }

        /// <summary>
        /// Takes apart an outline made by earlier calls. A bridge shows as an edge s-h followed
        /// later by the edge h-s; the innermost one is cut out first and its loop becomes a hole.
        /// </summary>
        private static Point[] RemoveBridges(Point[] outline, List<Point[]> holes)
        {
            var points = new List<Point>(outline);

            while (true)
            {
                int first = -1;
                int last = -1;

                for (int i = 0; i + 1 < points.Count; i++)
                {
                    for (int j = i + 4; j + 1 < points.Count; j++)
                    {
                        if (points[i] == points[j + 1] && points[i + 1] == points[j] && (first < 0 || j - i < last - first))
                        {
                            first = i;
                            last = j;
                        }
                    }
                }

                if (first < 0)
                {
                    return points.ToArray();
                }

                holes.Add(points.GetRange(first + 1, last - first - 1).ToArray());
                points.RemoveRange(first + 1, last - first + 1);
            }
        }

        /// <summary>
        /// Splices the hole, turned to run the opposite way to the shape, into the shape at the
        /// bridge found by FindBridge.
        /// </summary>
        private static Point[] AddBridge(Point[] shape, Point[] hole)
        {
            int sign = SignedArea(shape) >= 0 ? 1 : -1;
            var orientedHole = (Point[])hole.Clone();

            if (SignedArea(orientedHole) * sign > 0)
            {
                Array.Reverse(orientedHole);
            }

            int shapeIndex = FindBridge(shape, orientedHole, sign, out int holeIndex);
            var result = new List<Point>(shape.Length + orientedHole.Length + 2);

            for (int i = 0; i <= shapeIndex; i++)
            {
                result.Add(shape[i]);
            }

            for (int i = 0; i <= orientedHole.Length; i++)
            {
                result.Add(orientedHole[(holeIndex + i) % orientedHole.Length]);
            }

            for (int i = shapeIndex; i < shape.Length; i++)
            {
                result.Add(shape[i]);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the index of a shape vertex that the hole's rightmost vertex sees: the
        /// segment between them leaves both outlines inwards and crosses no edge. Vertices right
        /// of the hole come first, nearest first, so the bridge keeps clear of holes lying
        /// further left. Falls back to the nearest unblocked vertex, then the nearest one.
        /// </summary>
        private static int FindBridge(Point[] shape, Point[] hole, int sign, out int holeIndex)
        {
            double epsilon = Epsilon(shape, hole);
            holeIndex = 0;

            for (int i = 1; i < hole.Length; i++)
            {
                if (hole[i].X > hole[holeIndex].X || (hole[i].X == hole[holeIndex].X && hole[i].Y > hole[holeIndex].Y))
                {
                    holeIndex = i;
                }
            }

            Point start = hole[holeIndex];
            List<int> candidates = ByDistance(shape, start);

            foreach (int s in candidates)
            {
                if (InCone(shape, s, start, sign, epsilon) && InCone(hole, holeIndex, shape[s], sign, epsilon)
                    && !Blocked(start, shape[s], shape, hole, epsilon))
                {
                    return s;
                }
            }

            foreach (int s in candidates)
            {
                if (!Blocked(start, shape[s], shape, hole, epsilon))
                {
                    return s;
                }
            }

            return candidates[0];
        }

        /// <summary>
        /// Indices of the shape's vertices: those right of the point first, then those level
        /// with it, then the others, each group nearest first.
        /// </summary>
        private static List<int> ByDistance(Point[] shape, Point point)
        {
            var order = new List<int>();
            var groups = new int[shape.Length];
            var distances = new double[shape.Length];

            for (int i = 0; i < shape.Length; i++)
            {
                order.Add(i);
                double dx = shape[i].X - point.X;
                double dy = shape[i].Y - point.Y;
                groups[i] = dx > 0 ? 0 : (dx == 0 ? 1 : 2);
                distances[i] = dx * dx + dy * dy;
            }

            order.Sort((i, j) => groups[i] != groups[j] ? groups[i].CompareTo(groups[j])
                : (distances[i] != distances[j] ? distances[i].CompareTo(distances[j]) : i.CompareTo(j)));
            return order;
        }

        /// <summary>
        /// Largest X among the points.
        /// </summary>
        private static double MaxX(Point[] points)
        {
            double result = double.MinValue;

            foreach (Point point in points)
            {
                result = Math.Max(result, point.X);
            }

            return result;
        }

        /// <summary>
        /// Whether the direction from vertex i towards the target points strictly into the
        /// outline's inside, the inside lying left of the edges when sign is 1 and right when
        /// it is -1.
        /// </summary>
        private static bool InCone(Point[] outline, int i, Point target, int sign, double epsilon)
        {
            int count = outline.Length;
            Point vertex = outline[i];
            Point previous = outline[(i + count - 1) % count];
            Point next = outline[(i + 1) % count];

            if (sign < 0)
            {
                Point swap = previous;
                previous = next;
                next = swap;
            }

            bool toNext = Cross(vertex, next, target) > epsilon;
            bool toPrevious = Cross(vertex, target, previous) > epsilon;

            // A convex (or straight) corner has an inside narrower than a half turn.
            if (Cross(previous, vertex, next) >= -epsilon)
            {
                return toNext && toPrevious;
            }

            return toNext || toPrevious;
        }

        /// <summary>
        /// Whether the segment from p to q crosses, or runs through a vertex of, any edge of the
        /// two outlines.
        /// </summary>
        private static bool Blocked(Point p, Point q, Point[] shape, Point[] hole, double epsilon)
        {
            return BlockedBy(p, q, shape, epsilon) || BlockedBy(p, q, hole, epsilon);
        }

        /// <summary>
        /// Whether the segment from p to q crosses, or runs through a vertex of, any edge of the
        /// outline.
        /// </summary>
        private static bool BlockedBy(Point p, Point q, Point[] outline, double epsilon)
        {
            for (int i = 0; i < outline.Length; i++)
            {
                Point a = outline[i];
                Point b = outline[(i + 1) % outline.Length];

                if (ProperlyCross(p, q, a, b, epsilon)
                    || OnSegmentInside(a, p, q, epsilon) || OnSegmentInside(b, p, q, epsilon)
                    || OnSegmentInside(p, a, b, epsilon) || OnSegmentInside(q, a, b, epsilon))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether segments pq and ab cross at a point inside both of them.
        /// </summary>
        private static bool ProperlyCross(Point p, Point q, Point a, Point b, double epsilon)
        {
            int side1 = Side(Cross(p, q, a), epsilon);
            int side2 = Side(Cross(p, q, b), epsilon);
            int side3 = Side(Cross(a, b, p), epsilon);
            int side4 = Side(Cross(a, b, q), epsilon);

            return side1 * side2 < 0 && side3 * side4 < 0;
        }

        /// <summary>
        /// Whether the point lies on segment ab and is neither of its ends.
        /// </summary>
        private static bool OnSegmentInside(Point point, Point a, Point b, double epsilon)
        {
            if (point == a || point == b || Math.Abs(Cross(a, b, point)) > epsilon)
            {
                return false;
            }

            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double t = (point.X - a.X) * dx + (point.Y - a.Y) * dy;

            return t > 0 && t < dx * dx + dy * dy;
        }

        /// <summary>
        /// Whether the point lies inside or on triangle abc, which turns the sign's way.
        /// </summary>
        private static bool InTriangle(Point point, Point a, Point b, Point c, int sign, double epsilon)
        {
            return sign * Cross(a, b, point) >= -epsilon
                && sign * Cross(b, c, point) >= -epsilon
                && sign * Cross(c, a, point) >= -epsilon;
        }

        /// <summary>
        /// -1, 0 or 1 for a cross product, with values within epsilon counting as 0.
        /// </summary>
        private static int Side(double cross, double epsilon)
        {
            return cross > epsilon ? 1 : (cross < -epsilon ? -1 : 0);
        }

        /// <summary>
        /// Twice the signed area of triangle abc: positive when it runs counter-clockwise.
        /// </summary>
        private static double Cross(Point a, Point b, Point c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Signed area of the outline (shoelace formula): positive when it runs
        /// counter-clockwise.
        /// </summary>
        private static double SignedArea(Point[] outline)
        {
            double area = 0;

            for (int i = 0; i < outline.Length; i++)
            {
                Point a = outline[i];
                Point b = outline[(i + 1) % outline.Length];
                area += a.X * b.Y - b.X * a.Y;
            }

            return area / 2;
        }

        /// <summary>
        /// Tolerance for cross products, from the extent of both point sets.
        /// </summary>
        private static double Epsilon(Point[] first, Point[] second)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (Point[] points in new[] { first, second })
            {
                foreach (Point point in points)
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }

            double extent = Math.Max(maxX - minX, maxY - minY);
            return extent * extent * RELATIVE_EPSILON;
        }
    }
}
