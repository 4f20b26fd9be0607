/*
 * Mountain fold: reports the type name "Mountain" and a polygon layout sign of 1, adding nothing
 * else to PaperFold.
 */
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    internal class PaperMountainFold : PaperFold
    {
        public PaperMountainFold(Point3D p1, Point3D p2, PaperBasePolygon polygon) : base(p1, p2, polygon)
        {}

        internal override string GetFoldType() => "Mountain";

        internal override int PolygonsLayoutSign() => 1;
    }
}
