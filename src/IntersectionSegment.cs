using System.Windows.Media.Media3D;

namespace PopUp3D
{
    /// <summary>
    /// A segment where two polygon planes cross, carrying the normal of the other polygon so points
    /// can be masked by which side they lie on.
    /// </summary>
    internal class IntersectionSegment : Segment
    {
		public static readonly Point3D NO_POINT_3D = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
		internal Vector3D Out { get; private set; }
		
		public IntersectionSegment(Point3D p1, Point3D p2, Vector3D outVector) : base(p1, p2) => Out = outVector;

        internal override Point3D MaskedPoint(Point3D p1, Point3D p2)
        {
			var v = p1 - P1;
			var outProduct = Vector3D.DotProduct(v, Out);
			// Points within EPSILON of the plane through P1 along Out count as on the boundary and
			// get NO_POINT_3D, neither p1 nor p2.
			if (outProduct < -GeometricTools.EPSILON)
				return p1;
			if (outProduct > GeometricTools.EPSILON)
				return p2;
			return NO_POINT_3D;
		}

		public override string ToString() => $"{base.ToString()} {Out.ToString()}";	
    }
}
