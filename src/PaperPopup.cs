using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PopUp3D
{
	/// <summary>
	/// A <see cref="PaperPopup"/> is a ressemblance of a <see cref="Popup"/> for 3D manipulation.
	/// </summary>
	/// <remarks>
	/// There are three levels of processing:
	/// <list type="number">
	/// 	<item><see cref="Popup"/>: basic file representation</item>
	/// 	<item><see cref="PaperPopup"/>: Ressemblance to the actual 3D paper</item>
	/// 	<item><see cref="PanelPopup3D"/>: Display of the 3D paper</item>
	/// </list>
	/// A <see cref="PaperPopup"/> is composed of one or more <see cref="PaperPolygon"/>. On the screen,
	/// all polygons belong to a single <see cref="ModelVisual3D"/>.
	/// </remarks>
	class PaperPopup
	{
		/// <summary>
		/// Sentinel returned by GetHitPoint3D when the ray hits no paper; callers compare against
		/// it, so it must stay a value no real model coordinate can take.
		/// </summary>
		public static readonly Point3D NO_POINT_3D = new Point3D(double.MinValue, double.MinValue, double.MinValue);
		/// <summary>
		/// used when no popup found but 3d point found: this means that the point is on a hole
		/// </summary>
		public static readonly Point NO_POINT = new Point(double.MinValue, double.MinValue);
		/// <summary>
		/// Alpha of the temporary tool materials, so the paper stays visible through previews.
		/// </summary>
		public static readonly byte ALPHA = 150;

		/// <summary>
		/// This minimum difference is required between 2 polygons'normals for them to be joinable
		/// </summary>
		/// <remarks>
		/// About 20 degrees
		/// <para>I also tried Vector.AngleBetween that only computes the smaller angle between 2 vectors</para>
		/// </remarks>
		public static readonly double MIN_JOINING_ANGLE = Math.PI / 9;

		private List<PaperPolygon> m_polygons;
		private ModelVisual3D m_paperVisual3d;
		private DiffuseMaterial m_material;
		private AmbientLight m_light;
		private Dictionary<Model3D, PaperPolygon> m_models;
		private RayMeshGeometry3DHitTestResult m_hitTestResult;
		private Vector3D m_modelOffset;
		private double m_previousBoxWidth;
		private ModelVisual3D m_tempVisual3d;
		private List<PaperTempPolygon> m_tempPolygons;
		private DiffuseMaterial m_tempMaterial;
		private DiffuseMaterial m_invalidTempMaterial;

		/// <value>
		/// Fold related to a box temporary creation
		/// </value>
		/// <remarks>
		/// Initialized only during a mouse down / mouse up event. Global to reduce parameter passing.
		/// </remarks>
		internal PaperFold BoxFold { get; private set; }

		/// <value>
		/// Is the a folding impossible for current hit polygon
		/// </value>
		/// <remarks>
		/// Minimal hitting 3D tolerance may lead to impossible fold.
		/// </remarks>
		internal bool InvalidFolding { get; private set; }

		/// <value>
		/// True if the temporary object is valid
		/// </value>
		internal bool TempValid { get; private set; }


		/// <value>
		/// The number of temporary polygons currently created
		/// </value>
		internal int TempPolygonCount { get { return m_tempPolygons.Count; } }

		/// <value>
		/// Folds with an inverted type in contrast with an adjacent polygon (valley folds are colored in red on the screen but should be blue)
		/// </value>
		internal List<PaperFold> InvertedFolds { get; private set; }

		/// <value>
		/// Lines resulting from an invalid folding, for which we have no 3D solution
		/// </value>
		/// <remarks>
		/// InvalidFolds will contain at least 2 elements in case of invalid folding. There will be 2 excatly in the case of
		/// first popup szenario.
		/// </remarks>
		internal List<PopupTempLine> CommonHoleCuts { get; private set; }

		/// <value>
		/// The polygon hit by last hit test
		/// </value>
		internal PaperPolygon HitPolygon { get; private set; }

		/// <value>
		/// The fold hit by last hit test
		/// </value>
		internal PaperFold HitFold { get; private set; }

		/// <value>
		/// The hit polygon is moveable (at least one of his folding angle is inferior to 180)
		/// </value>
		public bool MoveableHit
		{
			get
			{
				if (HitPolygon == null)
				{
					return false;
				}
				return HitPolygon.Moveable;
			}
		}

		/// <summary>
		/// Builds the empty paper visual and the separate temporary visual and adds both to the
		/// view; polygons are only created later by CreatePaperPopup.
		/// </summary>
		public PaperPopup(Popup popup, Viewport3D view)
		{
			m_polygons = new List<PaperPolygon>();
			InvertedFolds = new List<PaperFold>();
			InvalidFolding = false;
			m_models = new Dictionary<Model3D, PaperPolygon>();
			m_material = new DiffuseMaterial(popup.GetImageBrush());
			m_light = new AmbientLight(Colors.White);
			m_paperVisual3d = new ModelVisual3D();
			m_paperVisual3d.Content = CreateModel3DGroup();
			view.Children.Add(m_paperVisual3d);
			TempValid = true;
			BoxFold = null;
			m_previousBoxWidth = 0;

			// temp elements
			m_tempPolygons = new List<PaperTempPolygon>();
			CreateTempMaterials();
			m_tempVisual3d = new ModelVisual3D();
			CreateTempVisual3D();
			view.Children.Add(m_tempVisual3d);
		}

		public void Reset()
		{
			m_polygons.Clear();
		}

		/// <summary>
		/// Rebuilds all polygons from the popup's lines, optionally folds them, then replaces the
		/// displayed model. On any exception the display is reset to the polygons built so far and
		/// the exception is rethrown, so a later call can retry from a consistent view.
		/// </summary>
		public void CreatePaperPopup(Popup popup, bool fold = true)
		{
			try
			{
				Reset();
				// The model's depth: a sheet point (x, y) stands at (0, y, x).
				Plane3D.MaxZ = popup.Size.Width;
				popup.ResetLineCount();
				popup.ResetLineValidity();
				InvertedFolds.Clear();
				List<PopupLine> polygonSideLines = new List<PopupLine>();
				// Each call fills polygonSideLines with the next closed outline; a plain hole (not
				// invertable) is skipped entirely.
				while (popup.GetPolygonLines(polygonSideLines, out PopupLine.LineType lineType, out bool hole, out bool invertable))
				{
					if (polygonSideLines.Count > 0)
					{
						// An invertable outline is registered as a hole of its container; when it
						// is not itself a hole it is also kept as a polygon of its own.
						if (!hole || invertable)
						{
							PaperPolygon polygon = new PaperPolygon(polygonSideLines, popup.Size, this, lineType, invertable);
							if (invertable)
							{
								// The container must already be in m_polygons, so a hole is only
								// attached if its container outline was read before it.
								AddHole(polygon);
								if (!hole)
								{
									// the polygon material will not be inverted
									polygon = new PaperPolygon(polygonSideLines, popup.Size, this, lineType, false);
								}
							}
							if (!hole)
							{
								m_polygons.Add(polygon);
							}
						}
					}
				}
				// Holes must be sorted before the mesh is built, because the mesh is cut from the
				// outline and its holes.
				foreach (PaperPolygon polygon in m_polygons)
				{
					polygon.SortHoles();
					polygon.CreateMesh();
				}
				if (fold)
				{
					Fold(popup.FoldingAngle);
				}
				m_paperVisual3d.Content = CreateModel3DGroup();
				// The offset is reapplied because CreateModel3DGroup returns a fresh group without
				// a transform.
				m_paperVisual3d.Content.Transform = new TranslateTransform3D(m_modelOffset);
			}
			catch (Exception e)
			{
				// remove possible parts of paper popup to allow a new try
				m_paperVisual3d.Content = CreateModel3DGroup();
				m_paperVisual3d.Content.Transform = new TranslateTransform3D(m_modelOffset);
				throw e;
			}
		}

		/// <summary>
		/// Add a hole to a container polygon.
		/// </summary>
		/// <param name="pp">poly</param>
		private void AddHole(PaperPolygon pp)
		{
			// Only the first polygon containing the hole's first point, without having it as a
			// vertex, receives the hole; a hole found in no polygon is dropped silently.
			foreach (PaperPolygon polygon in m_polygons)
			{
				if (!polygon.IsInPointList(pp.GetFirstPoint()) && polygon.Contains(pp.GetFirstPoint()))
				{
					polygon.AddHole(pp);
					return;
				}
			}
		}

		internal PaperFold FindFold(Point3D p1, Point3D p2)
		{
			foreach (PaperPolygon polygon in m_polygons)
			{
				PaperFold fold = polygon.FindFold(p1, p2);
				if (fold != null)
				{
					return fold;
				}
			}
			return null;
		}

		internal List<PopupLine> MergedLines()
		{
			List<PopupLine> mergedLines = new List<PopupLine>();
			// Visits every unordered pair once, e.g. 4 polygons give 6 pairs.
			for (int i = 0; i < m_polygons.Count - 1; i++)
			{
				for (int j = i+1; j < m_polygons.Count; j++)
				{
					m_polygons[i].MergedLineParts(m_polygons[j], mergedLines);
				}
			}
			return mergedLines;
		}

		internal List<PopupTempLine> InvalidFolds()
		{
			List<PopupTempLine> invalidFolds = new List<PopupTempLine> ();
			foreach (PaperPolygon polygon in m_polygons)
			{
				polygon.InvalidFolds(invalidFolds);
			}
			return invalidFolds;
		}

		/// <summary>
		/// Main method to fold the paper in 3D.
		/// </summary>
		internal void Fold(double angle)
		{
			// Folding order: fix the top polygon, hinge the bottom one on their common fold, then
			// repeatedly fold pairs whose outer folds touch already fixed polygons, then polygons
			// between two fixed neighbors, and last polygons linked by a single fold. Any missing
			// top, bottom or common fold stops early with InvalidFolding set.
			InvalidFolding = false;
			// determining the reference polygon (top polygon), it will not be modified during all the process.=
			foreach(PaperPolygon polygon in m_polygons)
			{
				// Clears the neighbor flag left by a previous fold so the search starts from
				// scratch.
				polygon.AllNeighborsFixed = false;
			}
			PaperPolygon top = GetExtremityPolygon(PaperPolygon.PolygonPosition.Top);
			if (top == null)
			{
				InvalidFolding = true;
				return; // graph possibly not connected
			}
			top.Fix();
			// determining the first polygon to fold (bottom polygon), it is facing / near the top polygon.
			Transform3DGroup bottomTransform = new Transform3DGroup();
			PaperPolygon bottom = GetExtremityPolygon(PaperPolygon.PolygonPosition.Bottom);
			if (bottom == null)
			{
				InvalidFolding = true;
				return; // graph probably not connected
			}
			PaperFold foldHinge = top.FindCommonFold(bottom, PaperPolygon.PolygonPosition.Bottom);
			if (null == foldHinge)
			{
				InvalidFolding = true;
				return;
			}
			bottomTransform.Children.Add(foldHinge.CreateRotateTransform(angle));
			bottom.AddTransform(bottomTransform);
			bottom.Fix();
			while (FindPolygonsToFold(out PaperPolygon top2, out PaperPolygon bottom2, out PaperFold topFold,
					out PaperFold bottomFold, out PaperFold topCommonFold, out PaperFold bottomCommonFold))
			{
				FoldPolygons(top2, bottom2, topFold, bottomFold, topCommonFold, bottomCommonFold);
				// Folding a pair can give other polygons two fixed neighbors, so those are
				// resolved before looking for the next pair.
				FoldSinglePolygons();
			}
			FoldSinglePolygons();
			// Polygons hanging on one fold are done last, since they copy their neighbor's final
			// transform.
			FoldSingleFoldPolygons(angle);
		}

		private void FoldSingleFoldPolygons(double angle)
		{
			foreach (PaperPolygon polygon in m_polygons)
			{
				if (polygon.Foldable && polygon.SinglePolygonLinked)
				{
					FoldSingleFoldPolygon(polygon, angle);
				}
			}
		}

		private void FoldSingleFoldPolygon(PaperPolygon polygon, double angle)
		{
			// The polygon first takes its neighbor's transform, then rotates about the shared
			// fold.
			Transform3DGroup t3d = polygon.GetUniqueLinkedPolygon(out PaperFold foldHinge).GetTransform();
			polygon.AddTransform(t3d);
			// A polygon with both fold types is not rotated, only fixed in its neighbor's
			// position.
			if (polygon.Has2FoldTypes)
			{
				polygon.Fix();
				return;
			}
			// The rotation direction depends on which side of the hinge the polygon lies and on
			// the fold type.
			if (foldHinge.GetTopPolygon() == polygon && foldHinge is PaperValleyFold
					|| foldHinge.GetBottomPolygon() == polygon && foldHinge is PaperMountainFold)
			{
				angle = -angle;
			}
			Transform3D rotateFold = foldHinge.CreateRotateTransform(angle);
			polygon.AddTransform(rotateFold);
			polygon.Fix();
		}

		/// <summary>
		/// Find 2 polygon that can be folded according to folded neighbors.
		/// </summary>
		private bool FindPolygonsToFold(out PaperPolygon top, out PaperPolygon bottom, out PaperFold topFold, 
				out PaperFold bottomFold, out PaperFold topCommonFold, out PaperFold bottomCommonFold)
		{
			top = null;
			bottom = null;
			topFold = null;
			bottomFold = null;
			topCommonFold = null;
			bottomCommonFold = null;
			foreach(PaperPolygon polygon in m_polygons)
			{
				if (polygon.Foldable)
				{
					if (polygon.HasFixedNeighbor(out topFold, PaperFold.Position.Top))
					{
						foreach(PaperPolygon linkedPolygon in polygon.LinkedFreePolygons(PaperPolygon.PolygonPosition.Bottom))
						{
							if (linkedPolygon.HasFixedNeighbor(out bottomFold, PaperFold.Position.Bottom))
							{
								top = polygon;
								bottom = linkedPolygon;
								topCommonFold = top.FindCommonFold(linkedPolygon, PaperPolygon.PolygonPosition.Bottom);
								bottomCommonFold = bottom.FindCommonFold(polygon, PaperPolygon.PolygonPosition.Top);
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		internal void FoldPolygons(PaperPolygon top, PaperPolygon bottom, PaperFold topFold, PaperFold bottomFold, PaperFold topCommonFold, PaperFold bottomCommonFold)
		{
			// Both polygons start from the transform of their already fixed neighbor before their
			// own rotation is added.
			PaperPolygon bottomPolygon = bottomFold.GetBottomPolygon();
			Transform3DGroup topTransform = topFold.GetTopPolygon().GetTransform();
			Transform3DGroup bottomTransform = bottomPolygon.GetTransform();
			bottom.AddTransform(bottomTransform);
			top.AddTransform(topTransform);
			// When no angles exist the polygons are marked unfixable, yet the rotations below
			// still run with angles of zero.
			if (!ComputeRotationAngles(topFold, topCommonFold, bottomFold, bottomCommonFold, out double topAngle, out double bottomAngle))
			{
				top.CantFix();
				bottom.CantFix();
				InvalidFolding = true;
			}
			Transform3D rotateFold3d = bottomFold.CreateRotateTransform(bottomAngle);
			bottom.AddTransform(rotateFold3d);
			bottom.Fix();
			rotateFold3d = topFold.CreateRotateTransform(topAngle);
			top.AddTransform(rotateFold3d);
			top.Fix();
			// check folds consistency and remember inverted folds in order to update view
			if (!topCommonFold.ConsistentType())
			{
				InvertedFolds.Add(topCommonFold);
			}
			if (!topFold.ConsistentType())
			{
				InvertedFolds.Add(topFold);
			}
			if (!bottomFold.ConsistentType())
			{
				InvertedFolds.Add(bottomFold);
			}
			// The common fold must match after both rotations; otherwise the fold has no 3D
			// solution and the whole fold fails by exception.
			if (!topCommonFold.IsConsistent())
			{
				InvalidFolding = true;
				throw new ArgumentException(PopUp3D.Properties.Resources.PopupFoldError);
			}

			 // check possible triangle crossing: the 2 modified polygons can cross
			// 2 polygons that were facing each other, because the modified polygons were not modified
			foreach (PaperPolygon polygon2 in m_polygons)
			{
				// Only polygons facing a moved polygon are tested, and any internal crossing
				// aborts the fold.
				if (polygon2 != bottom && polygon2.IsFacing(bottom) && polygon2.HasInternalIntersection(bottom))
				{
					InvalidFolding = true;
					throw new ArgumentException(PopUp3D.Properties.Resources.PopupFoldError);
				}
				if (polygon2 != top && polygon2.IsFacing(top) && polygon2.HasInternalIntersection(top))
				{
					InvalidFolding = true;
					throw new ArgumentException(PopUp3D.Properties.Resources.PopupFoldError);
				}
			}
		}

		internal void FoldSinglePolygons()
		{
			foreach (PaperPolygon polygon in m_polygons)
			{
				if (polygon.Foldable)
				{
					if (polygon.Has2FixedNeighbors(out PaperPolygon topPolygon, out PaperFold topFold, out PaperFold bottomFold))
					{
						FoldSinglePolygon(polygon, topPolygon, topFold, bottomFold);
					}
				}
			}
		}
		/// <summary>
		/// Here p has 2 fixed neighbors.
		/// </summary>
		internal void FoldSinglePolygon(PaperPolygon p, PaperPolygon tp, PaperFold tf, PaperFold bf)
		{
			// p starts in tp's position; when tp is also the bottom fold's polygon, that single
			// neighbor already places p.
			Transform3DGroup topTransform = tp.GetTransform();
			p.AddTransform(topTransform);
			PaperPolygon bottomPolygon = bf.GetBottomPolygon();
			if (tp == bottomPolygon)
			{
				p.Fix();
				return; // polygon with exactly 1 top and 1 bottom polygon have already been processed.
			}
			/*
			 * Here dont need to find lines intersections: we can use the plane of one line and the line of the other line
			 */
			PaperFold topLine = (PaperFold) tf.LinkedLine;
			PaperFold bottomLine = (PaperFold) bf.LinkedLine;
			// The angle comes from projecting both folds into the plane normal to the top hinge;
			// the Z sign of the cross product picks the rotation direction.
			Plane3D plane = new Plane3D(topLine.P1, topLine.GetVector3D());
			Point3D linePoint = plane.LineIntersection(bottomLine.GetVector3D(), bottomLine.P1);
			Vector3D refVector = plane.LineIntersection(bf.GetVector3D(), bf.P1) - topLine.P1;
			Vector3D stopVector = linePoint - topLine.P1;
			double angle = Vector3D.AngleBetween(refVector, stopVector);
			if (Vector3D.CrossProduct(refVector, stopVector).Z > 0)
			{
				angle = -angle;
			}
			Transform3D rotateTransform = topLine.CreateRotateTransform(angle);
			p.AddTransform(rotateTransform);
			p.Fix();
			// When the bottom fold does not meet after rotating, the rotation is undone and the
			// polygon is marked unfixable.
			if (!bf.IsConsistent())
			{
				p.AddTransform((Transform3D)rotateTransform.Inverse);
				InvalidFolding = true;
				p.CantFix();
			}
			if (!bf.ConsistentType())
			{
				InvertedFolds.Add(bf);
			}
		}

		/// <summary>
		/// The top polygon turns around topFold and the bottom around bottomFold; the shared common
		/// fold must lie on both circles of radius equal to each fold's distance to it, in the top
		/// fold's normal plane. No intersection returns false with both angles at 0.
		/// </summary>
		internal bool ComputeRotationAngles(PaperFold topFold, PaperFold topCommonFold, PaperFold bottomFold, PaperFold bottomCommonFold, out double topAngle, out double bottomAngle)
		{
			topAngle = 0;
			bottomAngle = 0;
			double topRadius = topFold.Distance(topCommonFold);
			double bottomRadius = bottomFold.Distance(bottomCommonFold);
			Plane3D topPlane = new Plane3D(topFold.P1, topFold.GetVector3D());
			Point3D hingeArea = topPlane.LineIntersection(bottomFold.GetVector3D(), bottomFold.P1);
			Circle topCircle = new Circle(topFold.P1, topFold.GetVector3D(), topRadius);
			Circle bottomCircle = new Circle(hingeArea, bottomFold.GetVector3D(), bottomRadius);
			if (bottomCircle.Intersections(topCircle, out Point3D intersection1, out Point3D intersection2))
			{
				Point topFoldP1 = new Point(topFold.P1.X, topFold.P1.Y);
				Point topFoldP2 = new Point(topFold.P2.X, topFold.P2.Y);
				Point intersection1TopView = new Point(intersection1.X, intersection1.Y);
				Point3D maxInnerPoint3D = new Point3D();
				// Of the two circle intersections, the side of the top fold in the top view and
				// the fold types pick the one the paper can reach; a combination matched by
				// neither branch leaves the origin as the chosen point.
				if ((topFold is PaperValleyFold && bottomFold is PaperValleyFold)
						|| (topFold is PaperMountainFold && bottomFold is PaperValleyFold))
				{
					if (GeometricTools.PointOnLineSide(topFoldP1, topFoldP2, 1, intersection1TopView))
					{
						maxInnerPoint3D = intersection1;
					}
					else
					{
						maxInnerPoint3D = intersection2;
					}
				}
				else if ((topFold is PaperMountainFold && bottomFold is PaperMountainFold)
						|| (topFold is PaperValleyFold && bottomFold is PaperMountainFold))
				{
					if (GeometricTools.PointOnLineSide(topFoldP1, topFoldP2, -1, intersection1TopView))
					{
						maxInnerPoint3D = intersection2;
					}
					else
					{
						maxInnerPoint3D = intersection1;
					}
				}
				Point3D bottomCommonFold3d = topPlane.LineIntersection(bottomCommonFold.GetVector3D(), bottomCommonFold.P1);
				Point3D topCommonFold3d = topPlane.LineIntersection(topCommonFold.GetVector3D(), topCommonFold.P1);
				Vector3D referenceVec = (bottomCommonFold3d - hingeArea);
				Vector3D stopVec = maxInnerPoint3D - hingeArea;
				bottomAngle = Vector3D.AngleBetween(referenceVec, stopVec);
				// AngleBetween is unsigned, so the Z of the cross product gives the rotation sign.
				if (Vector3D.CrossProduct(referenceVec, stopVec).Z > 0)
				{
					bottomAngle = -bottomAngle;
				}
				referenceVec = topCommonFold3d - topFold.P1;
				stopVec = maxInnerPoint3D - topFold.P1;
				topAngle = Vector3D.AngleBetween(referenceVec, stopVec);
				if (Vector3D.CrossProduct(referenceVec, stopVec).Z > 0)
				{
					topAngle = -topAngle;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Find a polygon that can always be supposed to be movable (the Top polygon or the Bottom polygon)
		/// </summary>
		///<remarks>
		///Returns <value>null</value> if graph not connected.
		///</remarks>
		private PaperPolygon GetExtremityPolygon(PaperPolygon.PolygonPosition position)
		{
			foreach (PaperPolygon polygon in m_polygons)
			{
				if (polygon.Position == position)
				{
					return polygon;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns NO_POINT_3D and a null polygon when nothing is hit; otherwise the snapped paper
		/// point of the polygon hit.
		/// </summary>
		internal Point3D GetHitPoint3D(Viewport3D view, Point mousePosition, out PaperPolygon polygon, double gridStep)
		{
			polygon = null;
			m_hitTestResult = null;
			VisualTreeHelper.HitTest(view, HitTestFilter, HitTestHandler, new PointHitTestParameters(mousePosition));
			if (null == m_hitTestResult)
			{
				return NO_POINT_3D;
			}
			// The temporary visual is skipped by HitTestFilter, so the model hit always belongs to
			// m_models.
			polygon = m_models[m_hitTestResult.ModelHit];
			// the 3D model has a transform, so we need the raw 3D point before 3D transform here
			Point3D point = m_hitTestResult.PointHit - m_modelOffset;
			return polygon.PaperPoint(point, gridStep);
		}

		internal Point GetHitPoint(Viewport3D view, Point mousePosition, double gridStep)
		{
			m_hitTestResult = null;
			VisualTreeHelper.HitTest(view, HitTestFilter, HitTestHandler, new PointHitTestParameters(mousePosition));
			if (null == m_hitTestResult)
			{
				return NO_POINT;
			}
			// the 3D model has a transform, so we need the raw 3D point before 3D transform here
			Point3D point = m_hitTestResult.PointHit - m_modelOffset;
			return m_models[m_hitTestResult.ModelHit].PopupPoint(point, gridStep);
		}

		public HitTestResultBehavior HitTestHandler(HitTestResult result)
		{
			m_hitTestResult = result as RayMeshGeometry3DHitTestResult;
			// Keeps only the first (nearest) result.
			return HitTestResultBehavior.Stop;
		}

		public HitTestFilterBehavior HitTestFilter(DependencyObject o)
		{
			// Temporary previews must not catch the mouse, or moving a preview would hit itself.
			if (o == m_tempVisual3d)
			{
				return HitTestFilterBehavior.ContinueSkipSelf;
			}
			return HitTestFilterBehavior.Continue;
		}

		internal void SetModelOffset(Vector3D offset)
		{
			m_modelOffset = offset;
		}
		
		internal void UpdateModelOffset(Vector3D translate)
		{
			// The offset is subtracted so hit points, which subtract it back, stay in paper
			// coordinates.
			m_modelOffset -= translate;
			// paper popup
			m_paperVisual3d.Content.Transform = new TranslateTransform3D(m_modelOffset);
			if (m_tempVisual3d.Content != null)
			{
				m_tempVisual3d.Content.Transform = new TranslateTransform3D(m_modelOffset);
			}
		}

		internal void UpdateMaterial(Popup popup)
		{
			ImageBrush brush = (ImageBrush) m_material.Brush;
			popup.DrawBitmap(Properties.Settings.Default.GridDisplay, true, false);
			brush.ImageSource = popup.GetBitmapSource();
		}

		internal Model3D CreateModel3DGroup()
		{
			Model3DGroup model3dGroup = new Model3DGroup();
			// The map is rebuilt with the group, so models from an earlier build no longer resolve
			// to polygons.
			m_models.Clear();
			foreach (PaperPolygon paperPolygon in m_polygons)
			{
				Model3D model3d = paperPolygon.CreateModel3D(m_material);
				model3dGroup.Children.Add(model3d);
				// model to polygon map
				m_models[model3d] = paperPolygon;
			}
			// The light is shared by the paper and temporary groups.
			model3dGroup.Children.Add(m_light);
			return model3dGroup;
		}

		#region Temporary objects
		// Temporary elements
		private void ResetTempPolygons()
		{
			if (m_tempPolygons.Count > 0)
			{
				m_tempVisual3d.Content = null;
				m_tempPolygons.Clear();
			}
		}

		internal void ResetAllTempTools()
		{
			ResetTempPolygons();
			HitPolygon = null;
			HitFold = null;
			BoxFold = null;
		}

		internal void CreateTempMaterials()
		{
			System.Drawing.Color color = Properties.Settings.Default.ToolsColor;
			SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(ALPHA, color.R, color.G, color.B));
			m_tempMaterial = new DiffuseMaterial(brush);
			color = Properties.Settings.Default.ToolsInvalidColor;
			brush = new SolidColorBrush(Color.FromArgb(ALPHA, color.R, color.G, color.B));
			m_invalidTempMaterial = new DiffuseMaterial(brush);
		}

		private void UpdateTempMaterial()
		{
			// Assumes the temporary content is a Model3DGroup, as CreateTempModel3DGroup always
			// returns.
			foreach (Model3D model3d in ((Model3DGroup) m_tempVisual3d.Content).Children)
			{
				if (model3d is GeometryModel3D)
				{
					GeometryModel3D geometryModel3d = (model3d as GeometryModel3D);
					if (TempValid)
					{
						geometryModel3d.Material = m_tempMaterial;
						geometryModel3d.BackMaterial = m_tempMaterial;
					}
					else
					{
						geometryModel3d.Material = m_invalidTempMaterial;
						geometryModel3d.BackMaterial = m_invalidTempMaterial;
					}
				}
			}
		}

		internal void UpdateTempMaterial(bool valid)
		{
			if (m_tempPolygons.Count > 0)
			{
				TempValid = valid;
				UpdateTempMaterial();
			}
		}

		internal Model3D CreateTempModel3DGroup()
		{
			Model3DGroup model3dGroup = new Model3DGroup();
			if (m_tempPolygons.Count > 0)
			{
				foreach (PaperTempPolygon paperTempPolygon in m_tempPolygons)
				{
					Model3D model3d = paperTempPolygon.CreateModel3D(m_tempMaterial);
					model3dGroup.Children.Add(model3d);
				}
				model3dGroup.Children.Add(m_light);
			}
			return model3dGroup;
		}

		private void CreateTempVisual3D()
		{
			m_tempVisual3d.Content = CreateTempModel3DGroup();
			m_tempVisual3d.Content.Transform = new TranslateTransform3D(m_modelOffset);
		}
		#endregion
		#region Modifications
		/// <summary>
		/// Returns false when the caller should reset its temporary object: the hit moved to
		/// another polygon while that is not allowed, or the fold changed while fold changes are
		/// not allowed.
		/// </summary>
		internal bool UpdateHitObjects(Viewport3D view, Point mousePoint, double gridStep, bool allowPolygonChange=true, bool allowFoldChange=true)
		{
			Point3D hitPoint = GetHitPoint3D(view, mousePoint, out PaperPolygon polygon, gridStep);
			if (null != polygon)
			{
				// The current polygon is kept while the hit stays inside it, avoiding flicker on
				// shared edges.
				if (HitPolygon != null && HitPolygon.Contains(hitPoint))
				{
					polygon = HitPolygon;
				}
				if ((null == HitPolygon || HitPolygon == polygon) || allowPolygonChange)
				{
					HitPolygon = polygon;
					PaperFold fold = HitPolygon.GetFold(hitPoint);
					if (null != fold)
					{
						if (!allowFoldChange && HitFold != null && !HitFold.IsConsistent(fold))
						{
							// similar to HitPolygon != polygon
							// return false to reset temporary object because we search for a point
							// on the same polygon hitten at mouse down
							return false;
						}
						else
						{
							HitFold = fold;
						}
					}
				}
				else
				{
					// return true if hit polygon did not change
					return HitPolygon == polygon;
				}
			}
			return true;
		}

		internal PopupTempLine GetHitPopupFold()
		{
			if (HitPolygon != null && HitFold != null)
			{
				return HitPolygon.PopupLine(HitFold);
			}
			return null;
		}

		/// <summary>
		/// Vertical mouse movement drives the preview: its sign chooses the moving fold and its
		/// size the extrusion distance.
		/// </summary>
		internal void UpdatePolygonMove(PopupMovingPolygon movingPolygon, double foldingAngle, Vector move,
			out MainWindow.Action foldAction)
		{
			foldAction = MainWindow.Action.None;
			double moveValue = move.Y;
			HitFold = HitPolygon.GetMovingFold(Math.Sign(moveValue));
			// Moves under EPSILON count as no move and clear the preview.
			if (HitPolygon.Moveable && Math.Abs(moveValue) > GeometricTools.EPSILON && HitFold != null)
			{
				if (0 == m_tempPolygons.Count)
				{
					// Temporary polygons are created only once, at the first valid move; later
					// moves only resize them.
					if (!HitPolygon.HasOnlyFoldAngles(foldingAngle))
					{
						throw new ArgumentException(PopUp3D.Properties.Resources.MovingPolygonAngleError);
					}
					m_tempPolygons.Add(new PaperTempExtrusionPolygon(HitPolygon, HitFold, movingPolygon));
					foldAction = (HitFold is PaperMountainFold) ? MainWindow.Action.MountainFold : MainWindow.Action.ValleyFold;
					foreach (PopupTempLine foldingLine in HitPolygon.MovingSideLines(foldAction, foldingAngle))
					{
						m_tempPolygons.Add(new PaperTempSidePolygon(HitPolygon, HitFold, foldingLine));
					}
					CreateTempVisual3D();
					// The new models show the valid material; the update below changes it when the
					// move is not valid.
					TempValid = true;
					UpdateTempExtrusionPolygons(Math.Abs(moveValue));
				}
				else
				{
					foldAction = (HitFold is PaperMountainFold) ? MainWindow.Action.MountainFold : MainWindow.Action.ValleyFold;
					UpdateTempExtrusionPolygons(Math.Abs(moveValue));
				}
			}
			else
			{
				ResetTempPolygons();
				TempValid = false;
			}
		}

		/// <summary>
		/// Info needed to know if a move is valid when releasing mouse button
		/// </summary>
		internal bool MoveValid()
		{
			return TempValid && m_tempPolygons.Count > 0 ;
		}

		#endregion

		#region ExtrusionPolygon
		internal void CreateTempExtrusionPolygons(PopupExtrusionPolygon extrusionPolygon)
		{
			m_tempPolygons.Add(new PaperTempExtrusionPolygon(HitPolygon, HitFold, extrusionPolygon));
			foreach (PopupTempLine line in extrusionPolygon.ParallelLines)
			{
				m_tempPolygons.Add(new PaperTempSidePolygon(HitPolygon, HitFold, line));
			}
			CreateTempVisual3D();
		}

		/// <summary>
		/// A zero move is always invalid; the material is refreshed only when validity changes.
		/// </summary>
		internal void UpdateTempExtrusionPolygons(double move)
		{
			bool valid;
			if (move == 0)
			{
				valid = false;
			}
			else
			{
				valid = ValidExtrusion(move);
			}
			if (TempValid != valid)
			{
				TempValid = valid;
				UpdateTempMaterial();
			}
		}

		/// <summary>
		/// Each temporary polygon must intersect at least one paper polygon at this distance; a
		/// single one with no intersection makes the extrusion invalid.
		/// </summary>
		private bool ValidExtrusion(double move)
		{
			bool valid = true;
			foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
			{
				tempPolygon.UpdateTransform(move);
				tempPolygon.ApplyTempChanges();
				List<Segment> intersections = new List<Segment>();
				foreach (PaperPolygon polygon in m_polygons)
				{
					tempPolygon.PolygonIntersections(polygon, intersections);
					if (intersections.Count > 0)
					{
						// One intersecting polygon is enough for this check.
						break;
					}
				}
				// The temporary change must be removed after each test, so the stored shape stays
				// unchanged.
				tempPolygon.RemoveTempChanges();
				if (intersections.Count == 0)
				{
					valid = false;
				}
			}
			return valid;
		}

		/// <summary>
		/// Trims each temporary polygon first against the paper, then against the other temporary
		/// polygons. Returns null when any step finds no intersection or cannot reshape. The
		/// applied changes are not removed here.
		/// </summary>
		internal List<PopupPolygon> GetExtrusionPopupLines(PaperFold extrusionFold, List<PopupLine> mergedLines, bool includeHoles)
		{
			List<PopupPolygon> popupPolygons = new List<PopupPolygon>();
			foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
			{
				tempPolygon.ApplyTempChanges();
			}
			foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
			{
				tempPolygon.ClearLines();
				List<Segment> intersections = new List<Segment>();
				foreach (PaperPolygon polygon in m_polygons)
				{
					tempPolygon.PolygonIntersections(polygon, intersections);
				}
				if (0 == intersections.Count)
				{
					return null;
				}
				// MergeSegments needs sorted input to merge adjacent segments.
				intersections.Sort();
				MergeSegments(intersections);
				if (!tempPolygon.UpdateShape(intersections, extrusionFold, true))
				{
					return null;
				}
				intersections.Clear();
				foreach (PaperTempPolygon other in m_tempPolygons)
				{
					if (other != tempPolygon)
					{
						tempPolygon.PolygonIntersections(other, intersections);
					}
				}
				if (0 == intersections.Count)
				{
					return null;
				}
				intersections.Sort();
				MergeSegments(intersections);
				if (!tempPolygon.UpdateShape(intersections, extrusionFold, false))
				{
					return null;
				}
			}
			foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
			{
				foreach (PaperPolygon polygon in m_polygons)
				{
					tempPolygon.MergedLineParts(polygon, mergedLines);
				}
			}
			// get temporary created polygon
			foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
			{
				popupPolygons.Add(tempPolygon.GetPopupPolygon());
			}
			// get holes to include
			if (includeHoles)
			{
				// Holes of the hit polygon are moved by the front polygon's offset, so only a
				// preview that has a front polygon carries holes.
				PaperTempFrontPolygon frontPolygon = null;
				foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
				{
					if (tempPolygon is PaperTempFrontPolygon front)
					{
						frontPolygon = front;
						break;
					}
				}
				if (null != frontPolygon)
				{
					HitPolygon.GetHolesPopupPolygons(popupPolygons, frontPolygon.OffsetVector());
				}
			}
			return popupPolygons;
		}

		/// <summary>
		/// Merge consecutive segments.
		/// </summary>
		/// <param name="segments">The ordered list of adjacent segments</param>
		private static void MergeSegments(List<Segment> segments)
		{
			// i is advanced only when no merge happens, so a segment can absorb several successors
			// in a row.
			int i = 0;
			while (i < segments.Count - 1)
			{
				if (segments[i + 1].Extends(segments[i]))
				{
					segments[i].Merge(segments[i + 1]);
					segments.RemoveAt(i + 1);
				}
				else
				{
					i++;
				}
			}
		}

		
		#endregion

		internal bool ValidExtrusionStartingPoint(Point point)
		{
			// With no hit fold any starting point is accepted.
			if (HitFold is null)
			{
				return true;
			}
			return HitFold.PopupLine().IsExtremity(point);
		}

		#region PopupTempBox
		/// <summary>
		/// Builds or resizes the box preview between the source polygon and the hit polygon.
		/// Returns true only when a box preview exists and was resized; every failure resets all
		/// temporary tools.
		/// </summary>
		internal bool UpdateBox(PopupTempBox tempBox)
		{
			if (tempBox.SourcePolygon == HitPolygon)
			{
				ResetAllTempTools();
				return false;
			}
			// search for a common fold with different bounds than tempBox bounds
			PaperFold commonFold = tempBox.SourcePolygon.FindCommonFold(HitPolygon, tempBox.MinX, tempBox.MaxX);
			PopupTempLine commonFoldPopup = null;
			if (commonFold != null)
			{
				commonFoldPopup = HitPolygon.PopupLine(commonFold);
			}
			// ensure that the common fold is not aligned with the fold used to compute the common fold
			if (commonFoldPopup != null && commonFoldPopup.IsAligned(tempBox.P1()))
			{
				commonFold = null;
			}
			// reset temp tools if mouse has moved because the box fold still exists or clear box
			if (tempBox.Width != m_previousBoxWidth
				|| (BoxFold != null && BoxFold != commonFold))
			{
				ResetAllTempTools();
			}
			m_previousBoxWidth = tempBox.Width;
			if (commonFold != null
				&& tempBox.Width != 0
				&& commonFold != BoxFold
				&& m_tempPolygons.Count == 0
				&& commonFold.PolygonsAngle() > GeometricTools.ANGLE_EPSILON)
			{
				BoxFold = commonFold;
				PopupFold foldBasis;
				if (commonFold is PaperMountainFold)
				{
					foldBasis = new PopupMountainFold(commonFoldPopup.P1, commonFoldPopup.P2);
				}
				else
				{
					foldBasis = new PopupValleyFold(commonFoldPopup.P1, commonFoldPopup.P2);
				}
				foldBasis.SortPoints();
				List<Point> polygonBoxPart = tempBox.BoxPart(commonFoldPopup);
				if (polygonBoxPart.Count == 0)
				{
					ResetAllTempTools();
					return false;
				}
				// box polygon's 1st part
				PopupExtrusionPolygon boxFrontPolygon = new PopupExtrusionPolygon(polygonBoxPart, foldBasis);
				boxFrontPolygon.Terminate();
				m_tempPolygons.Add(new PaperTempExtrusionPolygon(tempBox.SourcePolygon, commonFold, boxFrontPolygon));
				// box polygon's 2nd part
				m_tempPolygons.Add(new PaperTempSidePolygon(tempBox.SourcePolygon, commonFold, boxFrontPolygon.ParallelLines[0]));
				CreateTempVisual3D();
				// Only the sign of the width is used here; the size is applied by Extend.
				Vector3D extension = new Vector3D(0, 0, Math.Sign(tempBox.Width));
				foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
				{
					tempPolygon.Extension = extension;
				}
				TempValid = !tempBox.Invalid;
			}
			if (commonFold == null || tempBox.Width == 0)
			{
				ResetAllTempTools();
				return false;
			}
			if (m_tempPolygons.Count > 0)
			{
				// resize box
				double height = tempBox.HeightUnder(commonFoldPopup);
				// A negative height cannot build a box.
				if (height < 0) // can happen if the hit point is too close from the intersection of the common fold foldbasis
				{
					ResetAllTempTools();
					return false;
				}
				foreach (PaperTempPolygon tempPolygon in m_tempPolygons)
				{
					tempPolygon.Extend(height, tempBox.Width);
				}
				TempValid = !tempBox.Invalid;
				UpdateTempMaterial();
				return true;
			}
			return false;
		}
		#endregion
		#region PolygonJoining
		/// <summary>
		/// Join 2 polygons according to their common line
		/// </summary>
		/// <param name="polygon1">The first polygon</param>
		/// <param name="line">A line common to both polygons (may have different Y orientations)</param>
		/// <param name="newFolds">The new folds created to materialize the link between both polygons</param>
		internal bool JoinPolygons(PaperPolygon polygon1, PopupLine line, double popupHeight, out List<PopupTempLine> newFolds)
		{
			newFolds = new List<PopupTempLine>();
			// A null polygon1 returns false without raising.
			if (null != polygon1)
			{
				if(!polygon1.FindPolygonPoints(line, out Point3D polygon1P1, out Point3D polygon1P2))
				{
					return false;
				}
				Point3D polygon2P1 = new Point3D();
				Point3D polygon2P2 = new Point3D();
				PaperPolygon polygon2 = null;
				// find the second polygon
				foreach (PaperPolygon polygon in m_polygons)
				{
					if (polygon != polygon1 && polygon.FindPolygonPoints(line, out polygon2P1, out polygon2P2))
					{
						polygon2 = polygon;
						break;
					}
				}
				if (polygon2 is null)
				{
					throw new ArgumentException(PopUp3D.Properties.Resources.JoiningPolygonNotFoundError);
				}
				// Normals closer than MIN_JOINING_ANGLE (about 20 degrees) count as nearly
				// parallel and cannot be joined.
				if (GeometricTools.AngleBetween(polygon1.Normal, polygon2.Normal) < MIN_JOINING_ANGLE)
				{
					throw new ArgumentException(PopUp3D.Properties.Resources.UnjoinablePolygonsError);
				}
				// Equal first points in X and Y mean the polygons already meet along the line.
				if (Math.Abs(polygon1P1.X - polygon2P1.X) < GeometricTools.EPSILON
						&& Math.Abs(polygon1P1.Y - polygon2P1.Y) < GeometricTools.EPSILON)
				{
					throw new ArgumentException(PopUp3D.Properties.Resources.PolygonsAlreadyJoinedError);
				}
				PaperBasePolygon plane1 = new PaperBasePolygon(polygon1P1, polygon1P2, popupHeight, polygon1.Normal);
				PaperBasePolygon plane2 = new PaperBasePolygon(polygon2P1, polygon2P2, popupHeight, polygon2.Normal);
				List<Segment> intersections = new List<Segment>();
				plane1.PolygonIntersections(plane2, intersections);
				if (intersections.Count == 0)
				{
					throw new ArgumentException(PopUp3D.Properties.Resources.JoinNotPossibleError);
				}
				MainWindow.Action foldType = MainWindow.Action.ValleyFold;
				// The fold type comes from which polygon holds the first intersection point and on
				// which side of polygon2 the reference vector lies.
				Vector3D reference = (polygon1P1 - intersections[0].P1);
				if ((polygon1.Contains(intersections[0].P1, false) && Vector3D.DotProduct(reference, polygon2.Normal) > 0)
						|| (polygon2.Contains(intersections[0].P1, false) && Vector3D.DotProduct(reference, polygon2.Normal) < 0))
				{
					foldType = MainWindow.Action.MountainFold;
				}
				foreach (Segment intersection in intersections)
				{
					PopupTempLine newFoldPopup = new PopupTempLine(
							polygon1.PopupPoint(intersection.P1),
							polygon1.PopupPoint(intersection.P2),
							foldType);
					// Any new fold leaving the height range 0 to popupHeight rejects the whole
					// join, though newFolds may already hold earlier folds.
					if (newFoldPopup.P1.Y < 0 || newFoldPopup.P1.Y > popupHeight
							|| newFoldPopup.P2.Y < 0 || newFoldPopup.P2.Y > popupHeight)
					{
						throw new ArgumentException(PopUp3D.Properties.Resources.JoinOutOfPopupError);
					}
					newFolds.Add(newFoldPopup);
				}
				return true;
			}
			return false;
		}
		#endregion
		#region Logging stuffs
		public override string ToString()
		{
			string s = "PaperPopup: " + m_polygons.Count + " polygons\n";
			foreach (PaperPolygon polygon in m_polygons)
			{
				s+= polygon;
				s += "===========\n";
			}
			return s;
		}

		internal void Log()
		{
			using (System.IO.StreamWriter file = new System.IO.StreamWriter(@"D:\Projets\PopUp3D\Test3D.txt"))
			{
				file.WriteLine(this.ToString());
			}

		}

		internal void LogPolygons()
		{
			foreach (PaperPolygon polygon in m_polygons)
			{
				Console.WriteLine("Point[] sourceVertices = new Point[]");
				polygon.LogPoints();
				Console.WriteLine("return sourceVertices;");
			}
		}
		#endregion
	}
}
