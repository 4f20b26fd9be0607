/*
 * Planar paper polygon in 3D: its corner points, normal, Z range, accumulated transform group and
 * holes, with a mesh built by triangulating the points as seen in the YZ plane. Points are
 * expected at X=0 when CreateMesh runs. AddTransform then moves points, normal, mesh and holes
 * together and records each transform, so PopupPoint and PaperPoint can undo them through the
 * inverse and return to 2D (Z, Y) popup coordinates. Contains tests a point with a plane check
 * plus an even-odd ray test. PolygonIntersections cuts the line where two planes meet into pieces
 * inside both polygons, and MergedLineParts finds overlapping aligned edges of coplanar polygons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Triangulator;

namespace PopUp3D
{
    internal class PaperBasePolygon
    {
        protected static readonly Vector3D DEFAULT_NORMAL = new Vector3D(1, 0, 0);

		/// <summary>
		/// Corners in order; each edge runs from the previous point to the current one, and every
		/// edge walk here starts from Last(), so the closing edge from the last point to the first
		/// comes first.
		/// </summary>
		protected List<Point3D> m_points;
		protected Vector3D m_normal;
        internal Vector3D Normal => m_normal;
        /// <summary>
        /// Texture coordinates matched to m_points by index; PointArray reads one per point, so
        /// this list must hold at least as many entries as m_points before CreateMesh runs.
        /// </summary>
        protected List<Point> m_uvPoints;
		protected MeshGeometry3D m_mesh;
        /// <summary>
        /// Every transform applied through AddTransform, in order; its inverse takes current
        /// coordinates back to the frame the polygon was built in.
        /// </summary>
        protected Transform3DGroup m_transform;
        protected List<PaperPolygon> m_holes;
        /// <summary>
        /// Cached Z range of the points, grown by UpdateBoundaries and rebuilt by AddTransform;
        /// Contains and IsFacing use it as a quick filter.
        /// </summary>
        protected double m_minZ;
        protected double m_maxZ;

        /// <summary>
        /// True when the two Z ranges overlap, tested as either minimum lying inside the other's
        /// range. Example: [0,2] and [1,3] overlap because 1 lies in [0,2]; [0,1] and [2,3] do not.
        /// </summary>
        internal bool IsFacing(PaperBasePolygon polygon) =>
            (polygon.m_minZ >= m_minZ && polygon.m_minZ <= m_maxZ) || (m_minZ >= polygon.m_minZ && m_minZ <= polygon.m_maxZ);

        public PaperBasePolygon()
		{
			Initialize();
		}

		/// <summary>
		/// Builds a rectangle around segment p1-p2, extended popupHeight to each side along the
		/// direction perpendicular to both the segment and the normal. Example: p1 (0,0,0), p2
		/// (0,0,1) and normal (1,0,0) give direction (0,1,0); height 2 yields (0,2,0), (0,2,1),
		/// (0,-2,1), (0,-2,0).
		/// </summary>
		public PaperBasePolygon(Point3D p1, Point3D p2, double popupHeight, Vector3D normal)
		{
			Initialize();
			// p2-p1 must not be parallel to normal, or the cross product is zero and normalizing
			// it gives NaN coordinates.
			var orthogonalVector = Vector3D.CrossProduct(p2 - p1, normal);
			orthogonalVector.Normalize();
			orthogonalVector *= popupHeight;
			m_points.Add(p1 + orthogonalVector);
			m_points.Add(p2 + orthogonalVector);
			m_points.Add(p2 - orthogonalVector);
			m_points.Add(p1 - orthogonalVector);
			m_points.ForEach(UpdateBoundaries);
			m_normal = normal;
		}

        internal Point3D GetPoint(int index) => m_points[index];

        /// <summary>
        /// Matches within the tolerance of GeometricTools.SamePoints and returns the first match,
        /// or -1 when there is none.
        /// </summary>
        internal int PointIndex(Point3D point) => m_points.FindIndex(p => GeometricTools.SamePoints(p, point));
               
        /// <summary>
        /// Requires the source to have a mesh. Copies the points, normal, mesh positions and
        /// triangles, while holes and UV points start empty.
        /// </summary>
        public PaperBasePolygon(PaperBasePolygon polygon) 
        {
            Initialize();

			foreach (var point in polygon.m_points)
			{
				m_points.Add(point);
                UpdateBoundaries(point);
			}

            m_normal = polygon.m_normal;
			m_mesh = new MeshGeometry3D();

			// Copies the mesh positions with the source's triangles, and takes no texture
			// coordinates from the source.
			for (int i = 0; i < polygon.m_mesh.Positions.Count; i++)
			{
				m_mesh.Positions.Add(polygon.m_mesh.Positions[i]);
				// Every normal is set to this polygon's normal rather than taken from the source
				// mesh.
				m_mesh.Normals.Add(m_normal);
			}
			foreach (int index in polygon.m_mesh.TriangleIndices)
				m_mesh.TriangleIndices.Add(index);

			// A group of its own holding the source's transforms, so later AddTransform calls on
			// either one leave the other's group unchanged.
			m_transform = polygon.GetTransform();
		}

		/// <summary>
		/// The Z range starts inverted, so the first UpdateBoundaries call sets both ends to that
		/// point's Z.
		/// </summary>
		internal virtual void Initialize()
		{
			m_points = new List<Point3D>();
			m_normal = DEFAULT_NORMAL;
			m_uvPoints = new List<Point>();
			m_holes = new List<PaperPolygon>();
			m_transform = new Transform3DGroup();
			m_mesh = null;

            m_minZ = double.MaxValue;
            m_maxZ = double.MinValue;
        }

		/// <summary>
		/// The child transform objects are shared with this polygon; only the group holding them is
		/// new.
		/// </summary>
		internal Transform3DGroup GetTransform()
		{
			var result = new Transform3DGroup();

			foreach (var transform in m_transform.Children)
				result.Children.Add(transform);

			return result;
		}

        internal Point3D GetFirstPoint() => m_points[0];
     
        /// <summary>
        /// Projects each point to 2D as (Z, Y), ignoring X, and stores its UV under that 2D key;
        /// two points with the same Z and Y keep only the later UV.
        /// </summary>
        private Point[] PointArray(Dictionary<Point, Point> uvs)
        {
			var result = new Point[m_points.Count];
            int index = 0;
			foreach (var p in m_points)
			{
                result[index] = new Point(p.Z, p.Y);
                uvs[result[index]] = m_uvPoints[index];
                index++;
			}
            return result;
		}
			   
		/// <summary>
		/// Triangulates the outline with the holes cut in, then lifts each 2D vertex (x, y) back to
		/// 3D as (0, y, x). The mesh therefore lies in the X=0 plane and matches the points only
		/// before any AddTransform. A vertex equal to an existing position reuses its index, so
		/// count stays equal to Positions.Count.
		/// </summary>
		internal void CreateMesh()
		{
            m_mesh = new MeshGeometry3D();
            var uvs = new Dictionary<Point, Point>();

            Point point;
            Point[] points = PointArray(uvs);
            
            foreach (var hole in m_holes)
				points = Triangulator.Triangulator.CutHoleInShape(points, hole.PointArray(uvs));
            
            Triangulator.Triangulator.Triangulate(points, WindingOrder.CounterClockwise, out points, out int[] indices);
            
            int count = 0;
            int index = 0;

            // Indices come in triples, one per triangle, and the inner loop advances index three
            // times per pass.
            for (; index < indices.Length; )
            {
                for (int i = 0; i < 3; i++)
                {
                    point = points[indices[index]];

                    var xyz = new Point3D(0, point.Y, point.X);
                    // Exact-match linear search, so corners shared by adjacent triangles map to a
                    // single position.
                    int existingIndex = m_mesh.Positions.IndexOf(xyz);

                    if (existingIndex > -1)
                    {
                        m_mesh.TriangleIndices.Add(existingIndex);
                    }
                    else
                    {
                        m_mesh.Positions.Add(xyz);
                        m_mesh.TriangleIndices.Add(count);
                        // The UV is looked up by the 2D point the triangulator returned, so that
                        // point must equal one of the projected input points.
                        m_mesh.TextureCoordinates.Add(uvs[point]);
                        m_mesh.Normals.Add(m_normal);

                        count++;
                    }

                    index++;
                }
            }
		}

		internal virtual GeometryModel3D CreateModel3D(Material material)
		{ 
			var result = new GeometryModel3D(m_mesh, material);
			// The same material is used on the back so the flat sheet is visible from both sides.
			result.BackMaterial = material;
			return result; 
		}

		/// <summary>
		/// Runs the Z-range and plane checks first, then an even-odd ray test in 2D that toggles
		/// result at each edge crossed left of the point. Example: for the square
		/// (0,0),(2,0),(2,2),(0,2) and the point (1,1), only the edges at x=0 and x=2 straddle y=1;
		/// the crossing at x=0 lies left of 1, so one toggle gives inside. With strict false, a
		/// point that fails the ray test still counts if it lies on an edge.
		/// </summary>
		internal bool Contains(Point3D p, bool strict = true)
		{
            if (p.Z < m_minZ - GeometricTools.BOUNDARIES_EPSILON || p.Z > m_maxZ + GeometricTools.BOUNDARIES_EPSILON)
                return false;

			var plane = new Plane3D(m_points[0], m_normal);

			if (!plane.Contains(p))
				return false;

			var result = false;
			// Normals mostly along X (absolute dot product above 0.7) project to (Z, Y); all other
			// normals project to (X, Z).
			var isYZNormal = Math.Abs(Vector3D.DotProduct(m_normal, GeometricTools.X_AXIS)) > 0.7;
			Point a, b, c;

			if (isYZNormal)
			{
				a = new Point(p.Z, p.Y);
				c = GetYZPoint(m_points.Count - 1);
			}
			else
			{
				a = new Point(p.X, p.Z);
				c = GetXZPoint(m_points.Count - 1);
			}

			for (int i = 0; i < m_points.Count; i++)
			{
				if (isYZNormal)
					b = GetYZPoint(i);
				else
					b = GetXZPoint(i);

				// Half-open rule: one end strictly below a.Y and the other at or above it. A
				// vertex exactly at a.Y is therefore counted once, and b.Y never equals c.Y in the
				// division below.
				if ((b.Y < a.Y && c.Y >= a.Y) || (c.Y < a.Y && b.Y >= a.Y))
				{
					if (b.X + (a.Y - b.Y) / (c.Y - b.Y) * (c.X - b.X) < a.X)
					{
						result = !result;
					}
				}
				// c trails b, so the first edge tested is the closing edge from the last point.
				c = b;
			}

            if (!strict && !result)
                result = IsOnPerimeter(p);

			return result;
		}

        internal bool IsOnPerimeter(Point3D point)
        {
            return FindPerimeterLine(point, out Point3D p1, out Point3D p2);
        }

        private Point GetYZPoint(Point3D p) => new Point(p.Z, p.Y); 

        private Point GetYZPoint(int i) => GetYZPoint(m_points[i]);

        private Point GetXZPoint(Point3D p) => new Point(p.X, p.Z);

        private Point GetXZPoint(int i) => GetXZPoint(m_points[i]);

        internal bool Contains(PaperLine line) => Contains(line.P1, true) && Contains(line.P2, true);

        internal bool IsOnPolygonPlane(Point3D p)
        {
            var plane = new Plane3D(m_points[0], m_normal);
            return plane.Contains(p);
        }

        /// <summary>
        /// Uses exact coordinate equality, unlike PointIndex, which uses a tolerance.
        /// </summary>
        internal bool IsInPointList(Point3D point) => m_points.Any(p => p == point);

        /// <summary>
        /// Because the points move, the Z range is reset and rebuilt instead of grown. The normal
        /// goes through the same transform as a vector, so any translation in it leaves the normal
        /// unchanged. The mesh is moved only if CreateMesh has already run, and each hole receives
        /// the same transform.
        /// </summary>
        internal void AddTransform(Transform3DGroup transform)
        {
            m_transform.Children.Add(transform);

            for (int i = 0; i < m_points.Count; i++)
                m_points[i] = transform.Transform(m_points[i]);

            m_minZ = double.MaxValue;
            m_maxZ = double.MinValue;
            m_points.ForEach(UpdateBoundaries);

			m_normal = transform.Transform(m_normal);

			if (m_mesh != null)
			{
				for (int i = 0; i < m_mesh.Positions.Count; i++)
				{
					m_mesh.Positions[i] = transform.Transform(m_mesh.Positions[i]);
					m_mesh.Normals[i] = transform.Transform(m_mesh.Normals[i]);
				}
			}
			foreach (var hole in m_holes)
				hole.AddTransform(transform);
		}

        /// <summary>
        /// Wraps a single transform in its own group so it is recorded like any other.
        /// </summary>
        internal void AddTransform(Transform3D transform)
        {
            var transformGroup = new Transform3DGroup();
            transformGroup.Children.Add(transform);
            AddTransform(transformGroup);
        }

        /// <summary>
        /// Undoes every recorded transform to reach the build frame, reads (Z, Y) as 2D, adds
        /// OffsetVector (zero here, overridable), then rounds the result and snaps it to the grid.
        /// </summary>
        internal Point PopupPoint(Point3D p3d, double gridSize = 0)
		{
			var back = m_transform.Inverse.Transform(p3d);
			return GeometricTools.GridPoint(GeometricTools.RoundedPoint(new Point(back.Z, back.Y) + OffsetVector()), gridSize);
		}

        internal virtual Vector OffsetVector() => new Vector();

        /// <summary>
        /// Snaps p3d onto this polygon. The point is taken back to the build frame, Z and Y are
        /// rounded to multiples of a positive gridSize, and X is forced to 0 to land on the build
        /// plane before transforming forward again. Example: with gridSize 0.5, Z 1.3 gives 1.3/0.5
        /// = 2.6, which rounds to 3 and becomes 1.5. Returns MainWindow.NO_POINT_3D when the
        /// snapped point is neither inside nor on an edge.
        /// </summary>
        internal Point3D PaperPoint(Point3D p3d, double gridSize)
        {
			var p = m_transform.Inverse.Transform(p3d);
            
            if (gridSize > 0)
            {
				p.Z = Math.Round(gridSize * Math.Round(p.Z / gridSize), GeometricTools.ROUNDING_DECIMALS);
				p.Y = Math.Round(gridSize * Math.Round(p.Y / gridSize), GeometricTools.ROUNDING_DECIMALS);
			}

			p.X = 0;
			var result = m_transform.Transform(p);

			if (Contains(result, false))
				return result;

			return MainWindow.NO_POINT_3D;
		}
				
        /// <summary>
        /// Only widens the range; nothing in this method shrinks it.
        /// </summary>
        protected void UpdateBoundaries(Point3D p3d)
        {
            m_minZ = Math.Min(m_minZ, p3d.Z);
            m_maxZ = Math.Max(m_maxZ, p3d.Z);
        }

        internal double MaxZ() => m_maxZ;

        /// <summary>
        /// Returns double.MinValue when there are no points.
        /// </summary>
        internal double MaxY()
        {
            double yMax = double.MinValue;

            foreach (var point in m_points)
                if (point.Y > yMax) 
                    yMax = point.Y;

            return yMax;
        }

        internal virtual List<Point> PopupPoints()
        {
            var result = new List<Point>();
            foreach (var point in m_points)
                result.Add(PopupPoint(point));
            return result;
        }

        /// <summary>
        /// True when a piece found by PolygonIntersections has neither end on this polygon's
        /// perimeter; a piece that touches the outline at either end does not count.
        /// </summary>
        internal bool HasInternalIntersection(PaperBasePolygon polygon)
        {
            var segments = new List<Segment>();
            PolygonIntersections(polygon, segments);

            foreach(var segment in segments)
                if (!IsOnPerimeter(segment.P1) && !IsOnPerimeter(segment.P2))
                    return true;

            return false;
        }

        /// <summary>
        /// Appends to segments without clearing it. The line where the two planes meet is cut at
        /// every crossing with either polygon's edges. After sorting, each consecutive pair of
        /// parameters bounds a piece, and only pieces inside both polygons are kept. Example:
        /// parameters 0.8, 0.2 and 0.5 sort to 0.2, 0.5, 0.8 and give the candidates [0.2, 0.5] and
        /// [0.5, 0.8]. When the planes yield no common line, nothing is added.
        /// </summary>
        internal void PolygonIntersections(PaperBasePolygon polygon, List<Segment> segments)        
        {
            var plane = new Plane3D(m_points[0], m_normal);
            var plane2 = new Plane3D(polygon.m_points[0], polygon.m_normal);

            if (plane.IntersectionSegment(plane2, out Point3D p1, out Point3D p2))
            {
                var intersections = new List<double>();
                
                IntersectionPositions(p1, p2, intersections);
                polygon.IntersectionPositions(p1, p2, intersections);

                // Fewer than two parameters cannot bound a piece.
                if (intersections.Count > 1)
                {
                    // Distinct removes only exact duplicates; near-duplicates are already filtered
                    // within EPSILON by IntersectionPositions.
                    intersections = intersections.Distinct().ToList();
                    intersections.Sort();

                    int i = 1;
                    var intersection = GeometricTools.SegmentPoint(p1, p2, intersections[0]);

                    for (; i < intersections.Count; i++)
                    {
                        var nextIntersection = GeometricTools.SegmentPoint(p1, p2, intersections[i]);

                        if (ContainsSegment(intersection, nextIntersection) && polygon.ContainsSegment(intersection, nextIntersection))
                        {
                            // Out is the other polygon's normal, which
                            // IntersectionSegment.MaskedPoint uses to tell the two sides of the
                            // cut apart.
                            var segment = new IntersectionSegment(intersection, nextIntersection, polygon.Normal);
                            segments.Add(segment);
                        }
                        intersection = nextIntersection;
                    }
                }
            }
        }

        /// <summary>
        /// Tests points one hundredth of the length in from each end, non-strictly, because the
        /// ends themselves sit on polygon edges.
        /// </summary>
        private bool ContainsSegment(Point3D p1, Point3D p2)
        {
            var v = (p2 - p1) / 100;
            return Contains(p1 + v, false) && Contains(p2 - v, false);
        }

        /// <summary>
        /// Walks each edge, closing edge first, and adds the parameter along p1-p2 where it meets
        /// that edge. A value is skipped when one within EPSILON is already in the list, including
        /// values added for the other polygon.
        /// </summary>
        private void IntersectionPositions(Point3D p1, Point3D p2, List<double> intersections)
        {
            var lastPoint = m_points.Last();
            
            foreach (var point in m_points)
            {
                if (GeometricTools.SegmentIntersection(p1, p2, lastPoint, point, out double intersection))
                {
                    bool contains = false;
                    for (int i=0; i<intersections.Count; i++)
                    {
                        if (Math.Abs(intersections[i] - intersection) < GeometricTools.EPSILON)
                        {
                            contains = true;
                            break;
                        }
                    }
                    if (!contains)
                        intersections.Add(intersection);
                }
                lastPoint = point;
            }
        }

        /// <summary>
        /// Returns the ends of the first edge holding the point, closing edge first. On failure, p1
        /// is left at the last point and p2 at the origin.
        /// </summary>
        internal bool FindPerimeterLine(Point3D point, out Point3D p1, out Point3D p2)
        {
            p1 = m_points.Last();
            p2 = new Point3D();
            foreach (var point2 in m_points)
            {
                if (GeometricTools.SegmentContains(p1, point2, point, false))
                {
                    p2 = point2;
                    return true;
                }
                p1 = point2;
            }
            return false;
        }            

        /// <summary>
        /// &amp;&amp; binds before ||, so same keeps the model's kind and !same flips it; a model
        /// that is neither a valley nor a mountain fold gives a mountain fold.
        /// </summary>
        internal PaperFold CreatePaperFold(PaperFold model, Point3D p1, Point3D p2, bool same = true)
        {
            if (same && model is PaperValleyFold || !same && model is PaperMountainFold)
                return new PaperValleyFold(p1, p2, this);
            else
                return new PaperMountainFold(p1, p2, this);
        }

        /// <summary>
        /// For coplanar polygons, compares every edge of this polygon with every edge of p. Where
        /// two edges are aligned, the overlapping part is added as a PopupTempLine in p's popup
        /// coordinates.
        /// </summary>
        internal void MergedLineParts(PaperPolygon p, List<PopupLine> mergedLines)
        {
            var plane = new Plane3D(m_points[0], m_normal);
            var plane2 = new Plane3D(p.m_points[0], p.m_normal);

            if  (plane.Equals(plane2))
            {
                var pnt1 = m_points.Last();

                for (int i = 0; i < m_points.Count; i++)
                {
                    var pnt2 = p.m_points.Last();
                    for (int j=0; j < p.m_points.Count; j++)
                    {
                        if (GeometricTools.AlignedSegments(pnt1, m_points[i], pnt2, p.m_points[j]))
                        {
                            bool contains1 = GeometricTools.SegmentContains(pnt1, m_points[i], pnt2, out double s, false);
                            bool contains2 = GeometricTools.SegmentContains(pnt1, m_points[i], p.m_points[j], out double t, false);
                            // Both ends of p's edge lie on this edge, so the overlap is p's whole
                            // edge, rebuilt from the parameters s and t on this edge.
                            if (contains1 && contains2)
                            {
                                var mergedPoint1 = GeometricTools.SegmentPoint(pnt1, m_points[i], s);
                                var mergedPoint2 = GeometricTools.SegmentPoint(pnt1, m_points[i], t);
                                var line = new PopupTempLine(p.PopupPoint(mergedPoint1), p.PopupPoint(mergedPoint2));
                                mergedLines.Add(line);
                            }
                            else if (contains1)
                            {
                                // Only p's start lies on this edge, so the overlap runs from it to
                                // whichever end of this edge lies on p's edge.
                                if (GeometricTools.SegmentContains(pnt2,p.m_points[j], pnt1, true))
                                {
                                    var line = new PopupTempLine(p.PopupPoint(pnt2), p.PopupPoint(pnt1));
                                    mergedLines.Add(line);
                                }
                                else if (GeometricTools.SegmentContains(pnt2, p.m_points[j], m_points[i], true))
                                {
                                    var line = new PopupTempLine(p.PopupPoint(pnt2), p.PopupPoint(m_points[i]));
                                    mergedLines.Add(line);
                                }
                            }
                            else if (contains2)
                            {
                                // Mirror case: only p's end lies on this edge.
                                if (GeometricTools.SegmentContains(pnt2, p.m_points[j], pnt1, true))
                                {
                                    var line = new PopupTempLine(p.PopupPoint(p.m_points[j]), p.PopupPoint(pnt1));
                                    mergedLines.Add(line);
                                }
                                else if (GeometricTools.SegmentContains(pnt2, p.m_points[j], m_points[i], true))
                                {
                                    var line = new PopupTempLine(p.PopupPoint(p.m_points[j]), p.PopupPoint(m_points[i]));
                                    mergedLines.Add(line);
                                }
                            }
                            else
                            {
                                // Neither end of p's edge lies on this edge, so the edges overlap
                                // only if this edge lies inside p's edge.
                                contains1 = GeometricTools.SegmentContains(pnt2, p.m_points[j], pnt1, out s, false);
                                contains2 = GeometricTools.SegmentContains(pnt2, p.m_points[j], m_points[i], out t, false);

                                if (contains1 && contains2)
                                {
                                    var mergedPoint1 = GeometricTools.SegmentPoint(pnt2, p.m_points[j], s);
                                    var mergedPoint2 = GeometricTools.SegmentPoint(pnt2, p.m_points[j], t);
                                    var line = new PopupTempLine(p.PopupPoint(mergedPoint1), p.PopupPoint(mergedPoint2));
                                    mergedLines.Add(line);
                                }
                            }
                        }

                        pnt2 = p.m_points[j];
                    }

                    pnt1 = m_points[i];
                }
            }
        }

		/// <summary>
		/// Multi-line dump of the type, normal, every point and each hole's own dump.
		/// </summary>
		public override string ToString()
		{
			string result = GetType().Name + " with " + m_points.Count + " points\n";
			result += $"\tNormal: {m_normal.ToString()}\n";

            int count = 0;
            foreach (var point in m_points)
            {
                result += $"\tPoint {count}: {point.ToString()}\n";
                count++;
            }

            if (m_holes.Count > 0)
            {
                result += $"\t{m_holes.Count} holes\n";
                int holeCount = 0;

                foreach (var hole in m_holes)
                {
                    result += $"\n\tHole {holeCount}\n";
                    result += hole.ToString();
                    result += "--------\n";

                    holeCount++;
                }
            }

			return result;
		}
	}
}
