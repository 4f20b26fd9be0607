/*
 * Straight 3D segment whose ends are stored lowest-Z first. Segments are ordered by their lowest
 * Z, then Y, then X, and count as equal only when both ends match exactly.
 */
using System;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
    class Segment : IComparable<Segment>,IEquatable<Segment>
    {
        internal Point3D P1 { get; private set; }
        internal Point3D P2 { get; private set; }

        public Segment(Point3D p1,Point3D p2)
        {
            // Equal Z values put p2 first.
            if (p1.Z < p2.Z)
            {
                P1 = p1;
                P2 = p2;
            }
            else
            {
                P1 = p2;
                P2 = p1;
            }
        }

        internal double MinX
        {
            get
            {
                return Math.Min(P1.X, P2.X);
            }
        }

        internal double MinY
        {
            get
            {
                return Math.Min(P1.Y, P2.Y);
            }
        }

        internal double MinZ
        {
            get
            {
                return Math.Min(P1.Z, P2.Z);
            }
        }

        /// <summary>
        /// Uses exact coordinate equality, so any point that is not P1 returns P1.
        /// </summary>
        internal Point3D OtherPoint(Point3D point)
        {
            if (P1 == point)
            {
                return P2;
            }
            else
            {
                return P1;
            }
        }

        /// <summary>
        /// Since P1 has the lower Z, MinZ is P1.Z. Ties fall through to the smaller Y and then the
        /// smaller X; for example, two segments that both start at Z 0 are ordered by their lower
        /// Y.
        /// </summary>
        public int CompareTo(Segment other)
        {
            if (MinZ!=other.MinZ)
            {
                return Math.Sign(MinZ - other.MinZ);
            }
            if (MinY != other.MinY)
            {
                return Math.Sign(MinY - other.MinY);
            }
            if (MinX != other.MinX)
            {
                return Math.Sign(MinX - other.MinX);
            }
            return 0;
        }

        internal bool Extends(Segment s)
        {
             return GeometricTools.AlignedSegments(P1, P2, s.P2, s.P2) && s.P2 == P1;
        }

        /// <summary>
        /// Keeps P1 and takes the upper end of s.
        /// </summary>
        internal void Merge(Segment s)
        {
            P2 = s.P2;
        }

        /// <summary>
        /// Base version returns (0,0,0) whatever the arguments.
        /// </summary>
        internal virtual Point3D MaskedPoint(Point3D p1, Point3D p2)
        {
            return new Point3D();
        }

        /// <summary>
        /// Requires an exact coordinate match of both ordered ends; a null argument is unequal.
        /// </summary>
        public bool Equals(Segment other)
        {
            if (other==null)
            {
                return false;
            }
            if (other.P1 == P1 && other.P2 == P2)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return "Segment " + P1.ToString() + " " + P2.ToString();
        }
    }
}
