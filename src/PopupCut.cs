/*
 * Cut line whose pen and SVG style take colour, width and dash pattern from the user settings.
 * Splitting and NewLine both produce further cut lines.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace PopUp3D
{
    class PopupCut : PopupLine
    {
        public PopupCut(System.Windows.Point p1, System.Windows.Point p2) : base(p1, p2)
        {
        }

        public PopupCut()
        {
        }

        public PopupCut(PopupCut line, List<PopupPoint> points) : base(line, points)
        {
        }

        public PopupCut(PopupTempLine line) : base(line)
        {
        }

        public override string Type()
        {
            return "Cut";
        }

        internal override Pen GetPen(int width,bool reverse = false)
        {
            Pen result = base.GetPen(width,false);
            result.Color = Properties.Settings.Default.CutColor;
            // An empty setting keeps the base pen's dash style; otherwise the whitespace-separated
            // numbers are parsed with the current culture into a custom pattern.
            if (Properties.Settings.Default.CutDashPattern.Length>0)
            {
                result.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
                result.DashPattern = System.Array.ConvertAll<string, float>(Properties.Settings.Default.CutDashPattern.Split(), s => float.Parse(s));
            }
            return result;
        }

        /// <summary>
        /// Shortens this line to end at p and returns a new cut from p to the old P2.
        /// </summary>
        internal override PopupLine Cut(System.Windows.Point p)
        {
            System.Windows.Point p2 = P2;
            P2 = p;
            return new PopupCut(p, p2);
        }

        internal override PopupLine NewLine(System.Windows.Point p1, System.Windows.Point p2)
        {
            return new PopupCut(p1, p2);
        }

        /// <summary>
        /// Relies on the base node having a style attribute, to which the line style and dash
        /// settings are appended; the path data is prefixed with an SVG move command.
        /// </summary>
        internal override XmlNode GetSvgNode(XmlDocument svgDoc, int id)
        {
            XmlNode node = base.GetSvgNode(svgDoc, id);
            var dValue = svgDoc.CreateAttribute("d");
            dValue.Value = "M " + GetDSvg();
            node.Attributes.Append(dValue);
            var style = (XmlAttribute)node.Attributes.GetNamedItem("style");
            style.Value = style.Value + GetSvgLineStyle(Properties.Settings.Default.CutColor, Properties.Settings.Default.LineWidth);
            style.Value = style.Value + ";" + GetSvgDash(Properties.Settings.Default.CutDashPattern);
            return node;
        }
    }
}
