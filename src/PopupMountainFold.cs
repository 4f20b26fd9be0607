/*
 * Mountain fold in the 2D pop-up model: it names its type, creates new lines of the same kind
 * through NewLine, and styles itself for screen and SVG from application settings. When drawn with
 * reverse set, or exported to SVG with LinesAtBack set, it takes the valley colour and dash
 * pattern instead of its own.
 */
using System.Xml;
using System.Windows;

namespace PopUp3D
{
	class PopupMountainFold : PopupFold
	{
		public PopupMountainFold() : base() {}

		//---------------------------------------------------------------------

		public PopupMountainFold(Point p1, Point p2) : base(p1, p2) {}

		//---------------------------------------------------------------------

		public PopupMountainFold(PopupMountainFold fold, System.Collections.Generic.List<PopupPoint> points) : base(fold, points) {}

		//---------------------------------------------------------------------

		public PopupMountainFold(PopupLine line) : base(line) {}

		//---------------------------------------------------------------------

		public override string Type()
		{
			return "Mountain";
		}

		//---------------------------------------------------------------------

		internal override System.Drawing.Pen GetPen(int width, bool reverse = false)
		{
			System.Drawing.Pen p = base.GetPen(width, reverse);

			if (reverse)
			{
				// An empty dash-pattern setting leaves the base pen's dash style unchanged and
				// sets only the colour.
				p.Color = Properties.Settings.Default.ValleyColor;

				if (Properties.Settings.Default.ValleyDashPattern.Length > 0)
				{
					p.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
					// Split() with no arguments splits on whitespace, so "4 2" gives dashes of 4
					// and 2; a non-numeric entry makes float.Parse throw FormatException.
					p.DashPattern = System.Array.ConvertAll(Properties.Settings.Default.ValleyDashPattern.Split(), s => float.Parse(s));
				}
			}

			else
			{
				// The normal view takes the mountain settings, with the same empty-pattern rule as
				// the reverse branch.
				p.Color = Properties.Settings.Default.MountainColor;

				if (Properties.Settings.Default.MountainDashPattern.Length > 0)
				{
					p.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
					p.DashPattern = System.Array.ConvertAll(Properties.Settings.Default.MountainDashPattern.Split(), s => float.Parse(s));
				}


			}

			return p;
		}

		//--------------------------------------------------------------------

		internal override PopupLine NewLine(Point p1, Point p2)
		{
			// New lines built from two points stay mountain folds instead of becoming plain lines.
			return new PopupMountainFold(p1, p2);
		}

		//---------------------------------------------------------------------

		internal override XmlNode GetSvgNode(XmlDocument svgDoc, int id)
		{
			XmlNode edge = base.GetSvgNode(svgDoc, id);
			// This expects the base SVG node to already carry a style attribute, and appends the
			// stroke and dash settings to it.
			XmlAttribute att = (XmlAttribute)edge.Attributes.GetNamedItem("style");
			// With LinesAtBack set, colour and dash pattern are the valley ones, as GetPen's reverse.
			att.Value += GetSvgLineStyle(Properties.Settings.Default.LinesAtBack ? Properties.Settings.Default.ValleyColor :
																					Properties.Settings.Default.MountainColor,
																					Properties.Settings.Default.LineWidth);
			att.Value += ";"+GetSvgDash(Properties.Settings.Default.LinesAtBack ? Properties.Settings.Default.ValleyDashPattern :
																				  Properties.Settings.Default.MountainDashPattern);

			return edge;
		}
	}
}
