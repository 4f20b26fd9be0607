/*
 * Copies a polygon's sides and the sides of its hole polygons into temporary lines kept apart from
 * the shared line set. A line then counts as used if its extremities match any hole side, in
 * either direction, or if the base polygon check accepts it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PopUp3D
{
    class PopupMovingPolygon : PopupPolygon
    {
        // Special Attributes for a moving polygon... which can be cancelled
        internal List<PopupTempLine> SideFolds { get; private set; }
        internal List<PopupTempLine> HoleLines { get; private set; }
        
        // Constructor
        public PopupMovingPolygon(PopupPolygon polygon, List<PopupPolygon> holePolygons) : base(polygon)
        {
            // Sets the initial data for the lines
            SideFolds = new List<PopupTempLine>();
            // Starting from the last point makes side i run from point i-1 to point i, so side 0
            // closes the loop, and each side takes Actions[i].
            var previous = Points.Last();
            for (int i = 0; i < PointCount; i++)
            {
                Point p = Points[i];
                SideFolds.Add(new PopupTempLine(previous, p, Actions[i]));
                previous = p;
            }
            HoleLines = new List<PopupTempLine>();
            foreach (var hole in holePolygons)
            {
                HoleLines.AddRange(hole.GetTempLines());
            }
        }

        internal override bool Uses(PopupLine line)
        {
            foreach (var l in HoleLines)
            {
                if (line.SameExtremities(l))
                    return true;
            }
            return base.Uses(line);
        }
    }
}
