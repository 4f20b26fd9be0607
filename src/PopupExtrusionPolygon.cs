/*
 * Builds a 2D extrusion cut point by point, records the folds it touches, and checks the finished
 * shape in Terminate. Terminate reorders the lines and keeps only side folds that at least two
 * vertices lie on. It then sets OffsetSign from the side of the first fold the polygon sits on.
 * Finally it requires every side fold to share one type and at least one edge to be parallel to
 * them, throwing ArgumentException with a resource message if either check fails. The parallel
 * check fills ParallelLines, and edges that have other outline geometry beyond them are then
 * removed from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PopUp3D
{
	class PopupExtrusionPolygon : PopupTempPolygon
	{
		/// <summary>
		/// A tiny step in -Y from the fold's midpoint, so the inside test lands just beside the
		/// fold instead of exactly on it.
		/// </summary>
		private static readonly Vector FOLD_TEST_OFFSET =   new Vector(0, -0.000001);

		internal List<PopupFold> SideFolds { get; private set; }
		internal List<PopupTempLine> ParallelLines { get; private set; }

		public PopupExtrusionPolygon(Point p) : base(p)
		{
			ParallelLines = new List<PopupTempLine>();
			SideFolds = new List<PopupFold>();
		}

		public PopupExtrusionPolygon(List<Point> points, PopupFold sideFold) : base(points)
		{
			ParallelLines = new List<PopupTempLine>();
			SideFolds = new List<PopupFold> { sideFold };
		}

		//---------------------------------------------------------------------

		internal bool AddPoint(Point p, PopupFold hitFold)
		{
			// Once the last line is marked Invalid, no further points are accepted and the hit
			// fold is not recorded.
			if (Lines.Last().Invalid)
				return false;

			if (hitFold != null && !SideFolds.Contains(hitFold))
				SideFolds.Add(hitFold);

			return AddPoint(p);
		}

		//---------------------------------------------------------------------

		internal void Terminate()
		{
			ReorderLines();

			if (SideFolds.Count > 1)
			{
				// i advances only when a fold is kept, because RemoveAt shifts the next fold into
				// slot i.
				for (int i = 0; i < SideFolds.Count;)
				{
					int intersectionPoints = 0;

					foreach (Point p in Points)
					{
						if (SideFolds[i].Contains(p, out double t, false))
							intersectionPoints++;

						// Two hits are enough, so the vertex scan stops early.
						if (intersectionPoints > 1)
							break;
					}

					if (intersectionPoints < 2)
						SideFolds.RemoveAt(i);

					else
						i++;
				}
			}

			CheckSideFoldPosition();

			if (SideFolds.Count > 0)
			{
				if (SideFolds.Count > 1)
				{
					PopupFold firstFold = SideFolds[0];

					// Every fold is compared with the first; for example, one mountain fold and
					// one valley fold raise PolygonCutDoubleFoldError.
					for (int i = 1; i < SideFolds.Count; i++)
						if (firstFold.Type() != SideFolds[i].Type())
							throw new ArgumentException(Properties.Resources.PolygonCutDoubleFoldError);
				}

				if (!CheckParallelAndSidelLines())
					throw new ArgumentException(Properties.Resources.PolygonCutNoParallelLine);

				RemoveInternalFolds();

				foreach (PopupFold fold in SideFolds)
					fold.SortPoints();
			}
		}

		//---------------------------------------------------------------------

		internal void CheckFullFoldInclusion(PopupFold fold)
		{
			foreach (PopupTempLine l in Lines)
				if (l.Includes(fold, false))
					throw new ArgumentException(Properties.Resources.ExtrusionOverFullFoldError);
		}

		//---------------------------------------------------------------------

		internal void CheckSideFoldPosition()
		{
			if (SideFolds.Count > 0)
			{
				Point p = SideFolds[0].Middle() + FOLD_TEST_OFFSET;
				bool isOutside = !Contains(p, true);
				// Gives -1 when the test point lies inside the polygon and the first fold is a
				// mountain or valley fold, and 1 otherwise.
				OffsetSign = (!isOutside && SideFolds[0] is PopupMountainFold) ||
							 (!isOutside && SideFolds[0] is PopupValleyFold) ? -1 : 1;
			}
		}

		//---------------------------------------------------------------------

		internal bool CheckParallelAndSidelLines()
		{
			foreach (PopupTempLine l in Lines)
			{
				bool intersects = false;

				foreach (PopupFold f in SideFolds)
				{
					// An edge that overlaps any side fold, whichever one includes the other, is a
					// side edge and is never counted as parallel.
					if (f.IncludesPartially(l, false) || l.IncludesPartially(f, false))
					{
						intersects = true;
						break;
					}
				}

				// Parallelism is tested only against the first side fold, so SideFolds must not be
				// empty here.
				if (!intersects && SideFolds[0].IsParallel(l))
					ParallelLines.Add(l);
			}

			return ParallelLines.Count > 0;
		}

		//---------------------------------------------------------------------

		private void RemoveInternalFolds()
		{
			List<PopupTempLine> linesToRemove = new List<PopupTempLine>();
			// Only the first fold's P1.Y serves as the reference height for every parallel edge.
			double foldY = SideFolds[0].P1.Y;

			foreach (PopupTempLine ext in ParallelLines)
			{
				double extY = ext.P1.Y;

				foreach (PopupTempLine l in Lines)
				{
					if (l != ext)
					{
						// For an edge above the fold height, the edge is dropped when another line
						// rises above it within its X span or spans it fully above it; edges below
						// use the same test downward. For example, with the fold at Y=0 and an
						// edge at Y=2 from X=1 to X=5, a line ending at (3,4) removes it. An edge
						// exactly at the fold height is always kept.
						if (extY > foldY)
						{
							if ((l.P1.Y > extY && l.P1.X > ext.MinX && l.P1.X < ext.MaxX) ||
								(l.P2.Y > extY && l.P2.X > ext.MinX && l.P2.X < ext.MaxX) ||
								(l.P1.Y > extY && l.P2.Y > extY && l.MinX <= ext.MinX && l.MaxX >= ext.MaxX))
							{
								linesToRemove.Add(ext);
								break;
							}
						}

						else if (extY < foldY)
						{
							if ((l.P1.Y < extY && l.P1.X > ext.MinX && l.P1.X < ext.MaxX) ||
								(l.P2.Y < extY && l.P2.X > ext.MinX && l.P2.X < ext.MaxX) ||
								(l.P1.Y < extY && l.P2.Y < extY && l.MinX <= ext.MinX && l.MaxX >= ext.MaxX))
							{
								linesToRemove.Add(ext);
								break;
							}
						}
					}
				}
			}

			// Removal is deferred so that ParallelLines is not modified while it is being
			// enumerated.
			foreach (PopupTempLine l in linesToRemove)
				ParallelLines.Remove(l);
		}
	}
}
