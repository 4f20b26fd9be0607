/*
 * Sheet border line: drawn in black, never deletable and not written to SVG. It counts as unused
 * while its use count stays at its baseline of 1.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

namespace PopUp3D
{
    class PopupBorder : PopupLine
    {
        public PopupBorder()
        {
        }

        public PopupBorder(System.Windows.Point p1, System.Windows.Point p2): base(p1,p2)
        {
        }

        public PopupBorder(PopupBorder border, List<PopupPoint> points) : base(border, points)
        {
        }

        public override void ResetUseCount()
        {
            m_useCount = 1;
        }

        public override string Type()
        {
            return "Border";
        }

        internal override bool NeverUsed()
        {
            return m_useCount == 1;
        }

        internal override bool CanBeDeleted()
        {
            return false;
        }

        internal override Pen GetPen(int width, bool reverse = false)
        {
            Pen result = base.GetPen(width,false);
            result.Color = Color.Black;
            return result;
        }

        /// <summary>
        /// Splits in place: this border keeps P1 to p, and the returned border runs from p to the
        /// old P2.
        /// </summary>
        internal override PopupLine Cut(System.Windows.Point p)
        {
            System.Windows.Point p2 = P2;
            P2 = p;
            return new PopupBorder(p, p2);
        }

        internal override PopupLine NewLine(System.Windows.Point p1, System.Windows.Point p2)
        {
            return new PopupBorder(p1, p2);
        }

        /// <summary>
        /// Returns null, so borders produce no SVG node.
        /// </summary>
        internal override XmlNode GetSvgNode(XmlDocument svgDoc,int id)
        {
            return null;
        }
    }
}
