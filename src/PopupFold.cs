/*
 * Base for 2D pop-up fold lines. It keeps a selection flag and calls SortPoints after building
 * from two points, after loading XML and after Insert, so endpoint order stays consistent. It adds
 * a direction vector that ignores drawing order, skips intersection tests against other folds, and
 * writes SVG path data.
 */
using System;
using System.Xml;
using System.Windows;

namespace PopUp3D
{
	abstract class PopupFold : PopupLine
	{
		public bool Selected { get; set; }

		//---------------------------------------------------------------------

		public PopupFold() : base()
		{
			Selected = false;
		}

		//---------------------------------------------------------------------

		public PopupFold(Point p1, Point p2) : base(p1, p2)
		{
			Selected = false;
			// SortPoints runs after the base constructor has set P1 and P2.
			SortPoints();
		}

		//---------------------------------------------------------------------

		public PopupFold(PopupFold fold, System.Collections.Generic.List<PopupPoint> points) : base(fold, points)
		{
		}

		//---------------------------------------------------------------------

		public PopupFold(PopupLine line) : base(line)
		{
		}

		//---------------------------------------------------------------------

		public override XmlNode SaveXml(XmlDocument doc)
		{
			return base.SaveXml(doc);
		}

		//---------------------------------------------------------------------

		public override void LoadXml(XmlNode node)
		{
			base.LoadXml(node);
			// Sorting again after loading means points stored in either order end up in the same
			// order.
			SortPoints();
		}

		//---------------------------------------------------------------------

		internal override System.Drawing.Pen GetPen(int width, bool reverse = false)
		{
			return base.GetPen(width, reverse);
		}


		//---------------------------------------------------------------------

		internal Vector NormalizedVector()
		{
			Vector v = P2 - P1;
			v.Normalize();
			// The vector is reversed when X is negative so folds drawn in opposite directions give
			// the same direction vector; for example (-3,4) normalises to (-0.6,0.8) and becomes
			// (0.6,-0.8).
			if (v.X < 0) v = -v;
			return v;
		}

		//---------------------------------------------------------------------

		internal override PopupLine Insert(PopupLine l)
		{
			PopupLine popupLine =  base.Insert(l);
			// Insert can change the endpoints, so they are sorted again before the result is
			// returned.
			SortPoints();
			return popupLine;
		}

		//---------------------------------------------------------------------

		internal override bool Intersects(PopupLine l, out Point p, bool strict = true)
		{
			p = new Point();

			// A fold against another fold always reports no intersection, with p left at (0,0).
			if (l is PopupFold)
				return false;

			// This quick X-extent rejection runs before the base test, because lines whose X
			// ranges do not overlap cannot meet.
			if (l.MaxX < MinX || l.MinX > MaxX)
				return false;

			return base.Intersects(l, out p, strict);
		}

		//---------------------------------------------------------------------

		internal override XmlNode GetSvgNode(XmlDocument svgDoc, int id)
		{
			XmlNode edge = base.GetSvgNode(svgDoc, id);
			XmlAttribute att = svgDoc.CreateAttribute("d");
			// The path data starts with an SVG moveto command, which places the pen at the first
			// point.
			att.Value = "M " + GetDSvg();
			edge.Attributes.Append(att);
			return edge;
		}
	}
}
