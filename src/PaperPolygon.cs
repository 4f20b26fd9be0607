using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    /// <summary>
    /// One flat piece of paper: its outline in 3D, its folds to neighbouring pieces and its holes.
    /// </summary>
    class PaperPolygon : PaperBasePolygon, IComparable<PaperPolygon>, IEquatable<PaperPolygon>
    {

        // can also equal middle, if the polygon doesn't have any other polygon touching it
        // this can be called when making the PUdoc : polygons must have a position before
        public enum PolygonPosition { Middle, Top, Bottom};
        static readonly double TEST_POINT_OFFSET = 1; // 1mm offset for the point inside the fold boundaries

        // folds linked with this polygon
        List<PaperFold> m_folds;

        // if fixed (only one can be fixed)
        internal bool IsFixed { get; private set; }

        // tells whether the polygon can be folding, only the face used for the mouse click can be not fixable 
        internal bool Fixable { get; private set; }

        /// <summary>
        /// A polygon folds only when it is neither fixed nor marked by CantFix.
        /// </summary>
        internal bool Foldable { get { return !IsFixed && Fixable; } }

        internal bool AllNeighborsFixed { get; set; } = false;


        internal bool HasFixedNeighbor (out PaperFold fold, PaperFold.Position position)
        {
            fold = null;
            foreach (PaperFold f in m_folds)
            {
                // Both sides of the fold are tested, so this polygon counts too when it is fixed.
                // The out value is the twin fold, not the fold owned by this polygon.
                if (f.FoldPosition == position && f.GetBottomPolygon().IsFixed)
                {
                    fold = (PaperFold) f.LinkedLine;
                    return true;
                }
                if (f.FoldPosition == position && f.GetTopPolygon().IsFixed)
                {
                    fold = (PaperFold)f.LinkedLine;
                    return true;
                }
            }
            return false;
        }



        internal PolygonPosition Position { get; private set; }

        // only polygon sides can be moved
        internal bool Moveable { get { return Position == PolygonPosition.Middle && Has2FoldTypes; } }

        // returns true if this polygon is only linked to one single polygon
        internal bool SinglePolygonLinked
        {
            get
            {
                // A single fold means a single neighbour. With no folds the loop is skipped and
                // the result is also true.
                if (m_folds.Count == 1)
                    return true;
                PaperPolygon singlePolygon = null;
                foreach (PaperFold fold in m_folds)
                {
                    if (singlePolygon == null)
                        singlePolygon = fold.OtherPolygon(this);
                    else if (singlePolygon != fold.OtherPolygon(this))
                        return false;
                }
                return true;
            }
        }

        internal bool Has2FoldTypes
        {
            get
            {
                // Stops as soon as both kinds have been seen; with no folds the result is false.
                bool hasValley = false;
                bool hasMountain = false;
                foreach (PaperFold fold in m_folds)
                {
                    if (fold is PaperMountainFold) hasMountain = true;
                    else if (fold is PaperValleyFold) hasValley = true;
                    if (hasMountain && hasValley) return true;
                }
                return false;
            }
        }

        public PaperPolygon() : base()
        {
            Initialize();
        }

        internal override void Initialize()
        {
            base.Initialize();
            // Middle stays the default when the constructor's line type is neither top nor bottom.
            Position = PolygonPosition.Middle;
            m_folds = new List<PaperFold>();
            IsFixed = false;
            Fixable = true;
            AllNeighborsFixed = false;
        }

        // convert a polygon in the popupML representation into PaperPolygon instance
        // made of X/Y coordinates
        // 3D points are created from these points with X = 0
        // the order of the folds must be correct : the first polygon describes the hole and then the external face
        // is described. The folds can be directly created in the constructor
        public PaperPolygon(List<PopupLine> lines, Size size, PaperPopup paperPopup, PopupLine.LineType lineType, bool hole)
        {
            Initialize();
            switch (lineType)
            {
                case PopUp3D.PopupLine.LineType.Top:
                    Position = PolygonPosition.Top;
                    break;
                case PopUp3D.PopupLine.LineType.Bottom:
                    Position = PolygonPosition.Bottom;
                    break;
                default:
                    break;
            }

            Point p1 = lines[0].FirstLineFirstPoint();
            Point firstPoint = p1;

            // Flat outlines are placed in the X = 0 plane. The 2D X becomes Z and the 2D Y stays
            // Y, which is why later code compares Z where the file format speaks of X.
            Point3D firstP3d = new Point3D(0, p1.Y, p1.X);

            m_points.Add(firstP3d);
            UpdateBoundaries(firstP3d);

            m_uvPoints.Add(GetUVPoint(p1, size));

            Point3D previousP3d = firstP3d;

            foreach (PopupLine l in lines)
            {
                p1 = l.OtherPoint(p1);
                // The lines must form a chain in which each line shares an endpoint with the
                // previous one. When the walk returns to the first point, no duplicate vertex is
                // added and the closing edge ends at m_points[0].
                if (p1 != firstPoint)
                {
                    Point3D p3d = new Point3D(0, p1.Y, p1.X);
                    m_points.Add(p3d);
                    UpdateBoundaries(p3d);
                    m_uvPoints.Add(GetUVPoint(p1, size));
                    CreateFold(previousP3d, p3d, l, paperPopup);
                    previousP3d = p3d;
                }
                else CreateFold(previousP3d, m_points[0], l, paperPopup);
            }
            // Positions are set only after the loop, so containment is tested against the finished
            // outline.
            foreach (PaperFold f in m_folds)
            {
                SetPosition(f);
            }
        }

        // test if a polygon is equal to another one
        public bool Equals(PaperPolygon polygon)
        {
            // Points are compared exactly and in order, so the same outline starting at another
            // vertex is not equal.
            if (polygon.m_points.Count != m_points.Count) return false;
            for (int i = 0; i < m_points.Count; i++)
            {
                if (polygon.m_points[i] != m_points[i]) return false;
            }
            return true;
        }

        // overrided for the equal test
        public override int GetHashCode()
        {
            // XOR ignores order, so point lists equal under Equals always give equal hashes.
            int hash = 0;
            foreach (Point3D p3d in m_points)
            {
                hash ^= p3d.GetHashCode();
            }
            return hash;
        }


        // This functions adds a fold from the popupML description of a pc
        // we need to find the twin fold with the polygons of the other external/hole and link them
        private void CreateFold(Point3D previousP3d, Point3D p3d, PopupLine l, PaperPopup paperPopup)
        {
            PaperFold newFold = null;

            // Only mountain and valley lines become folds; any other line type adds its vertex but
            // no fold.
            if (l is PopupMountainFold)
            {
                newFold = new PaperMountainFold(previousP3d, p3d, this);
            }
            else if (l is PopupValleyFold)
            {
                newFold = new PaperValleyFold(previousP3d, p3d, this);
            }
            if (newFold != null)
            {
                m_folds.Add(newFold);

                // if a twin fold has been created in the paper popup
                PaperFold twin = paperPopup.FindFold(previousP3d, p3d);
                if (twin != null)
                {
                    newFold.Link(twin);
                }
            }

        }

        // creates a UV point from the popupML point : the coordinates a normalized (0..1)
        private static Point GetUVPoint(Point p, Size size)
        {
            // Example: point (50, 30) on a 100 x 60 sheet gives (0.5, 0.5). A zero width or height
            // gives infinity or NaN rather than an exception.
            return new Point(p.X / size.Width, p.Y / size.Height);
        }

        // test if the fold is top or bottom of the polygon
        private void SetPosition(PaperFold fold)
        {
            // extremities of the fold
            Point3D fp1 = m_points[fold.P1Index];
            Point3D fp2 = m_points[fold.P2Index];

            // creating a point on the fold, halfway between the 2 extremities : the polygon must contain this point
            double minY = Math.Min(fp1.Y, fp2.Y);
            double maxY = Math.Max(fp1.Y, fp2.Y);
            double minZ = Math.Min(fp1.Z, fp2.Z);
            double maxZ = Math.Max(fp1.Z, fp2.Z);

            // The test point sits TEST_POINT_OFFSET below the fold's midpoint in Y. For a fold
            // from (0,10,0) to (0,10,20) it is (0,9,10). If the polygon contains it, the polygon
            // extends below the fold and the fold is marked bottom; otherwise it is marked top.
            Point3D foldP3D = new Point3D(0,
                minY + (maxY - minY) / 2 - TEST_POINT_OFFSET,
                minZ + (maxZ - minZ) / 2
                );

                if (Contains(foldP3D,true))
                {
                fold.SetBottom();
                }
                else
                {
                fold.SetTop();
                }

            

        }

        // a face made of 1 pc and its holes
        // test the point of this pc only and add hole
        internal void AddHole(PaperPolygon pp)
        {
            m_holes.Add(pp);
        }

        // fixes the polygon, the first used to click in the paper plane
        internal void Fix()
        {
            IsFixed = true;
        }

        internal void CantFix()
        {
            Fixable = false;
        }

        internal PaperPolygon GetUniqueLinkedPolygon(out PaperFold fold)
        {
            // should only be one fold left
            fold = m_folds[0];
            if (fold.GetBottomPolygon() == this) return fold.GetTopPolygon();
            else return fold.GetBottomPolygon();
        }

        internal bool Has2FixedNeighbors(out PaperPolygon tp, out PaperFold tf, out PaperFold bf)
        {

            PaperPolygon bottomP = null;
            tp = null;
            tf = null;
            bf = null;

            foreach (PaperFold f in m_folds)
            {
                // The != checks keep the top and bottom neighbours distinct polygons. Only the top
                // polygon is returned; the bottom side is reported through bf.
                if (tp == null && f.FoldPosition == PaperFold.Position.Top && (f.GetTopPolygon()).IsFixed
                    &&  f.GetTopPolygon() != bottomP)
                {
                    tp = f.GetTopPolygon();
                    tf = f;
                }

                else if (bottomP == null && f.FoldPosition == PaperFold.Position.Bottom && (f.GetBottomPolygon()).IsFixed
                    && f.GetBottomPolygon() != tp)
                {
                    bottomP = f.GetBottomPolygon();
                    bf = f;
                }
            }
            return (tf != null && bf != null);
        }

        internal List<PaperPolygon> LinkedFreePolygons (PolygonPosition position)
        {
            // Set on every call, whatever is found. Every fold must be linked, otherwise twinFold
            // is null and reading its polygon throws.
            AllNeighborsFixed = true;
            List<PaperPolygon> list = new List<PaperPolygon>();
            foreach (PaperFold fold in m_folds)
            {
                PaperFold twinFold = (PaperFold) fold.LinkedLine;
                PaperPolygon otherPolygon;
                if (position == PolygonPosition.Bottom) otherPolygon = twinFold.GetBottomPolygon();
                else otherPolygon = twinFold.GetTopPolygon();
                if (otherPolygon != this && otherPolygon.Foldable) list.Add(otherPolygon);
            }
            return list;
        }

        // find the fold linking both polygons
        internal PaperFold FindCommonFold(PaperPolygon p, PolygonPosition position)
        {

            foreach (PaperFold fold in m_folds)
            {
                // Returns this polygon's own fold, found through its twin's top or bottom polygon.
                PaperFold twinFold = (PaperFold) fold.LinkedLine;
                if (position == PolygonPosition.Top && twinFold.GetTopPolygon() == p) return fold;
                if (position == PolygonPosition.Bottom && twinFold.GetBottomPolygon() == p) return fold;
            }
            return null;
        }

        internal PaperFold FindCommonFold(PaperPolygon p, double minX, double maxX)
        {
            foreach (PaperFold fold in m_folds)
            {
                PaperFold twinFold = (PaperFold)fold.LinkedLine;
                if (twinFold.GetTopPolygon() == p || twinFold.GetBottomPolygon() == p)
                {
                    // The X range is compared with Z, following the constructor's mapping. Overlap
                    // must be strict: a range 0..10 and a fold spanning Z 10..20 only touch and do
                    // not match.
                    if (twinFold.MinZ < maxX && twinFold.MaxZ > minX)
                    {
                        return fold;
                    }
                }
            }
            return null;
        }

        internal PaperFold FindFold(Point3D p1, Point3D p2)
        {
            foreach (PaperFold fold in m_folds)
            {
                // Endpoints match in either order, through SamePoints; holes are then searched
                // recursively.
                if ((GeometricTools.SamePoints(fold.P1, p1) && GeometricTools.SamePoints(fold.P2, p2)) ||
                   (GeometricTools.SamePoints(fold.P2, p1) && GeometricTools.SamePoints(fold.P1, p2)))
                    return fold;
            }
            foreach (PaperPolygon polygon in m_holes)
            {
                PaperFold fold = polygon.FindFold(p1, p2);
                if (fold != null) return fold;
            }
            return null;
        }

        internal PaperFold GetFold(Point3D point)
        {
            foreach (PaperFold fold in m_folds)
            {
                if (fold.Contains(point)) return fold;
            }
            return null;
        }

        internal PaperFold GetMovingFold (int direction)
        {
            PaperFold movingFold = null;
            PaperFold.Position position;
            // Direction 1 selects bottom folds; any other value selects top folds.
            if (direction == 1) position = PaperFold.Position.Bottom;
            else position = PaperFold.Position.Top;
            foreach (PaperFold fold in m_folds)
            {
                if (fold.FoldPosition == position)
                {
                    if (movingFold == null) movingFold = fold;
                    else if (!movingFold.IsConsistent(fold)) return null;
                }
            }
            return movingFold;
        }

        // test if all folds have the required rotation angle
        internal bool HasOnlyFoldAngles (double foldingAngle)
        {
            foreach (PaperFold fold in m_folds)
            {
                // The tolerance is ANGLE_EPSILON on either side, and with no folds the result is true.
                // MovingSideLines uses the same bound with a strict <, so the two agree at the
                // limit.
                if (Math.Abs(fold.PolygonsAngle() - foldingAngle) > GeometricTools.ANGLE_EPSILON) return false;
            }
            return true;
        }

        // we want to find the face which is on top, testing the biggest X at first, and if the value is the same
        // the biggest Y
        // only used to sort the faces before exporting the file
        public int CompareTo(PaperPolygon pp)
        {
            double maxX = MaxZ();
            double otherMaxX = pp.MaxZ();
            // A larger MaxZ sorts later, but for equal MaxZ a larger MaxY sorts earlier. Doubles
            // are compared exactly, so near-equal values are not ties.
            if (maxX != otherMaxX) return Math.Sign(maxX - otherMaxX);
            double maxY = MaxY();
            double otherMaxY = pp.MaxY();
            if (maxY != otherMaxY) return Math.Sign(otherMaxY - maxY);
            return 0;
        }

        // sorts the holes of the polygons
        // put the holes list in the right order for export
        internal void SortHoles()
        {
            // After the reverse, holes run from the largest MaxZ down, and on a MaxZ tie the
            // smaller MaxY comes first. Example: MaxZ 5 and 8 puts 8 first; two holes at MaxZ 5
            // with MaxY 3 and 7 put 3 first.
            m_holes.Sort();
            m_holes.Reverse();
        }

        internal List<PopupTempLine> MovingSideLines (MainWindow.Action action, double foldingAngle)
        {
            List<PopupTempLine> lines = new List<PopupTempLine>();
            foreach (PaperFold fold in m_folds)
            {
                // The sides hang on the folds of the other kind than the moving fold's action.
                if ((fold is PaperValleyFold && action == MainWindow.Action.MountainFold)
                    || (fold is PaperMountainFold && action == MainWindow.Action.ValleyFold))
                {
                    if (Math.Abs(fold.PolygonsAngle() - foldingAngle) < GeometricTools.ANGLE_EPSILON)
                    {
                        lines.Add(PopupLine(fold));
                    }
                }
            }
            return lines;
        }

        // get a point only if it belongs to fold extremities
        internal override List<Point> PopupPoints()
        {
            List<Point> points = new List<Point>();
            foreach (Point3D p3d in m_points)
            {
                foreach (PaperFold fold in m_folds)
                {
                    // Vertices are compared exactly, and the break adds each vertex at most once.
                    if (fold.P1 == p3d || fold.P2 == p3d)
                    {
                        points.Add(PopupPoint(p3d));
                        break;
                    }
                }
            }
            return points;
        }

        internal PopupPolygon PopupPolygon()
        {
            PopupPolygon pp = new PopupPolygon();
            int i;
            for (i=0; i<m_points.Count; i++)
            {
                // Every edge starts as a cut, and edges matching a fold are then overwritten.
                // Actions[i] belongs to the edge ending at point i, so Actions[0] is the closing
                // edge from the last point.
                pp.AddPoint(PopupPoint(m_points[i]), MainWindow.Action.Cut);
            }

            foreach (PaperFold fold in m_folds)
            {
                Point p1 = PopupPoint(fold.P1);
                Point p2 = PopupPoint(fold.P2);
                Point prev = pp.Points.Last();
                for (i=0; i<pp.PointCount; i++)
                {
                    Point current = pp.Points[i];
                    // Points are compared exactly, in either direction.
                    if ((p1 == current && p2 == prev) || (p1 == prev && p2 == current))
                    {
                        if (fold is PaperMountainFold) pp.Actions[i] = MainWindow.Action.MountainFold;
                        else pp.Actions[i] = MainWindow.Action.ValleyFold;
                    }
                    prev = current;
                }
            }
            return pp;
        }

        internal List<PopupPolygon> HolePolygons()
        {
            List<PopupPolygon> holePolygons = new List<PopupPolygon>();
            foreach (PaperPolygon pp in m_holes)
            {
                holePolygons.Add(pp.PopupPolygon());
            }
            return holePolygons;
        }

        internal PopupTempLine PopupLine(PaperFold fold)
        {
            if (fold is PaperMountainFold)
                return new PopupTempLine(PopupPoint(fold.P1), PopupPoint(fold.P2), MainWindow.Action.MountainFold);
            else return new PopupTempLine(PopupPoint(fold.P1), PopupPoint(fold.P2), MainWindow.Action.ValleyFold);
        }

        internal List<PopupTempLine> PopupTempLines ()
        {
            List<PopupTempLine> lines = new List<PopupTempLine> ();
            // Starting from the last point makes the first line the closing edge. An empty outline
            // throws here.
            Point3D prev = m_points.Last();
            foreach (Point3D p3d in m_points)
            {
                PopupTempLine l = new PopupTempLine(PopupPoint(prev), PopupPoint(p3d));
                lines.Add(l);
                prev = p3d;
            }
            return lines;
        }

        internal void GetHolesPopupPolygons(List<PopupPolygon> polygons, Vector offset)
        {
            foreach (PaperPolygon p in m_holes)
            {
                // The offset is applied to the newly built export polygon, and the result is
                // appended to the caller's list.
                PopupPolygon pp = p.PopupPolygon();
                pp.ApplyOffset(offset);
                polygons.Add(pp);
            }
        }

        internal void InvalidFolds (List<PopupTempLine> invalidFolds)
        {
            foreach (PaperFold fold in m_folds)
            {
                if (!fold.IsValid) invalidFolds.Add(fold.PopupLine());
            }
        }

        internal bool FindPolygonPoints (PopupLine line, out Point3D p1, out Point3D p2)
        {
            p1 = new Point3D();
            p2 = new Point3D();
            // Starts at the closing edge in the same way. Found endpoints are returned ordered by
            // increasing Z; when nothing matches, both are (0,0,0) and the result is false.
            Point3D previous = m_points.Last();
            foreach (Point3D p3d in m_points)
            {
                if (line.SameExtremities(PopupPoint(previous), PopupPoint(p3d)))
                {
                    if (previous.Z < p3d.Z)
                    {
                        p1 = previous;
                        p2 = p3d;
                    }
                    else
                    {
                        p1 = p3d;
                        p2 = previous;
                    }
                    return true;
                }
                previous = p3d;
            }
            return false;
        }

        public override string ToString()
        {
            string s = base.ToString();
            s += m_folds.Count.ToString() + " folds\n";
            s += "\tfixed: " + IsFixed.ToString() + "\n";
            s += "\tfixable: " + Fixable.ToString() + "\n";
            s += "\tPosition: " + Position.ToString() + "\n";
            if (m_folds.Count > 0)
            {
                int i = 0;
                foreach (PaperFold fold in m_folds)
                {
                    s += "\tFold " + i + ": " + fold.ToString();
                    i++;
                }
            }
            return s;
        }

        internal void LogPoints()
        {
            Console.WriteLine("{");
            foreach (Point3D p in m_points)
            {
                // Z and Y are printed as the 2D X and Y, undoing the constructor's mapping. The
                // output is C# source for Triangulator's CutHoleInShape.
                Console.WriteLine("   new Point(" + p.Z + ", " + p.Y + "),");
            }
            Console.WriteLine("};");
            if (m_holes != null)
            {
                foreach (PaperPolygon pp in m_holes)
                {
                    Console.WriteLine("Point[] holeVertices = new Point[]");
                    pp.LogPoints();
                    Console.WriteLine("sourceVertices = Triangulator.Triangulator.CutHoleInShape(sourceVertices, holeVertices);");
                }
            }
        }
    }
}
