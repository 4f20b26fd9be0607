/*
 * Valley fold line of the popup. It differs from the base fold in its type name, in its colour and
 * dash pattern on screen and in SVG, and in making new lines of its own kind. When drawn reversed,
 * or written with lines at the back, it takes the mountain colour and dash pattern instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Xml;

using Drawing = System.Drawing;
using Windows = System.Windows;

namespace PopUp3D
{
    class PopupValleyFold : PopupFold
    {
        public PopupValleyFold()
            : base()
        {
        }

        public PopupValleyFold(Windows.Point p1, Windows.Point p2)
            : base(p1, p2)
        {
        }

        public PopupValleyFold(PopupValleyFold fold,
            System.Collections.Generic.List<PopupPoint> points)
            : base(fold, points)
        {
        }

        public PopupValleyFold(PopupLine line)
            : base(line)
        {
        }

        public override string Type()
        {
            return "Valley";
        }

        internal override Drawing.Pen GetPen(int width, bool reverse = false)
        {
            Drawing.Pen pen = base.GetPen(width, reverse);
            if (reverse)
            {
                pen.Color = Properties.Settings.Default.MountainColor;
                if (Properties.Settings.Default.MountainDashPattern.Length > 0)
                {
                    pen.DashStyle = DashStyle.Custom;
                    // The setting is split on whitespace and each part parsed, so "4 2" gives
                    // dashes of 4 and gaps of 2.
                    pen.DashPattern = Array.ConvertAll(
                        Properties.Settings.Default.MountainDashPattern.Split(),
                        s => float.Parse(s));
                }
            }
            else
            {
                pen.Color = Properties.Settings.Default.ValleyColor;
                if (Properties.Settings.Default.ValleyDashPattern.Length > 0)
                {
                    pen.DashStyle = DashStyle.Custom;
                    pen.DashPattern
                        = Array.ConvertAll(
                            Properties.Settings.Default.ValleyDashPattern.Split(),
                            s => float.Parse(s));
                }
            }
            return pen;
        }

        /// <summary>
        /// Creates a valley fold between the two points, so NewLine on this fold yields a line of
        /// the same kind.
        /// </summary>
        internal override PopupLine NewLine(Windows.Point p1, Windows.Point p2)
        {
            return new PopupValleyFold(p1, p2);
        }

        /// <summary>
        /// Appends stroke colour, width and dash to the style attribute already on the base node.
        /// </summary>
        internal override XmlNode GetSvgNode(XmlDocument svgDoc, int id)
        {
            XmlNode xmlNode = base.GetSvgNode(svgDoc, id);
            XmlAttribute xAttr = xmlNode.Attributes.GetNamedItem("style") as XmlAttribute;
            // With lines drawn at the back the valley is written in mountain colour and dash
            // pattern, as GetPen's reverse.
            xAttr.Value += GetSvgLineStyle(
                Properties.Settings.Default.LinesAtBack
                    ? Properties.Settings.Default.MountainColor
                    : Properties.Settings.Default.ValleyColor,
                Properties.Settings.Default.LineWidth
            );
            xAttr.Value += ";" + GetSvgDash(
                Properties.Settings.Default.LinesAtBack
                    ? Properties.Settings.Default.MountainDashPattern
                    : Properties.Settings.Default.ValleyDashPattern);
            return xmlNode;
        }
    }
}
