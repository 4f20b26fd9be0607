/*
 * Valley fold line, identified by the name "Valley" and a polygon layout sign of -1.
 */
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    class PaperValleyFold : PaperFold
    {
        public PaperValleyFold(Point3D p1, Point3D p2, PaperBasePolygon polygon)
                             : base(p1,p2, polygon)
        {
        }

        internal override string GetFoldType()
        {
            return "Valley";
        }

        internal override int PolygonsLayoutSign()
        {
            return -1;
        }
    }
}
