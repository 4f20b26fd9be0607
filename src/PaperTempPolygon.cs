/*
 * Base for temporary paper polygons that are previewed through a transform and reshaped as fold
 * segments are cut into them. UpdateShape walks the segment endpoints, splices the new points into
 * the perimeter between the two edges they hit, and records a fold line for each segment.
 * GetPopupPolygon then projects the outline to 2D and tags each edge as a cut, mountain fold or
 * valley fold from those lines. m_tempTransform is shown on the model without touching the points
 * until ApplyTempChanges bakes it in; RemoveTempChanges applies its inverse. Subclasses supply the
 * transform and sizing through UpdateTransform and Extend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    abstract class PaperTempPolygon : PaperBasePolygon
    {
        /// <summary>
        /// Sentinel meaning that no perimeter hit has yet started the current run in UpdateShape.
        /// </summary>
        public const int NO_INDEX = int.MaxValue;
        protected Vector3D m_translate;
        /// <summary>
        /// Fold lines created by UpdateShape, which GetPopupPolygon reads to classify edges.
        /// </summary>
        protected List<PaperLine> m_lines;
        protected Transform3D m_tempTransform;
        internal Vector3D Extension { get; set; }
        internal abstract void UpdateTransform(double move);
        internal abstract void Extend(double depth, double width);
       
        /// <summary>
        /// Zero unless a subclass overrides it.
        /// </summary>
        internal virtual double Width
        {
            get
            {
                return 0;
            }
        }
        public PaperTempPolygon()
        {
            m_lines = new List<PaperLine>();
        }
        public PaperTempPolygon(PaperBasePolygon polygon) : base(polygon)
        {
            m_lines = new List<PaperLine>();
        }
        internal void ClearLines()
        {
            m_lines.Clear();
        }

        /// <summary>
        /// Removes the inclusive range by repeatedly deleting at the lowest index, because each
        /// removal shifts later points down; for example, 2..4 deletes three points.
        /// </summary>
        internal void RemoveSectionPoints(int minIndexRemoved, int maxIndexRemoved)
        {
            for (int i = minIndexRemoved; i <= maxIndexRemoved; i++)
            {
                m_points.RemoveAt(minIndexRemoved);
            }
        }

        /// <summary>
        /// Wraps an index by one list length only: with 5 points, -1 becomes 4 and 6 becomes 1,
        /// while values below -Count or at or above 2*Count stay out of range.
        /// </summary>
        private int CircularPointIndex(int index)
        {
            if (index < 0)
            {
                return m_points.Count + index;
            }
            if (index >= m_points.Count)
            {
                return index - m_points.Count;
            }
            return index;
        }

        /// <summary>
        /// Returns true only for a point that lies on an edge without being a vertex, with before
        /// and after set to that edge's end indices. A vertex sets inPoints and sets before to its
        /// index, then returns false; a point on neither leaves before and after at -1.
        /// </summary>
        private bool IsOnPerimeter(Point3D point,out bool inPoints,out int before,out int after)
        {
            inPoints = false;    
            after = -1;
            before = PointIndex(point);
            if (before == -1)
            {
                if (FindPerimeterLine(point, out Point3D p1, out Point3D p2))
                {
                    int index1 = PointIndex(p1);
                    int index2 = PointIndex(p2);
                    // Indices more than one apart can only be the closing edge from the last point
                    // back to the first, so that edge is reported as Count-1 to 0.
                    if (Math.Abs(index2-index1)>1)
                    {
                        before = m_points.Count - 1;
                        after = 0;
                    }
                    else
                    {
                        after = Math.Max(index1, index2);
                        before = Math.Min(index1, index2);
                    }
                    return true;
                }
            }
            else
            {
                inPoints = true;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Visits endpoints in order, P1 then P2 of each segment. Points that are not already
        /// vertices are collected; the first one on the perimeter fixes the starting edge, and the
        /// second perimeter hit closes the run and splices the collected points in. Returns true
        /// when no collected points are left unspliced at the end.
        /// </summary>
        internal bool UpdateShape(List<Segment> segments, PaperFold fold,bool sameFold)
        {
            int segmentCount = 0;
            int extremityCount = 1;

            int pointIndexStart = NO_INDEX;
            int pointIndexEnd = -int.MaxValue;
            int matchingPointCount = 0;
            List<Point3D> newPoints = new List<Point3D>();

            while (segmentCount < segments.Count)
            {
                Segment segment = segments[segmentCount];
                Point3D p;
                if (extremityCount ==1)
                {
                    p = segment.P1;                    
                }
                else
                {
                    p = segment.P2;                    
                }
                bool onPerimeter = IsOnPerimeter(p, out bool isInPoints, out int pointIndexBefore, out int pointIndexAfter);
                if (!isInPoints)
                {
                    newPoints.Add(p);
                    if (onPerimeter)
                    {
                        if (pointIndexStart == NO_INDEX)
                        {
                            pointIndexStart = pointIndexBefore;
                            pointIndexEnd = pointIndexAfter;
                        }
                        matchingPointCount++;
                    }
                }

                // Here pointIndexBefore and pointIndexAfter describe the edge of the second
                // perimeter hit, while start and end still hold the first.
                if (matchingPointCount == 2)
                {
                    // The two edges straddle the wrap from the last point to the first, so one
                    // side is shifted by Count to make the range contiguous, chosen by comparing
                    // the cross distances.
                    if (pointIndexEnd<pointIndexStart)
                    {
                        if (Math.Abs(pointIndexStart- pointIndexAfter)>Math.Abs(pointIndexEnd- pointIndexBefore))
                        {
                            pointIndexStart -= m_points.Count;
                        }
                        else
                        {
                            pointIndexEnd += m_points.Count;
                        }
                    }
                    // The span covers both edges: first edge (1,2) and second edge (4,5) give
                    // 1..5, so points 2 to 4 are removed and toIndex drops to 2, leaving 1 and 2
                    // adjacent.
                    int fromIndex = Math.Min(pointIndexStart, pointIndexBefore);
                    int toIndex = Math.Max(pointIndexEnd, pointIndexAfter);
                    if (toIndex - fromIndex > 1)
                    {
                        RemoveSectionPoints(fromIndex + 1, toIndex - 1);
                        toIndex -= toIndex - fromIndex - 1;
                    }
                    int insertAt;

                    // Reverses the new chain when its Z trend is opposite to that of the kept
                    // ends, or when both are flat since 0 equals -0, so the chain runs from the
                    // fromIndex end to the toIndex end.
                    int keptEndsDirection = Math.Sign(m_points[CircularPointIndex(toIndex)].Z - m_points[CircularPointIndex(fromIndex)].Z);
                    int newPointsDirection = Math.Sign(newPoints.Last().Z - newPoints.First().Z);

                    if (keptEndsDirection==-newPointsDirection)
                    {
                        newPoints.Reverse();
                    }

                    // New points go right after fromIndex; when that is past the end they are
                    // appended, which places them between the last point and the first.
                    insertAt = fromIndex + 1;
                    if (insertAt>=m_points.Count)
                    {
                        foreach (var newOne in newPoints)
                        {
                            m_points.Add(newOne);
                        }
                    }
                    else
                    {
                        foreach (var newOne in newPoints)
                        {
                            m_points.Insert(insertAt, newOne);
                            insertAt++;
                        }
                    }
                    // Resets the run state for the next pair of perimeter hits.
                    pointIndexStart = NO_INDEX;
                    pointIndexEnd = -int.MaxValue;
                    newPoints.Clear();
                    matchingPointCount = 0;
                }

                if (extremityCount == 1)
                {
                    extremityCount = 2;
                }
                else
                {
                    segmentCount++;
                    extremityCount = 1;
                }
            }

            // create lines
            foreach (Segment segment in segments)
            {
                // Every segment becomes a fold line, whether or not its points were spliced into
                // the outline.
                m_lines.Add(CreatePaperFold(fold, segment.P1, segment.P2 ,sameFold));
            }
            return newPoints.Count == 0;
        }

        internal virtual PopupPolygon GetPopupPolygon()
        {
            PopupPolygon popupPolygon = new PopupPolygon();
            // Starting from the last point makes the first edge the closing edge; each point is
            // added with the type of the edge that ends at it.
            Point3D previous = m_points.Last();
            foreach (Point3D point in m_points)
            {
                MainWindow.Action type = MainWindow.Action.Cut;
                // Edges default to cut; when several lines match, the last matching mountain or
                // valley line decides the type.
                foreach (PaperLine line in m_lines)
                {
                    if (line.SameExtremities(point, previous))
                    {
                        if (line is PaperMountainFold)
                        {
                            type = MainWindow.Action.MountainFold;
                        }
                        else if (line is PaperValleyFold)
                        {
                            type = MainWindow.Action.ValleyFold;

                        }
                    }
                }
                System.Windows.Point p = PopupPoint(point, 0);
                popupPolygon.AddPoint(p, type);
                previous = point;
            }
            return popupPolygon;
        }

        internal override GeometryModel3D CreateModel3D(Material material)
        {
            GeometryModel3D model = base.CreateModel3D(material);
            // Only the displayed model is transformed; m_points keep their pre-transform
            // coordinates until ApplyTempChanges.
            model.Transform = m_tempTransform;
            return model;
        }

        /// <summary>
        /// Bakes the transform into the points. RemoveTempChanges undoes it with the inverse, so
        /// calling that without a prior apply moves the points the other way.
        /// </summary>
        internal virtual void ApplyTempChanges()
        {
            for (int i = 0; i < m_points.Count; i++)
            {
                m_points[i] = m_tempTransform.Transform(m_points[i]);
            }
        }

        internal virtual void RemoveTempChanges()
        {
            for (int i = 0; i < m_points.Count; i++)
            {
                m_points[i] = m_tempTransform.Inverse.Transform(m_points[i]);
            }
        }

        public override string ToString()
        {
            string result = base.ToString();
            result += "Translate:" + m_translate.ToString() + "\n";
            result += m_lines.Count.ToString() + " lines\n";
            if (m_lines.Count > 0)
            {
                foreach (PaperLine line in m_lines)
                {
                    result += "  " + line.ToString() + "\n";
                }
            }
            return result;
        }
    }
}
