/*
 * Builds the four-corner side panel that a fold raises from a polygon, starting as a zero-area
 * quad on the fold line in the X=0 plane and growing as its far edge is pushed along m_translate.
 * The constructor sets the panel's normal, its push direction and a rotation about the fold edge.
 * UpdateTransform and Extend move corners while keeping mesh positions in step with m_points.
 */
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    internal class PaperTempSidePolygon : PaperTempPolygon
    {
        /// <summary>
        /// Two triangles, 0-1-2 and 0-2-3, cover the four corners.
        /// </summary>
        private static readonly int[] TRIANGLES = { 0, 1, 2, 0, 2, 3 };
        internal override double Width { get
            {
                return m_points[1].Z - m_points[0].Z;
            }
        }

        public PaperTempSidePolygon(PaperPolygon polygon,PaperFold fold, PopupTempLine line)
        {
            Initialize();
            m_mesh = new MeshGeometry3D();
            // 2D X maps to Z and 2D Y to Y, so corners 0 and 3 start at line.P2 and corners 1 and
            // 2 at line.P1, leaving the quad flat until its far edge moves.
            line.SortPoints();
            Point3D p1 = new Point3D(0, line.P2.Y, line.P2.X);
            m_points.Add(p1);
            UpdateBoundaries(p1);
            AddMeshPoint(p1);
            Point3D p2 = new Point3D(0, line.P1.Y, line.P1.X);
            m_points.Add(p2);
            UpdateBoundaries(p2);
            AddMeshPoint(p2);
            Point3D p3 = new Point3D(0, line.P1.Y, line.P1.X);
            m_points.Add(p3);
            UpdateBoundaries(p3);
            AddMeshPoint(p3);
            Point3D p4 = new Point3D(0, line.P2.Y, line.P2.X);
            m_points.Add(p4);
            UpdateBoundaries(p4);
            AddMeshPoint(p4);
            foreach (int index in TRIANGLES)
            {
                m_mesh.TriangleIndices.Add(index);
            }
            
            AddTransform(polygon.GetTransform());
            m_normal = fold.OtherPolygon(polygon).Normal;

            Vector3D axis = m_points[1] - m_points[0];
            int rotationSign = fold.RotationSign(polygon);
            // Unit direction perpendicular to both the fold edge and the polygon normal, flipped
            // by the fold's rotation sign.
            m_translate = Vector3D.CrossProduct(axis, polygon.Normal) * rotationSign;
            m_translate.Normalize();
            // Rotates about the fold edge through corner 0 by the angle between the two polygons'
            // normals, in degrees as Vector3D.AngleBetween returns it.
            AxisAngleRotation3D axisAngle = new AxisAngleRotation3D(axis,  (fold.TempSideRotationSign(polygon)) * (Vector3D.AngleBetween(fold.OtherPolygon(polygon).Normal, polygon.Normal)));
            m_tempTransform = new RotateTransform3D(axisAngle, m_points[0]);
        }

        private void AddMeshPoint(Point3D point)
        {
            m_mesh.Positions.Add(point);
            m_mesh.Normals.Add(m_normal);
        }

        /// <summary>
        /// Moves only corners 2 and 3; corners 0 and 1 and the boundaries stay unchanged.
        /// </summary>
        internal override void UpdateTransform(double offset)
        {
            m_points[2] = m_points[1] + (m_translate * offset);
            m_mesh.Positions[2] = m_mesh.Positions[1] + (m_translate * offset);
            m_points[3] = m_points[0] + (m_translate * offset);
            m_mesh.Positions[3] = m_mesh.Positions[0] + (m_translate * offset);
        }

        internal override void Extend(double depth,double width)
        {
            // Sets the edge length along Extension first, because corners 2 and 3 are then placed
            // from corners 1 and 0.
            m_points[1] = m_points[0] + (Extension * width);
            UpdateBoundaries(m_points[1]);
            m_mesh.Positions[1] = m_mesh.Positions[0] + (Extension * width);
            m_points[2] = m_points[1] + (m_translate * depth);
            UpdateBoundaries(m_points[2]);
            m_mesh.Positions[2] = m_mesh.Positions[1] + (m_translate * depth);
            m_points[3] = m_points[0] + (m_translate * depth);
            UpdateBoundaries(m_points[3]);
            m_mesh.Positions[3] = m_mesh.Positions[0] + (m_translate * depth);
        }

        internal override PopupPolygon GetPopupPolygon()
        {
            // Leaves the points in untransformed coordinates after it returns.
            RemoveTempChanges();
            return base.GetPopupPolygon();
        }
    }
}
