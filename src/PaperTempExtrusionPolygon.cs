/*
 * Temporary polygon built from a 2D popup polygon. Each 2D point (X, Y) becomes (0, Y, X), and the
 * outline gets PaperLine edges. A mesh is made at X=0 and then moved by a copy of the source paper
 * polygon's transforms. The fold supplies the translation direction and offset sign, and Extend
 * later stretches the shape and sets the translation depth.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    internal class PaperTempExtrusionPolygon : PaperTempFrontPolygon
    {
        public PaperTempExtrusionPolygon(PaperBasePolygon paperPolygon, PaperFold fold, PopupTempPolygon popupPolygon) //X = !! Z, Y = Y
        {
            Initialize();
            // Walks the chain of lines: each stored point is the start of a line, and the next is
            // that line's other end, so the lines must link end to end.
            var point = popupPolygon.Lines[0].FirstLineFirstPoint();
            
            foreach (var line in popupPolygon.Lines)
            {
                var p = new Point3D(0, point.Y, point.X);
                m_points.Add(p);
                UpdateBoundaries(p);
                // One zero UV per point, so PointArray can index m_uvPoints during CreateMesh.
                m_uvPoints.Add(new Point());
                point = line.OtherPoint(point);
            }

            FinalizeConstruction(paperPolygon, fold);
        }

        public PaperTempExtrusionPolygon(PaperBasePolygon paperPolygon, PaperFold fold, PopupPolygon popupPolygon) //X = !! Z, Y = Y
        {
            Initialize();

            foreach (var point in popupPolygon.Points)
            {
                var p = new Point3D(0, point.Y, point.X);
                m_points.Add(p);
                UpdateBoundaries(p);
                m_uvPoints.Add(new Point());
            }

            FinalizeConstruction(paperPolygon, fold);
        }

        private void FinalizeConstruction(PaperBasePolygon paperPolygon, PaperFold fold)
        {
            var lastPoint = m_points.Last();
            foreach (var point in m_points)
            {
                m_lines.Add(new PaperLine(lastPoint, point, this));
                UpdateBoundaries(point);
                lastPoint = point;
            }

            m_normal = DEFAULT_NORMAL;
            m_popupOffsetSign = fold.RotationSign(paperPolygon);

            // The mesh is built before AddTransform because CreateMesh assumes the points still
            // lie at X=0.
            CreateMesh();
            AddTransform(paperPolygon.GetTransform());

            m_translate = fold.TempMoveDirection(paperPolygon);
            m_tempTransform = new TranslateTransform3D();
        }

        internal override void Extend(double depth, double width)
        {
            // Mesh indices are looked up before the points change, since IndexOf matches positions
            // exactly; at least four points are needed. Points 1 and 2 become points 0 and 3 plus
            // Extension * width. For example, width 2 with Extension (0,0,1) sends (0,1,0) to
            // (0,1,2).
            int a = m_mesh.Positions.IndexOf(m_points[0]);
            int b = m_mesh.Positions.IndexOf(m_points[1]);
            int c = m_mesh.Positions.IndexOf(m_points[2]);
            int d = m_mesh.Positions.IndexOf(m_points[3]);

            m_points[1] = m_points[0] + Extension * width;
            UpdateBoundaries(m_points[1]);
            m_mesh.Positions[b] = m_mesh.Positions[a] + Extension * width;

            m_points[2] = m_points[3] + Extension * width;
            UpdateBoundaries(m_points[2]);
            m_mesh.Positions[c] = m_mesh.Positions[d] + Extension * width;
            UpdateTransform(depth);
        }
        internal override PopupPolygon GetPopupPolygon()
        {
            RemoveTempChanges();
            return base.GetPopupPolygon();
        }
	}
}
