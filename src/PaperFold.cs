/*
 * Models a fold line in the 3D paper geometry that joins two polygons: this fold's own polygon and
 * the polygon of its linked line. A Top/Bottom flag decides which of them counts as the top one.
 * The top, bottom and other-polygon accessors all derive from that flag, and the rotation sign,
 * right-angle rotation and move direction build on them, so SetTop or SetBottom changes every one
 * of these results at once. Subclasses supply a fold type name and an expected layout sign, which
 * ConsistentType compares with the Z sign of the cross product of the two normals.
 */
using System;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
	abstract class PaperFold : PaperLine
	{
		public enum Position { Top, Bottom };
		/// <summary>
		/// In degrees; TempRightRotationAngle multiplies it by RotationSign, giving 90 for the top
		/// polygon and -90 for the bottom one.
		/// </summary>
		protected double RIGHT_ANGLE = 90;

		internal Position FoldPosition { get; private set; }

		//---------------------------------------------------------------------

		public PaperFold(Point3D p1, Point3D p2, PaperBasePolygon polygon) : base(p1, p2, polygon)
		{
			// Starting at Top makes the linked line's polygon the top one and this fold's own
			// polygon the bottom one.
			FoldPosition = Position.Top;
		}

		//---------------------------------------------------------------------

		internal PaperPolygon GetTopPolygon()
		{
			// LinkedLine must be set before calling this; Top returns the linked polygon, Bottom
			// returns this fold's own polygon.
			return FoldPosition == Position.Top ? (PaperPolygon)(LinkedLine.Polygon) : (PaperPolygon)Polygon;
		}

		//---------------------------------------------------------------------

		internal PaperPolygon GetBottomPolygon()
		{
			return FoldPosition == Position.Bottom ? (PaperPolygon)(LinkedLine.Polygon) : (PaperPolygon)Polygon;
		}

		//---------------------------------------------------------------------

		abstract internal string GetFoldType();

		//---------------------------------------------------------------------

		internal bool ConsistentType()
		{
			// Math.Sign yields -1, 0 or 1, so parallel normals give 0 and match only a subclass
			// whose layout sign is 0.
			return Math.Sign(Vector3D.CrossProduct(GetTopPolygon().Normal, GetBottomPolygon().Normal).Z) == PolygonsLayoutSign();
		}

		//---------------------------------------------------------------------

		abstract internal int PolygonsLayoutSign();

		//---------------------------------------------------------------------

		internal void SetBottom()
		{
			FoldPosition = Position.Bottom;
		}

		//---------------------------------------------------------------------

		internal void SetTop()
		{
			FoldPosition = Position.Top;
		}

		//---------------------------------------------------------------------

		internal RotateTransform3D CreateRotateTransform(double angle)
		{
			// The angle is negated before the rotation, which turns about this fold's direction
			// vector centred on P1.
			return new RotateTransform3D(new AxisAngleRotation3D(GetVector3D(), 0 - angle), P1);
		}

		//---------------------------------------------------------------------

		public override string ToString()
		{
			return GetFoldType() + " " + base.ToString() + "\t\tPosition:" + FoldPosition.ToString() + "\n";
		}

		//---------------------------------------------------------------------

		internal PaperPolygon OtherPolygon(PaperBasePolygon polygon)
		{
			// Any polygon that is not the top one, even one not attached to this fold, gets the
			// top polygon back; the comparison is by reference.
			return polygon == GetTopPolygon() ? GetBottomPolygon() : GetTopPolygon();
		}

		//---------------------------------------------------------------------

		protected Position PolygonPosition(PaperBasePolygon polygon)
		{
			return polygon == GetTopPolygon() ? Position.Top : Position.Bottom;
		}

		//---------------------------------------------------------------------

		internal double TempRightRotationAngle(PaperBasePolygon polygon)
		{
			return RIGHT_ANGLE * RotationSign(polygon);
		}

		//---------------------------------------------------------------------

		internal Vector3D TempMoveDirection(PaperBasePolygon polygon)
		{
			// Turns the other polygon's normal by +90 degrees about the normalized fold direction
			// when the given polygon is on top, and by -90 when it is at the bottom.
			return GeometricTools.RotateVector3D(OtherPolygon(polygon).Normal, GetNormalizedVector3D(), TempRightRotationAngle(polygon));
		}

		//---------------------------------------------------------------------

		internal int RotationSign(PaperBasePolygon polygon)
		{
			return PolygonPosition(polygon) == Position.Bottom ? -1 : 1;
		}

		//---------------------------------------------------------------------

		internal int TempSideRotationSign(PaperBasePolygon polygon)
		{
			// Returns 1 for the bottom side of a valley fold or the top side of a mountain fold,
			// and -1 otherwise, including for any other subclass.
			return (PolygonPosition(polygon) == Position.Bottom && this is PaperValleyFold) ||
				   (PolygonPosition(polygon) == Position.Top && this is PaperMountainFold)? 1 : -1;
		}

		//---------------------------------------------------------------------

		internal double PolygonsAngle()
		{
			// Vector3D.AngleBetween gives an unsigned angle in degrees from 0 to 180, so it cannot
			// tell which side the fold bends to.
			return Vector3D.AngleBetween(Polygon.Normal, OtherPolygon(Polygon).Normal);
		}

		//---------------------------------------------------------------------

		internal bool IsConsistent(PaperFold fold)
		{
			// Folds of the same type always agree; mixed types agree only if their dihedral angles
			// differ by under ANGLE_EPSILON degrees.
			return GetFoldType() == fold.GetFoldType() || Math.Abs(PolygonsAngle() - fold.PolygonsAngle()) < GeometricTools.ANGLE_EPSILON;
		}

		//---------------------------------------------------------------------

		internal bool IsValid
		{
			// Valid when this fold and its linked line share both endpoints in either order,
			// compared with GeometricTools.SamePoints.
			get { return (GeometricTools.SamePoints(P1, LinkedLine.P1) && GeometricTools.SamePoints(P2, LinkedLine.P2)) ||
						 (GeometricTools.SamePoints(P1, LinkedLine.P2) && GeometricTools.SamePoints(P2, LinkedLine.P1)); }
		}
	}
}
