using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Drawing;
using System.Xml;
using System.Drawing.Drawing2D;
using System.Globalization;
using PopUp3D.Properties;
using Point = System.Windows.Point;

namespace PopUp3D
{
    abstract class PopupLine : IComparable<PopupLine>
    {
        const double SELECT_WIDTH = 0.3;
        public enum LineType { Default, Top, Bottom };
        static readonly Vector HORIZONTAL = new Vector(1, 0);
        static readonly double SMALL_LINE_LENGTH = 2.0;
        static readonly double SNAP_LENGTH = 3;
        static readonly double POINT_EPSILON = 0.002;
        static readonly double PARALLELISM_EPSILON = 0.01;
        public static readonly Point TOPLEFT = new Point(0, 0);

        // The list of possible points.
        static  List<PopupPoint> Points;
        /// <summary>
        /// Endpoints are references into the shared Points list, so lines meeting at a vertex hold
        /// the same PopupPoint and moving it moves every line that uses it.
        /// </summary>
        PopupPoint m_p1;
        PopupPoint m_p2;

        protected int m_useCount;

        // Selected Property
        public bool IsSelected { get; set; }
        internal bool IsInvalid { get; set; }

        // Properties
        public virtual Point P1
        {
            get { return m_p1.Point; }
            // Setting an endpoint looks up an existing shared point within POINT_EPSILON before
            // creating one, so nearby coordinates collapse onto one vertex.
            set { m_p1 = GetPopupPoint(value); }
        }
        public virtual Point P2
        {
            get { return m_p2.Point; }
            set { m_p2 = GetPopupPoint(value); }
        }

        // Min, max and length calculation
        public double MinX { get { return Math.Min(P1.X, P2.X); } }
        public double MaxX { get { return Math.Max(P1.X, P2.X); } }
        public double MinY { get { return Math.Min(P1.Y, P2.Y); } }
        public double MaxY { get { return Math.Max(P1.Y, P2.Y); } }
        public double Length { get { return (P2 - P1).Length; } }
        /// <summary>
        /// A vertical segment yields double.MaxValue rather than dividing by zero; the result is
        /// always non-negative since it uses the bounding box, not the signed direction.
        /// </summary>
        internal double Slope { get { return MaxX == MinX ? double.MaxValue : (MaxY - MinY) / (MaxX - MinX); } }
        internal bool SamePoints { get { return m_p1 == m_p2; } }

        // Finds the x position of this segment at position y
        internal double MinXFromY(double y)
        {
            // A horizontal segment lying on y returns its leftmost end; any other segment matches
            // only at an exact endpoint Y, and a miss returns double.MaxValue.
            if(P1.Y == P2.Y)
            {
                if (P1.Y == y)
                    return MinX;
            }
            if(P1.Y == y)
                return P1.X;
            if(P2.Y == y)
                return P2.X;
            return double.MaxValue;
        }

        // Returns the number of points description for the popup.
        internal static int PointsCount()
        {
            return Points.Count;
        }
        
        // Tries to find the PopupPoint located at a particular Point location, return null if not found
        internal static PopupPoint FindPopupPoint(Point point)
        {
            // Linear scan in list order; with points closer together than POINT_EPSILON the
            // earliest one wins.
            foreach(PopupPoint pp in Points)
            {
                if(Math.Abs(pp.Point.X - point.X)<POINT_EPSILON)
                {
                    if(Math.Abs(pp.Point.Y - point.Y) < POINT_EPSILON)
                    {
                        return pp;
                    }
                }
            }
            return null;
        }

        // Gets a PopupPoint for a particular Point either from the list or creates it
        internal static PopupPoint GetPopupPoint(Point point)
        {
            PopupPoint pp = FindPopupPoint(point);
            if (pp != null)
                return pp;
            pp = new PopupPoint(point);
            Points.Add(pp);
            return pp;
        }

        internal static void RemovePoint(Point p)
        {
            // Exact equality, unlike FindPopupPoint, so a point off by less than POINT_EPSILON is
            // kept.
            Points.RemoveAll(x => x.Point == p);
        }

        // Remove points that are not being used from the master list.
        internal static void RemoveUnusedPoints(List<PopupLine> lines)
        {
            // Removal is deferred to a second list because Points cannot be modified while it is
            // being enumerated.
            List<PopupPoint> unusedPoints = new List<PopupPoint>();

            foreach (var p in Points)
            {
                bool found = false;
                foreach (var l in lines)
                {
                    // With an empty lines list every point is unused and Points ends up empty.
                    if (l.Uses(p))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    unusedPoints.Add(p);
            }

            foreach (var p in unusedPoints)
                Points.Remove(p);
        }

        // Removes duplicate points
        internal static void RemoveDuplicatePoints(List<PopupLine> lines)
        {
            // Lines are redirected to the earlier duplicate, but the later PopupPoint stays in
            // Points until RemoveUnusedPoints drops it.
            for (int i = 0; i < Points.Count - 1; i++)
            {
                for (int j = i + 1; j < Points.Count; j++)
                {
                    // Exact comparison; points within POINT_EPSILON but not equal are not merged
                    // here.
                    if (Points[i].Point == Points[j].Point)
                    {
                        foreach(var line in lines)
                        {
                            line.ReplacePoint(Points[j], Points[i]);
                        }
                    }
                }
            }
        }

        // Resets the points list
        static internal void ResetPoints()
        {
            // Must run before any line is built or loaded, since every other static member assumes
            // Points is not null.
            Points = new List<PopupPoint>();
        }

        // Moves a list of points associated with lines
        static internal void MovePoints(List<PopupLine> lines, Vector offset)
        {
            // This function ensures that points that are relative to more than 1 line are only moved once.
            List<PopupPoint> movingPoints = new List<PopupPoint>();

            // Extract all the points
            foreach (var line in lines)
            {
                // Lines sharing a vertex contribute the same PopupPoint twice; without Distinct it
                // would be moved twice the offset.
                movingPoints.Add(line.m_p1);
                movingPoints.Add(line.m_p2);
            }

            // Remove dupes (can become point 0 and 0 if the whole line group is being moved, also in the middle of a line if the pleat was already selected)
            movingPoints = movingPoints.Distinct().ToList();

            // Move them
            foreach (var p in movingPoints)
            {
                // Moving the shared object shifts that vertex for every line using it, including
                // lines not in the list.
                p.Move(offset);
            }
        }

        //Snaps a point to a close point
        internal static Point SnapPoint(Point point)
        {
            //Try each popupPoint to see if it is closer than the minimum snap distance.
            foreach (var pp in Points)
            {
                // Returns the first point in list order within SNAP_LENGTH, not necessarily the
                // closest one.
                if ((pp.Point - point).Length < SNAP_LENGTH)
                {
                    return pp.Point;
                }
            }
            return MainWindow.NO_POINT;
        }
        #region --- Undo
        internal static void RestorePoints(List<PopupPoint> pointsBackup)
        {
            // The backup's PopupPoint objects are reused as they are, so lines restored alongside
            // must reference these same instances.
            ResetPoints();
            foreach (var point in pointsBackup)
            {
                Points.Add(point);
            }
        }
        #endregion --- Undo
        #region --- Serialization

        // Saves all the Points:
        static internal void SaveXml(XmlDocument doc, XmlNode popupNode)
        {
            // Document order defines each vertex index; lines save indexes into this list, so
            // points must be saved before lines and in this order.
            foreach (var point in Points)
            {
                XmlNode vertexNode = doc.CreateElement("Vertex");
                XmlNode nodeX = doc.CreateElement("X");
                // Written with a dot decimal separator, so the file loads under any culture.
                nodeX.InnerText = point.Point.X.ToString(CultureInfo.InvariantCulture);
                vertexNode.AppendChild(nodeX);
                XmlNode nodeY = doc.CreateElement("Y");
                nodeY.InnerText = point.Point.Y.ToString(CultureInfo.InvariantCulture);
                vertexNode.AppendChild(nodeY);
                popupNode.AppendChild(vertexNode);
            }
        }

        // Loads a Point
        static internal void LoadPointXml(XmlNode n)
        {
            Point p = new Point();
            // A comma is read as the decimal separator too, as files saved with a comma culture
            // have it.
            foreach (XmlNode node in n.ChildNodes)
            {
                if (node.Name == "X")
                    p.X = Convert.ToDouble(node.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                else if (node.Name == "Y")
                    p.Y = Convert.ToDouble(node.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            // Appended without a duplicate lookup so indexes stay in file order and VertexIndex
            // values resolve to the right point.
            Points.Add(new PopupPoint(p));
        }
        #endregion --- Serialization
        static internal List<Point> PointList()
        {
            List<Point> list = new List<Point>();
            foreach(PopupPoint p in Points)
            {
                // Returns copies of the coordinates, so editing the list does not move any vertex.
                list.Add(new Point(p.Point.X,p.Point.Y));
            }
            return list;
        }

        static internal string PointsToString()
        {
            string text = "Popup points\n";
            int i = 0;
            foreach (var point in Points)
            {
                text += "[" + i.ToString() + "]: " + point.ToString() + "\n";
                i++;
            }
            text += "\n";
            return text;
        }

        // Constructors
        public PopupLine()
        {
            m_useCount = 0;
        }
        public PopupLine(Point p1, Point p2)
        {
            // The first two constructors register endpoints in the shared static list through the
            // property setters.
            P1 = p1;
            P2 = p2;
            m_useCount = 0;
        }
        public PopupLine(PopupLine line)
        {
            P1 = line.P1;
            P2 = line.P2;
            m_useCount = 0;
            IsSelected = line.IsSelected;
        }
        // From Xml deserialization. Accepts an existing list of points.
        public PopupLine(PopupLine line, List<PopupPoint> points)
        {
            // Matches by exact equality against the caller's list, not the static one, so lines
            // deserialized together share vertices.
            PopupPoint inList = null;
            foreach (var p in points)
            {
                if (p.Point == line.P1)
                {
                    inList = p;
                    break;
                }
            }
            if (inList != null)
                m_p1 = inList;
            else
            {
                // A new PopupPoint is created rather than reusing line.m_p1, so the new line does
                // not share vertices with the source line.
                m_p1 = new PopupPoint(line.m_p1);
                points.Add(m_p1);
            }
            inList = null;
            foreach (var p in points)
            {
                if (p.Point == line.P2)
                {
                    inList = p;
                    break;
                }
            }
            if (inList != null)
                m_p2 = inList;
            else
            {
                m_p2 = new PopupPoint(line.m_p2);
                points.Add(m_p2);
            }
            m_useCount = 0;
        }

        // Marks the segment as usable (before assembling a polygon)
        public virtual void ResetUseCount()
        {
            // A segment can be joined to a polygon at each end, so it starts with two uses;
            // IsUsable turns false after both Use calls.
            m_useCount = 2; // Can be used from both extremities
        }

        // Marks that a specific extremity has been used.
        public void Use()
        {
            m_useCount -= 1;
        }

        // For temporay lines in PopupShape assembly only
        internal void SetUnusable()
        {
            m_useCount = 0;
        }

        // For temporay lines in PopupShape assembly only
        internal virtual bool NeverUsed()
        {
            return m_useCount == 2;
        }

        public abstract string Type();

        // Marks that both extremities have been used, therefore the segment is no longer available for polygon assembling
        public bool IsUsable { get { return m_useCount > 0; } }

        // Tells if the line is horizontal or vertical
        internal bool Horizontal()
        {
            return Math.Abs(P1.Y - P2.Y) < GeometricTools.EPSILON;
        }
        
        internal bool Vertical()
        {
            return Math.Abs(P1.X - P2.X) < GeometricTools.EPSILON;
        }

        // Checks if the line is a border line (the two points must be on a border)
        internal LineType GetLineType(double height)
        {
            // Exact comparisons: only lines lying exactly on y = 0 or y = height count as borders.
            if (P1.Y == 0 && P2.Y == 0)
                return LineType.Top;
            if (P1.Y == height && P2.Y == height)
                return LineType.Bottom;
            return LineType.Default;
        }

        // Updates the line type, only if it hasn't been set yet
        internal LineType UpdateType(LineType type, double height)
        {
            return type == LineType.Default ? GetLineType(height) : type;
        }

        // Checks if the lines have the same extremities
        internal bool SameExtremities(Point p1, Point p2)
        {
            return (P1 == p1 && P2 == p2) || (P2 == p1 && P1 == p2);
        }
        internal bool SameExtremities(PopupLine line)
        {
            return SameExtremities(line.P1, line.P2);
        }

        // For line sorting, identifies the first line and the common point
        internal Point FirstLineFirstPoint()
        {
            // Picks the leftmost end, breaking ties by the smaller Y, e.g. (2,5)-(2,1) gives
            // (2,1).
            if (P1.X < P2.X)
                return P1;
            if (P2.X < P1.X)
                return P2;
            if (P1.Y < P2.Y)
                return P1;
            return P2;
        }

        // Finds the opposite point
        internal Point OtherPoint(Point p)
        {
            // Any point that is not P1 yields P1, even one that is not on the line.
            if (p == P1)
                return P2;
            return P1;
        }

        // Checks if the line contains a particular point
        public bool Contains(Point point, out double position, bool strict = true)
        {
            return GeometricTools.Contains(P1, P2, point, out position, strict);
        }

        #region --- Collisions
        // computes the distance between a point and a segment. Returns double.MaxValue if the projection of the point is not on the segment
        internal double Distance(Point point)
        {
            Vector lineVector = Point.Subtract(P2, P1);
            Vector pointVector = Point.Subtract(point, P1);
            // Endpoints return 0 first; this also keeps a zero-length line from reaching the
            // division below.
            if (pointVector.Length < GeometricTools.EPSILON || (P2 - point).Length < GeometricTools.EPSILON)
                return 0;
            // t is the projection of the point along the segment, 0 at P1 and 1 at P2; e.g.
            // segment (0,0)-(10,0) and point (4,3) gives t = 0.4 and distance 3.
            double t = (pointVector.X * lineVector.X + pointVector.Y * lineVector.Y) / (lineVector.X * lineVector.X + lineVector.Y * lineVector.Y);
            if (t > 0 && t < 1)
                return Point.Subtract((P1 + t*lineVector), point).Length;
            return double.MaxValue;
        }

        // Check if 2 lines are parallel
        internal bool IsParallel(PopupLine line)
        {
            Vector v = new Vector(P2.X - P1.X, P2.Y - P1.Y);
            Vector w = new Vector(line.P2.X - line.P1.X, line.P2.Y - line.P1.Y);

            // The determinant is not normalised by length, so the tolerance tightens as segments
            // get longer.
            return Math.Abs(Vector.Determinant(v, w)) < PARALLELISM_EPSILON;
        }
        
        // Check if two segments are on the same line and overlap
        internal bool IncludesPartially(PopupLine line, bool strict = true)
        {
            if (!IsParallel(line))
                return false;
            double position;

            if (strict)
            {
                // Strict mode requires exactly one end of the other line inside, a genuine partial
                // overlap rather than containment.
                return Contains(line.P1, out position) ^ Contains(line.P2, out position);
            }
            else
                return Contains(line.P1, out position) || Contains(line.P2, out position);
        }

        internal bool Includes(PopupLine line, bool strict = true)
        {
            double position;

            return Contains(line.P1, out position, strict) && Contains(line.P2, out position, strict);
        }

        // Check if two lines are similar
        internal bool IsSimilar(PopupLine line)
        {
            return GetType() == line.GetType() && IsParallel(line);
        }
        #endregion --- Collisions
        #region --- Serialization

        // Saves the line's data in Xml
        public virtual XmlNode SaveXml(XmlDocument doc)
        {
            XmlElement lineNode = doc.CreateElement("Line");
            //The type of line used to parse specific attributes.
            XmlAttribute typeNode = doc.CreateAttribute("Type");
            typeNode.InnerText = Type();
            lineNode.Attributes.Append(typeNode);

            XmlNode indexANode = doc.CreateElement("VertexIndex1");
            // Indexes refer to the current order of Points, which must match the order written by
            // the static SaveXml.
            indexANode.InnerText = Points.IndexOf(m_p1).ToString();
            lineNode.AppendChild(indexANode);

            XmlNode indexBNode = doc.CreateElement("VertexIndex2");
            indexBNode.InnerText = Points.IndexOf(m_p2).ToString();
            lineNode.AppendChild(indexBNode);
            return lineNode;
        }

        //Loads a point index, used by the x/y loading to apply the correct vertex index.
        public virtual void LoadXml(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == "VertexIndex1")
                {
                    int Index = Convert.ToInt32(child.InnerText);
                    // Needs the vertices already loaded by LoadPointXml; an index outside the list
                    // throws.
                    this.m_p1 = Points[Index];
                }
                if (child.Name == "VertexIndex2")
                {
                    int Index = Convert.ToInt32(child.InnerText);
                    this.m_p2 = Points[Index];
                }
            }
        }
        #endregion --- Serialization
        
        // To Text
        public override string ToString()
        {
            return "[" + Points.IndexOf(m_p1).ToString() + "] " + m_p1.ToString() + ", [" + Points.IndexOf(m_p2).ToString() + "] " + m_p2.ToString() + " - " + Type();
        }
        

        // Check for intersetion with another segment, use the perimeter abscissa as output
        public virtual bool Intersects(PopupLine l, out double t, bool strict = true)
        {
            return GeometricTools.SegmentIntersection(P1, P2, l.P1, l.P2, out t, strict);
        }

        // Check for intersection with another segment, use the resulting point as output
        internal virtual bool Intersects(PopupLine l, out Point p, bool strict = true)
        {
            p = new Point();
            double position;
            bool result = Intersects(l, out position, strict);
            if(result)
                p = GetPoint(position);

            return result;
        }

        // Get a type dependent point from a relative abscissa, 0 is P1, 1 is P2
        internal Point GetPoint(double pos, bool round = true)
        {
            Point res = new Point(P1.X, P1.Y);
            Vector delta = new Vector(P2.X - P1.X, P2.Y - P1.Y);
            res += delta * pos;
            if (round)
                return GeometricTools.RoundedPoint(res);
            return res;
        }

        // Tells if a point is an extremity, use that for type dependant extremities, i.e. : for paint
        public bool IsExtremity(Point p)
        {
            return p == P1 || p == P2;
        }

        private bool Uses(PopupPoint pp)
        {
            return m_p1 == pp || m_p2 == pp;
        }

        private void ReplacePoint(PopupPoint oldPoint, PopupPoint newPoint)
        {
            // Only works for the duplicates where two points have the same value.
            if (m_p1 == oldPoint)
                m_p1 = newPoint;
            if (m_p2 == oldPoint)
                m_p2 = newPoint;
        }

        /***************************Drawing****************************************/

        // Determines how to draw the line.
        internal virtual void Draw(Graphics graphics, int width, bool reverse = false)
        {
            // The pen comes from GetPen, so subclasses change only the style here and the pen is
            // disposed after drawing.
            Pen pen = GetPen(width, reverse);
            graphics.DrawLine(pen, Popup.DrawingPoint(P1), Popup.DrawingPoint(P2));
            pen.Dispose();
        }

        // Draws the line background (for highlighting)
        internal void DrawLineBackground(Graphics graphics, int width)
        {
            if (IsSelected || IsInvalid)
            {
                System.Drawing.Point[] points = new System.Drawing.Point[4];
                Vector parallelUnitVector = P2 - P1;
                // A zero-length line normalises to NaN components, so its highlight quad has no
                // usable coordinates.
                parallelUnitVector.Normalize();
                Vector perpendicularUnitVector = GeometricTools.RotateVector(parallelUnitVector, Math.PI / 2);

                // The quad extends width * SELECT_WIDTH on each side of the line; e.g. width 10
                // gives 3 units either side.
                points[0] = Popup.DrawingPoint(P1 + perpendicularUnitVector * width * SELECT_WIDTH);
                points[1] = Popup.DrawingPoint(P1 - perpendicularUnitVector * width * SELECT_WIDTH);
                points[2] = Popup.DrawingPoint(P2 - perpendicularUnitVector * width * SELECT_WIDTH);
                points[3] = Popup.DrawingPoint(P2 + perpendicularUnitVector * width * SELECT_WIDTH);

                byte[] pointTypes = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    // Type 1 marks each vertex as a line point, so the path is a straight-edged
                    // quadrilateral.
                    pointTypes[i] = 1;
                }
                GraphicsPath path = new GraphicsPath(points, pointTypes, FillMode.Winding);

                // Invalid hatching takes precedence over selection, using the select colour as
                // background when both apply.
                if (IsInvalid && Settings.Default.HighlightInvalidLines)
                {
                    HatchBrush brush = new HatchBrush(HatchStyle.OutlinedDiamond, Settings.Default.ToolsInvalidColor, IsSelected ? Settings.Default.SelectColor : System.Drawing.Color.White);
                    graphics.FillPath(brush, path);
                    brush.Dispose();
                }
                else if (IsSelected)
                {
                    SolidBrush brush = new SolidBrush(Settings.Default.SelectColor);
                    graphics.FillPath(brush, path);
                    brush.Dispose();
                }
                path.Dispose();
            }
        }

        // Returns the pen that is used to draw the line.
        internal virtual Pen GetPen(int width, bool reverse = false)
        {
            return new Pen(Color.Black, width);
        }

        // Cuts a line in two from a given point. The two lines are shortened, the point is created if not existing
        internal virtual PopupLine Cut(Point p)
        {
            Point originalP2 = P2;
            // This line keeps P1 and ends at the rounded cut point; the returned line starts at
            // the unrounded p.
            P2 = GeometricTools.RoundedPoint(p);
            return NewLine(p, originalP2);
        }
        internal abstract PopupLine NewLine(Point p1, Point p2);

        // Inserts a line in this line. The line and the insert must be on the same lines
        internal virtual PopupLine Insert(PopupLine l)
        {
            // Shared-end cases shorten this line to the part outside l and create nothing; only a
            // strictly interior insert returns a new line.
            if (P1 == l.P1)
            {
                if (P2 == l.P2)
                    return null; // same line
                P1 = l.P2;
                return null;
            }
            if (P2 == l.P2)
            {
                P2 = l.P1;
                return null;
            }
            if (P1 == l.P2)
            {
                if (P2 == l.P1)
                    return null; // same line
                P1 = l.P1;
                return null;
            }
            if (P2 == l.P1)
            {
                P2 = l.P2;
                return null;
            }

            // In the middle of the line
            Point originalP2 = P2;
            // The end of l nearer P1 becomes this line's new P2, so the two pieces never overlap
            // whatever l's direction.
            if ((P1 - l.P1).Length < (P1 - l.P2).Length)
            {
                // get l.P1 first
                P2 = l.P1;
                return NewLine(l.P2, originalP2);
            }
            P2 = l.P2;
            return NewLine(l.P1, originalP2);
        }

        // Splits a segment in smaller segments at particular lengths. Cant use a relative abscissa since there is a loss of precision
        internal virtual List<PopupLine> Split(List<double> positions)
        {
            // Positions are sorted in place, so the caller's list is changed.
            positions.Sort();

            List<PopupLine> newLines = new List<PopupLine>();
            Point originalP2 = P2;
            PopupLine currentLine = this;

            foreach (var pos in positions)
            {
                // Each point is computed from the original P1 to P2 span, not the shortened
                // current line, so earlier cuts do not shift later positions.
                Point p = GeometricTools.RoundedPoint(GeometricTools.SegmentPoint(P1, originalP2, pos));
                currentLine.P2 = p;
                // Created with both ends at p; its P2 is set on the next iteration or after the
                // loop.
                currentLine = NewLine(p, p);
                newLines.Add(currentLine);
            }
            currentLine.P2 = originalP2;
            return newLines;
        }

        // Reorders the points so that P1 is not "greater" than P2
        internal void SortPoints()
        {
            if (GeometricTools.ComparePoints(P1, P2) > 0)
            {
                Point p = P1;
                P1 = P2;
                P2 = p;
            }
        }

        // Joins two lines at the specified point
        internal void Join(Point commonPoint, Point otherPoint)
        {
            if (P1 == commonPoint)
                P1 = otherPoint;
            else
                P2 = otherPoint;
        }

        internal void Join(PopupLine line, Point commonPoint)
        {
            if (P1 == commonPoint)
                P1 = line.OtherPoint(commonPoint);
            else
                P2 = line.OtherPoint(commonPoint);
        }

        // Folding sides can never be deleted.
        internal virtual bool CanBeDeleted()
        {
            return true;
        }

        // Moves the line by a certain Vector
        internal void Move(Vector offset)
        {
            P1 = P1 + offset;
            P2 = P2 + offset;
        }

        #region --- IComparable
        // for sorting purposes
        public int CompareTo(PopupLine other)
        {
            // Sorts by descending MinX; equal MinX compares equal regardless of other coordinates.
            return MinX != other.MinX ? Math.Sign(other.MinX - MinX) : 0;
        }
        #endregion --- IComparable

        internal bool HasCommonExtremity(PopupLine l)
        {
            return P1 == l.P1 || P1 == l.P2 || P2 == l.P1 || P2 == l.P2;
        }

        // For line creatioin purposes
        internal void UpdateP2Location(Point p, bool horizontal, bool vertical)
        {
            if (horizontal && vertical)
            {
                Vector AP = p - P1;
                double angle = Vector.AngleBetween(HORIZONTAL, AP);
                // With both constraints, angles within 45 degrees of vertical lock X, everything
                // else locks Y; e.g. a drag to (3,10) from (0,0) becomes (0,10).
                if ((angle > 45 && angle < 135) || (angle > -135 && angle < -45))
                {
                    p.X = P1.X;
                }
                else
                {
                    p.Y = P1.Y;
                }
            }
            else if (horizontal)
            {
                p.Y = P1.Y;
            }
            else if (vertical)
            {
                p.X = P1.X;
            }
            P2 = p;
        }

        // Returns the middle point of the line
        internal Point Middle()
        {
            return P1 + ((P2 - P1) / 2);
        }

        // For smoothing operation. Replaces an extremity by one from another line
        internal void Merge(PopupLine line)
        {
            // Only the first matching shared end is replaced, so this line extends over the merged
            // line's far end.
            if (P1 == line.P1)
                P1 = line.P2;
            else if (P1 == line.P2)
                P1 = line.P1;
            else if (P2 == line.P2)
                P2 = line.P1;
            else if (P2 == line.P1)
                P2 = line.P2;
        }

        // Tells if a line is on same line as another, but has no condition on length or order.
        internal bool IsAligned(PopupLine line)
        {
            return GeometricTools.AlignedSegments(P1, P2, line.P1, line.P2);
        }

        // Tells if a point is on this line as another, but has no condition on length or order.
        internal bool IsAligned(Point point)
        {
            return GeometricTools.AlignedSegments(P1, P2, P1, point);
        }
        
        // Check for common extremity
        internal Point CommonPoint(PopupLine line)
        {
            if (P1 == line.P1 || P1 == line.P2)
                return P1;
            if (P2 == line.P1 || P2 == line.P2)
                return P2;
            return MainWindow.NO_POINT;
        }

        // Selects the line
        internal void Select(bool toggle)
        {
            if (toggle)
                IsSelected ^= true;
            else
                IsSelected = true;
        }

        // Deselects the line
        internal void Deselect(bool toggle)
        {
            if (toggle)
                IsSelected ^= true;
            else
                IsSelected = false;
        }

        // Determines is a line is small enough to be removed by the smoothing algorithm
        internal bool IsSmall()
        {
            return Length < SMALL_LINE_LENGTH;
        }

        // returns the vector from P1 to P2
        internal Vector GetVector()
        {
            return P2 - P1;
        }

        // Returns the exportation to SVG of the line, in the form of a XMLnode
        internal virtual XmlNode GetSvgNode(XmlDocument svgDoc, int id)
        {
            XmlElement path = svgDoc.CreateElement("path", svgDoc.DocumentElement.NamespaceURI);
            XmlAttribute idAttribute = svgDoc.CreateAttribute("id");
            idAttribute.Value = "path" + id;
            path.Attributes.Append(idAttribute);
            XmlAttribute styleAttribute = svgDoc.CreateAttribute("style");
            styleAttribute.Value = "";

            path.Attributes.Append(styleAttribute);
            return path;
        }

        // Returns the d string for an SVG path
        protected string GetDSvg()
        {
            // en-US formatting keeps a dot decimal separator as SVG requires regardless of the
            // user's culture.
            string d = P1.X.ToString(new CultureInfo("en-US")) + "," + P1.Y.ToString(new CultureInfo("en-US"));
            // Exact coordinate equality selects the shorter H or V commands; anything else uses L
            // with both coordinates.
            if (P1.Y == P2.Y)
            {
                // horizontal line
                d = d + " H " + P2.X.ToString(new CultureInfo("en-US"));
            }
            else if (P1.X == P2.X)
            {
                // vertical line
                d = d + " V " + P2.Y.ToString(new CultureInfo("en-US"));
            }
            else
            {
                d = d + " L " + P2.X.ToString(new CultureInfo("en-US")) + "," + P2.Y.ToString(new CultureInfo("en-US"));
            }
            return d;
        }

        // Returns the line style and parameters for an SVG path
        internal string GetSvgLineStyle(System.Drawing.Color color, double lineWidth)
        {
            return "fill:none;" + GetSvgColor(color) + ";" + GetSvgLineWidth(lineWidth) + ";stroke-linecap:butt;stroke-opacity:1";
        }
        internal string GetSvgColor(System.Drawing.Color color)
        {
            return "stroke:" + System.Drawing.ColorTranslator.ToHtml(color);
        }
        internal string GetSvgLineWidth(double width)
        {
            return "stroke-width:" + width.ToString(new CultureInfo("en-US"));
        }
        internal string GetSvgDash(string pattern)
        {
            return "stroke-dasharray:" + pattern + ";stroke-dashoffset:0";
        }
    }
}
