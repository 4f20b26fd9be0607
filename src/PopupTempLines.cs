/*
 * Turns pasted SVG path or line elements, or the currently selected popup lines, into a group of
 * temporary lines. The group can be moved, slid along linked lines, mirrored and split into closed
 * polygons. The SVG constructors read each element's stroke colour to decide whether it becomes a
 * cut, mountain fold or valley fold, and skip anything else. For sliding, the group must be built
 * with the list constructor; CheckParallelLinkedLines then records the linked lines and the slide
 * direction, after which UpdateSlide and UpdateSlideValidity move and check the group. Every move
 * is applied as a shared offset on each line and kept in Move, which the validity checks read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Drawing.Drawing2D;

namespace PopUp3D
{
    class PopupTempLines
    {
        /// <summary>
        /// Reference point that drags are measured from: UpdateMove and UpdateSlide both subtract
        /// it from the pointer position.
        /// </summary>
        internal Point InitialPoint;

        internal List<PopupTempLine> Lines { get; private set; }
        /// <summary>
        /// Last offset given to Update; UpdateSlideValidity adds it to the external points to test
        /// where they land.
        /// </summary>
        internal Vector Move { get; private set; }

        /// <summary>
        /// Unit direction of the linked lines, set by CheckParallelLinkedLines and oriented so its
        /// dot product with POSITIVE is not negative.
        /// </summary>
        private Vector m_moveDirection;
        private List<PopupLine> m_linkedLines;
        /// <summary>
        /// Linked lines touched by exactly one distinct endpoint of the group, paired by index with
        /// m_externalPoints; both lists exist only when the group was built from popup lines.
        /// </summary>
        private List<PopupLine> m_externalLinkedLines;
        private List<Point> m_externalPoints;

        /// <summary>
        /// Reference vector used to give the slide direction one fixed orientation, whichever way
        /// the linked line was drawn.
        /// </summary>
        private static readonly Vector POSITIVE = new Vector(1, 1);
        private static readonly char[] SEPARATORS = new char[] { ' ', ',' };

        internal int LineCount
        {
            get { return Lines.Count; }
        }

        /// <summary>
        /// Reads only the first line's flag, since the setter writes the same value to every line;
        /// an empty group counts as invalid.
        /// </summary>
        internal bool Invalid
        {
            get
            {
                if (Lines.Count == 0)
                {
                    return true;
                }
                return Lines[0].Invalid;
            }
            set
            {
                foreach (PopupTempLine l in Lines)
                {
                    l.Invalid = value;
                }
            }
        }

        /// <summary>
        /// Reads the first stroke entry of an SVG style attribute and maps its colour to an action
        /// by exact ARGB match against the paste colour settings. Any other colour, or no stroke at
        /// all, leaves Select, which the constructors treat as skip. Colours may be given as hex,
        /// rgb() with numbers or percentages, or a colour name.
        /// </summary>
        private MainWindow.Action LineAction(System.Xml.XmlNode styleAttr)
        {
            MainWindow.Action action = MainWindow.Action.Select;
            foreach (string s in styleAttr.InnerText.Split(';'))
            {
                if (s.Contains("stroke:")) {
                    // Skips past "stroke:" so only the colour value remains.
                    string color = s.Substring(s.IndexOf("stroke:") + 7).Trim();
                    System.Drawing.Color col;
                    if (color[0] == '#') {
                        col = System.Drawing.ColorTranslator.FromHtml(color);
                    } else if (color.StartsWith("rgb(", System.StringComparison.OrdinalIgnoreCase)) {
                        // Drops the leading "rgb(" and the closing parenthesis before splitting
                        // the components.
                        string[] c = color.Substring(4, color.Length-5).Split(',');
                        if (c.Length < 3) {
                            return action;
                        }
                        if (c[0].EndsWith("%")) {
                            double r = ConvertToDouble(c[0].Substring(0,c[0].Length-1));
                            double g = ConvertToDouble(c[1].Substring(0, c[1].Length - 1));
                            double b = ConvertToDouble(c[2].Substring(0, c[2].Length - 1));
                            // Percent values scale to 0 to 255 rounded up, so 50% gives 127.5 and
                            // then 128.
                            col = System.Drawing.Color.FromArgb((int)Math.Ceiling(r * 2.55), (int)Math.Ceiling(g * 2.55), (int)Math.Ceiling(b * 2.55));
                        } else {
                            col = System.Drawing.Color.FromArgb(Convert.ToByte(c[0]), Convert.ToByte(c[1]), Convert.ToByte(c[2]));
                        }
                    } else {
                        col = System.Drawing.Color.FromName(color);
                    }
                    if (col.ToArgb() == Properties.Settings.Default.SvgPasteCutColor.ToArgb())
                    {
                        action = MainWindow.Action.Cut;
                        break;
                    }
                    if (col.ToArgb() == Properties.Settings.Default.SvgPasteMountainColor.ToArgb())
                    {
                        action = MainWindow.Action.MountainFold;
                        break;
                    }
                    if (col.ToArgb() == Properties.Settings.Default.SvgPasteValleyColor.ToArgb())
                    {
                        action = MainWindow.Action.ValleyFold;
                        break;
                    }
                    // Only the first stroke entry is looked at, even when its colour matches no
                    // setting.
                    break;
                }
            }
            return action;
        }

        /// <summary>
        /// Parses the path's d attribute into straight temporary lines carrying the action from its
        /// stroke colour, splitting cubic curves into lines through PopupTempBezier. p is the point
        /// just reached and sp the previous one; relative commands add their values to sp, and
        /// start keeps the last move-to point for closing. For example "M 10,20 L 30,20" gives one
        /// segment from (10,20) to (30,20). An unsupported command such as Q or A clears all lines
        /// so the whole path is dropped, and missing coordinates throw the format error.
        /// </summary>
        public PopupTempLines(System.Xml.XmlNode svgPath, Size size) {
            Lines = new List<PopupTempLine>();
            m_externalLinkedLines = null;
            m_externalPoints = null;
            m_linkedLines = null;

            MainWindow.Action action = MainWindow.Action.Select;
            System.Xml.XmlNode lineStyle = svgPath.Attributes.GetNamedItem("style");
            if (lineStyle != null)
            {
                action = LineAction(lineStyle);
            }
            if (action == MainWindow.Action.Select) { return; }
            System.Xml.XmlNode dAttr = svgPath.Attributes.GetNamedItem("d");
            if (dAttr == null) { return; }
            // Splits on spaces and commas only, so commands must be separate tokens, as in "M
            // 10,20 L 30,40"; runs of separators give no empty tokens.
            string[] s = dAttr.InnerText.Split(SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
            // A path with fewer than two tokens holds no segment and leaves the group empty.
            if (s.Length < 2) { return; }
            int i = 0;
            string cmd = "M";
            Point p = new Point();
            Point sp = new Point();
            Point start = new Point();
            while (i < s.Length)
            {
                bool notBezier = true;
                // Any token holding a letter is taken as a command; number tokens after it reuse
                // the current command, as SVG allows.
                if (System.Text.RegularExpressions.Regex.IsMatch(s[i], "[a-z]", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    cmd = s[i];
                    i++;
                    // A command with nothing after it is only accepted for close path, which needs
                    // no coordinates.
                    if (i >= s.Length)
                    {
                        if ((cmd != "z") && (cmd != "Z"))
                        {
                            throw new System.ArgumentException(Properties.Resources.SvgFormatError);
                        }
                    }
                }
                // Closing goes back to the start of the current subpath.
                if ((cmd == "z") || (cmd == "Z"))
                {
                    p = start;
                }
                else if (cmd == "H")
                {
                    p = GeometricTools.RoundedPoint(
                        new Point(ConvertToDouble(s[i]), p.Y));
                    i++;
                }
                else if (cmd == "V")
                {
                    p = GeometricTools.RoundedPoint(
                        new Point(p.X, ConvertToDouble(s[i])));
                    i++;
                }
                else if (cmd == "h")
                {
                    p = GeometricTools.RoundedPoint(
                        new Point(sp.X + ConvertToDouble(s[i]), sp.Y));
                    i++;
                }
                else if (cmd == "v")
                {
                    p = GeometricTools.RoundedPoint(
                        new Point(sp.X, sp.Y + ConvertToDouble(s[i])));
                    i++;
                }
                else if (cmd == "M" || cmd == "L")
                {
                    if (i+1 >= s.Length)
                    {
                        throw new System.ArgumentException(Properties.Resources.SvgFormatError);
                    }
                    p = GeometricTools.RoundedPoint(
                        new Point(ConvertToDouble(s[i]),
                            ConvertToDouble(s[i + 1])));
                    i += 2;
                }
                else if (cmd == "m" || cmd == "l")
                {
                    if (i + 1 >= s.Length)
                    {
                        throw new System.ArgumentException(Properties.Resources.SvgFormatError);
                    }
                    p = GeometricTools.RoundedPoint(
                        new Point(sp.X + ConvertToDouble(s[i]),
                            sp.Y + ConvertToDouble(s[i + 1])));
                    i += 2;
                }
                else if (cmd == "C")
                {
                    if (i + 5 >= s.Length)
                    {
                        throw new System.ArgumentException(Properties.Resources.SvgFormatError);
                    }
                    Point p1 = new Point(ConvertToDouble(s[i]),
                        ConvertToDouble(s[i + 1]));
                    Point p2 = new Point(ConvertToDouble(s[i + 2]),
                        ConvertToDouble(s[i + 3]));
                    p = GeometricTools.RoundedPoint(
                        new Point(ConvertToDouble(s[i + 4]),
                            ConvertToDouble(s[i + 5])));
                    // The curve is broken into its own short lines here, so no straight segment
                    // from sp to p is added below.
                    PopupTempBezier bezier = new PopupTempBezier(sp, p1, p2, p);
                    foreach (PopupTempLine l in bezier.TempLines())
                    {
                        Lines.Add(l);
                    }
                    notBezier = false;
                    i += 6;
                }
                else if (cmd == "c")
                {
                    if (i + 5 >= s.Length)
                    {
                        throw new System.ArgumentException(Properties.Resources.SvgFormatError);
                    }
                    Point p1 = new Point(sp.X + ConvertToDouble(s[i]),
                        sp.Y + ConvertToDouble(s[i + 1]));
                    Point p2 = new Point(sp.X + ConvertToDouble(s[i + 2]),
                        sp.Y + ConvertToDouble(s[i + 3]));
                    p = GeometricTools.RoundedPoint(
                        new Point(sp.X + ConvertToDouble(s[i + 4]),
                            sp.Y + ConvertToDouble(s[i + 5])));
                    PopupTempBezier bezier = new PopupTempBezier(sp, p1, p2, p);
                    foreach (PopupTempLine l in bezier.TempLines())
                    {
                        Lines.Add(l);
                    }
                    notBezier = false;
                    i += 6;
                }
                else
                {
                    Lines.Clear();
                    return;
                }
                if (cmd == "M" || cmd == "m")
                {
                    // A move-to starts a subpath: no segment leads to it, and the pairs after it
                    // are line-tos.
                    start = p;
                    cmd = cmd == "M" ? "L" : "l";
                }
                else if (notBezier)
                {
                    // Fold lines must be horizontal, so a fold segment whose two ends differ in Y
                    // rejects the whole paste.
                    if (action == MainWindow.Action.ValleyFold ||
                        action == MainWindow.Action.MountainFold)
                    {
                        if (sp.Y != p.Y)
                        {
                            throw new ArgumentException(Properties.Resources.SvgNotHorizontalFoldError);
                        }
                    }
                    PopupTempLine l = new PopupTempLine(sp, p, action);
                    Lines.Add(l);
                }
                // The next command continues from this point, which relative commands use as their
                // origin.
                sp = p;
            }
            foreach(PopupTempLine l in Lines)
            {
                l.IsSelected = true;
            }
            // Marks the group invalid if any endpoint falls outside the popup size.
            this.UpdateMoveValidity(size);
        }

        /// <summary>
        /// Builds a single temporary line from an SVG line element's x1, y1, x2 and y2 attributes.
        /// A missing attribute or an unmatched stroke colour leaves the group empty, and a fold
        /// whose y1 differs from y2 throws.
        /// </summary>
        public PopupTempLines(System.Xml.XmlNode svgLine, Size size, bool dummy) {
            Lines = new List<PopupTempLine>();
            m_externalLinkedLines = null;
            m_externalPoints = null;
            m_linkedLines = null;
            MainWindow.Action action = MainWindow.Action.Select;
            System.Xml.XmlNode lineStyle = svgLine.Attributes.GetNamedItem("style");
            if (lineStyle != null)
            {
                action = LineAction(lineStyle);
            }
            if (action == MainWindow.Action.Select) { return; }
            System.Xml.XmlNode attr;

            attr = svgLine.Attributes.GetNamedItem("x1");
            if (attr == null) { return; }
            double x1 = ConvertToDouble(attr.Value);
            attr = svgLine.Attributes.GetNamedItem("x2");
            if (attr == null) { return; }
            double x2 = ConvertToDouble(attr.Value);
            attr = svgLine.Attributes.GetNamedItem("y1");
            if (attr == null) { return; }
            double y1 = ConvertToDouble(attr.Value);
            attr = svgLine.Attributes.GetNamedItem("y2");
            if (attr == null) { return; }
            double y2 = ConvertToDouble(attr.Value);
            if (action == MainWindow.Action.ValleyFold || 
                action == MainWindow.Action.MountainFold)
            {
                if (y1 != y2)
                {
                    throw new ArgumentException(Properties.Resources.SvgNotHorizontalFoldError);
                }
            }
            PopupTempLine l = new PopupTempLine(GeometricTools.RoundedPoint(new Point(x1, y1)),
                                                GeometricTools.RoundedPoint(new Point(x2, y2)), action);
            l.IsSelected = true;
            Lines.Add(l);
            UpdateMoveValidity(size);
        }

        /// <summary>
        /// Parses with US number format and only a sign and decimal point allowed, so "-12.5" gives
        /// -12.5; when parsing fails, including on exponents or thousands separators, TryParse
        /// leaves 0, which is returned.
        /// </summary>
        internal static double ConvertToDouble(string str)
        {
            System.IFormatProvider format = new System.Globalization.CultureInfo(
                "en-US", false).NumberFormat;
            double res;
            Double.TryParse(str, System.Globalization.NumberStyles.AllowLeadingSign |
                    System.Globalization.NumberStyles.AllowDecimalPoint, format, out res);
            return res;
        }

        /// <summary>
        /// Copies the selected popup lines into temporary lines; a selected border clears the copy
        /// and throws. Only this constructor creates the external link lists that
        /// CheckParallelLinkedLines fills, so it must be used before sliding.
        /// </summary>
        public PopupTempLines(List<PopupLine> popupLines) {
            Lines = new List<PopupTempLine>();
            m_externalLinkedLines = new List<PopupLine>();
            m_externalPoints = new List<Point>();

            foreach (PopupLine p in popupLines)
            {
                if (p.IsSelected)
                {
                    if (p is PopupBorder)
                    {
                        Lines.Clear();
                        throw new ArgumentException(Properties.Resources.BorderNotAllowedError);
                    }
                    PopupTempLine l = new PopupTempLine(p);
                    l.IsSelected = true;
                    Lines.Add(l);
                }
            }
        }

        /// <summary>
        /// Endpoints of all lines with duplicates removed, so a point shared by two lines is
        /// counted once.
        /// </summary>
        internal List<Point> LinePoints()
        {
            List<Point> points = new List<Point>();
            foreach (PopupTempLine l in Lines)
            {
                points.Add(l.P1);
                points.Add(l.P2);
            }
            return points.Distinct().ToList();
        }

        internal void Draw(System.Drawing.Graphics graphics, int width)
        {
            foreach (PopupTempLine l in Lines)
            {
                l.Draw(graphics, width, false);
            }
        }

        /// <summary>
        /// Accepts the linked lines only if each is parallel to the first, otherwise returns false
        /// and records nothing. A linked line touched by exactly one distinct endpoint of the group
        /// is stored with that endpoint as an external link. The slide direction becomes the first
        /// line's unit vector, flipped if needed: (0,-5) becomes (0,-1), whose dot product with
        /// (1,1) is -1, so it is flipped to (0,1).
        /// </summary>
        internal bool CheckParallelLinkedLines(List<PopupLine> linkedLines)
        {
            foreach (PopupLine l in linkedLines)
            {
                if (!l.IsParallel(linkedLines[0]))
                {
                    return false;
                }
            }

            m_linkedLines = linkedLines;

            foreach (PopupLine l in m_linkedLines)
            {
                int c = 0;
                Point pe = new Point();
                foreach (Point p in LinePoints())
                {
                    if(l.IsExtremity(p))
                    {
                        pe = p;
                        ++c;
                    }
                }
                if (c == 1)
                {
                    m_externalLinkedLines.Add(l);
                    m_externalPoints.Add(pe);
                }
            }

            m_moveDirection = linkedLines[0].GetVector();
            m_moveDirection.Normalize();
            if (Math.Sign(Vector.Multiply(m_moveDirection, POSITIVE)) < 0)
            {
                m_moveDirection = -m_moveDirection;
            }
            return true;
        }

        /// <summary>
        /// Projects the drag onto the slide direction: with direction (1,0), a drag of (3,4) moves
        /// the group by (3,0).
        /// </summary>
        internal void UpdateSlide(Point point)
        {
            Vector v = point - InitialPoint;
            this.Update(m_moveDirection *
                    Vector.Multiply(v, m_moveDirection)
                );
        }

        internal void UpdateMove(Point point)
        {
            this.Update(point - InitialPoint);
        }

        /// <summary>
        /// Uses the mean of the distinct endpoints, snapped to the grid, as the drag reference.
        /// </summary>
        internal void SetInitialAsCenter(double gridSize)
        {
            InitialPoint = this.Center();
            InitialPoint = GeometricTools.GridPoint(InitialPoint, gridSize);
        }

        /// <summary>
        /// Stores the move and gives it to each line as its offset; the lines' own points are not
        /// changed here.
        /// </summary>
        internal void Update(Vector move)
        {
            Move = move;
            foreach (PopupTempLine l in Lines)
            {
                l.Offset = move;
            }
        }

        /// <summary>
        /// A slide is valid only when three tests pass in turn. At least one external point,
        /// shifted by Move, must still lie on its linked line. No unselected line outside the
        /// linked ones may intersect or overlap a temporary line. All endpoints must stay inside
        /// the popup. Each failed test sets Invalid and returns at once.
        /// </summary>
        internal void UpdateSlideValidity(List<PopupLine> popupLines, Size popupSize)
        {
            Invalid = false;
            bool crossLink = false;
            // With no external links this loop finds nothing, and the slide is invalid.
            for (int i = 0; i < m_externalLinkedLines.Count; ++i)
            {
                double u;
                if (m_externalLinkedLines[i].Contains(m_externalPoints[i]+Move, out u, false))
                {
                    crossLink = true;
                    break;
                }
            }
            if (!crossLink)
            {
                Invalid = true;
                return;
            }

            foreach (PopupLine l in popupLines)
            {
                if (!l.IsSelected && !m_linkedLines.Contains(l))
                {
                    foreach (PopupTempLine t in Lines)
                    {
                        double u;
                        if (l.Intersects(t, out u, true) ||
                            l.IncludesPartially(t, true) ||
                            l.Includes(t, true))
                        {
                            Invalid = true;
                            return;
                        }
                    }
                }
            }
            UpdateMoveValidity(popupSize);
        }

        /// <summary>
        /// Clears the flag first, then sets it at the first line with an endpoint outside the popup
        /// size.
        /// </summary>
        internal void UpdateMoveValidity(Size popupSize)
        {
            Invalid = false;
            foreach (PopupTempLine l in Lines)
            {
                if (GeometricTools.IsPointOut(l.P1, popupSize, true) ||
                    GeometricTools.IsPointOut(l.P2, popupSize, true))
                {
                    Invalid = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Reflects every endpoint across the horizontal line halfway between the group's lowest
        /// and highest Y: with Y from 10 to 30 the middle is 20, and a point at Y 12 moves by 16 to
        /// Y 28.
        /// </summary>
        internal void VerticalMirror()
        {
            double maxY = double.MinValue;
            double minY = double.MaxValue;
            foreach (PopupTempLine l in Lines)
            {
                maxY = Math.Max(maxY, l.MaxY);
                minY = Math.Min(minY, l.MinY);
            }
            double middleY = minY + (maxY - minY) / 2;
            foreach (PopupTempLine l in Lines)
            {
                l.MoveP1(new Vector(0, (middleY-l.P1.Y)*2));
                l.MoveP2(new Vector(0, (middleY - l.P2.Y) * 2));
            }
        }

        /// <summary>
        /// Same reflection along X, across the vertical line halfway between the smallest and
        /// largest X.
        /// </summary>
        internal void HorizontalMirror()
        {
            double maxX = double.MinValue;
            double minX = double.MaxValue;
            foreach (PopupTempLine l in Lines)
            {
                maxX = Math.Max(maxX, l.MaxX);
                minX = Math.Min(minX, l.MinX);
            }
            double middleX = minX + (maxX - minX) / 2;
            foreach (PopupTempLine l in Lines)
            {
                l.MoveP1(new Vector((middleX - l.P1.X) * 2, 0));
                l.MoveP2(new Vector((middleX - l.P2.X) * 2, 0));
            }
        }

        /// <summary>
        /// Appends the other group's line objects themselves, so both groups then hold the same
        /// lines.
        /// </summary>
        internal void AddTempLines(PopupTempLines tempLines)
        {
            foreach(PopupTempLine l in tempLines.Lines)
            {
                Lines.Add(l);
            }
        }

        /// <summary>
        /// Mean of the distinct endpoints, so lines (0,0)-(10,0) and (10,0)-(10,10) give (20/3,
        /// 10/3); with no lines both coordinates are 0 divided by 0, which is NaN.
        /// </summary>
        internal Point Center()
        {
            Point center = new Point(0, 0);

            List<Point> points = LinePoints();
            
            foreach (Point p in points)
            {
                center.X += p.X;
                center.Y += p.Y;
            }
            center.X /= points.Count;
            center.Y /= points.Count;
            return center;
        }

        /// <summary>
        /// Resets use counts and drops lines with a dangling end. It then calls GetPolygon until
        /// GetPolygon finds no starting line, keeping each closed polygon and skipping the dead-end
        /// walks, which return null.
        /// </summary>
        internal List<PopupPolygon> GetClosedPolygons()
        {
            foreach (PopupTempLine l in Lines)
            {
                l.ResetUseCount();
            }
            this.SetUnconnectedLinesUnusable();
            List<PopupLine> lines = new List<PopupLine>();
            foreach (PopupTempLine l in Lines)
            { 
                if (l.IsUsable)
                {
                    lines.Add(l);
                }
            }
            List<PopupPolygon> polygons = new List<PopupPolygon>();
            while (true)
            {
                bool valid = GetPolygon(lines, out PopupPolygon polygon);
                if (!valid)
                {
                    break;
                }
                if (polygon != null)
                {
                    polygons.Add(polygon);
                }
            }
            return polygons;
        }

        /// <summary>
        /// A point that appears as an endpoint of only one line is a dangling end, and a line
        /// touching one cannot close a polygon.
        /// </summary>
        private void SetUnconnectedLinesUnusable()
        {
            List<Point> allPoints = new List<Point>();
            foreach (PopupTempLine l in Lines)
            {
                allPoints.Add(l.P1);
                allPoints.Add(l.P2);
            }

            Dictionary<Point, int> occurrences = new Dictionary<Point, int>();

            foreach (Point p in allPoints)
            {
                if (occurrences.ContainsKey(p))
                {
                    ++occurrences[p];
                }
                else
                {
                    occurrences[p] = 1;
                }
            }

            allPoints.Clear();
            foreach (Point p in occurrences.Keys.ToList())
            {
                if (occurrences[p] == 1)
                {
                    allPoints.Add(p);
                }
            }
            foreach (PopupTempLine l in Lines)
            {
                if (allPoints.IndexOf(l.P1) > -1 || allPoints.IndexOf(l.P2) > -1)
                {
                    l.SetUnusable();
                }
            }
        }

        /// <summary>
        /// Walks from the first usable line along shared endpoints. At each point it takes, among
        /// usable lines other than the one just followed, the one with the smallest Angle to that
        /// line. The walk ends on returning to the first point while the list holds more than two
        /// lines. At a dead end the last line is made unusable and true is returned with a null
        /// polygon, so the caller tries again; false is returned only when FindFirstLine finds no
        /// line.
        /// </summary>
        internal bool GetPolygon(List<PopupLine> lines, out PopupPolygon polygon)
        {
            polygon = null;

            PopupLine firstLine = Popup.FindFirstLine(lines);
            if (firstLine == null)
            {
                return false;
            }
            firstLine.Use();
            Point firstPoint = firstLine.FirstLineFirstPoint();
            polygon = new PopupPolygon();
            PopupTempLine ptl = (PopupTempLine)firstLine;
            // Each polygon point carries the action of the line that leaves it.
            polygon.AddPoint(firstPoint, ptl.Action);

            Point currentPoint = firstLine.OtherPoint(firstPoint);
            PopupLine startline = firstLine;
            bool exit = false;
            while(!exit)
            {
                PopupLine closest = null;
                foreach (PopupLine l in lines)
                {
                    if (l.IsUsable &&
                        l != startline &&
                        l.IsExtremity(currentPoint))
                    {
                        if (closest == null)
                        {
                            closest = l;
                        }
                        else if (GeometricTools.Angle(currentPoint, startline.OtherPoint(currentPoint), l.OtherPoint(currentPoint)) <
                            GeometricTools.Angle(currentPoint, startline.OtherPoint(currentPoint), closest.OtherPoint(currentPoint)))
                        {
                            closest = l;
                        }
                    }
                }
                if (closest == null)
                {
                    startline.SetUnusable();
                    polygon = null;
                    return true;
                }
                ptl = (PopupTempLine)closest;
                polygon.AddPoint(currentPoint, ptl.Action);
                closest.Use();
                startline = closest;
                currentPoint = closest.OtherPoint(currentPoint);
                exit = currentPoint == firstPoint && lines.Count > 2;
            }
            return true;
        }
    }
}
