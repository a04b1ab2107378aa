/*
 * Records the point-hosted family instances, openings, instance void cuts and inner sketch-profile
 * loops of one wall, then rebuilds them on the wall segments that replace it. Every position is
 * kept as a parameter along a clone of the original wall curve plus an elevation, so each record
 * can be matched to a segment by its along-curve range and elevation band. The constructor
 * captures everything. A caller then uses Replay or the other public methods, which clip each
 * record to the segments and recreate it through the Revit API. Failures are logged and gathered
 * in Warnings instead of being thrown, and profile holes are queued in PendingProfileHoles rather
 * than applied here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CheckBoxSelection
{
	// ─────────────────────────────────────────────────────────────────────────
	// WallOpeningBuilder — snapshot of dependent elements for restoration
	// ─────────────────────────────────────────────────────────────────────────

	/// <summary>
	/// Captures the geometry/type of every dependent FamilyInstance, Opening,
	/// and InstanceVoidCut that lives inside a wall BEFORE the wall's profile
	/// or the wall itself is regenerated.  After the wall is recreated as one
	/// or more segments, these records can be replayed to put the
	/// doors / windows / openings / voids back in the right place.
	/// </summary>
	internal class WallOpeningBuilder
	{
		/// <summary>
		/// The document that every lookup, creation and deletion here runs against.
		/// </summary>
		private readonly Document _doc;
		/// <summary>
		/// Cloned so it stays usable after the wall changes or is deleted. Every along-curve value
		/// in this class is a raw parameter of this curve: it comes from Project and goes back into
		/// Evaluate (normalization off) and MakeBound. It is null when the wall has no curve
		/// location; projections then return 0, and the geometric steps either return early or fail
		/// inside their try blocks.
		/// </summary>
		private readonly Curve    _origCurve; // wall curve at snapshot time
		/// <summary>
		/// Becomes true only when the constructor finds at least one sketch loop recorded as a void
		/// cut.
		/// </summary>
		private bool              _hasProfileEdit;

		/// <summary>
		/// Messages gathered while rebuilding; each failed placement adds one here instead of
		/// throwing.
		/// </summary>
		public List<string> Warnings { get { return _mWarnings; } }

		/// <summary>
		/// Filled by BuildProfileHoles with one plan per segment that gets at least one hole or
		/// notch; nothing here clears it, so repeated calls append.
		/// </summary>
		public List<WallCutPlan> PendingProfileHoles { get { return _pendingProfileHoles; } }

		public bool HasProfileEdit { get { return _hasProfileEdit; } }

		/// <summary>
		/// One record per family instance hosted by this wall that has a point location.
		/// </summary>
		private readonly List<FamilyInsertRecord> _families  = new List<FamilyInsertRecord>();
		/// <summary>
		/// Holds both real openings read from BoundaryRect and sketch loops flagged IsVoidCut; the
		/// replay steps tell them apart by that flag.
		/// </summary>
		private readonly List<OpeningCutRecord>   _openings  = new List<OpeningCutRecord>();
		/// <summary>
		/// Only ids are kept; replay looks each one up again and skips any that no longer resolves.
		/// </summary>
		private readonly List<ElementId>          _cuts      = new List<ElementId>();
		private readonly List<string>             _mWarnings = new List<string>();
		private readonly List<WallCutPlan>        _pendingProfileHoles = new List<WallCutPlan>();

		// ── Constructor — captures everything ───────────────────────────────

		public WallOpeningBuilder(Document doc, Wall wall)
		{
			// The order matters. The curve must be set first because every capture projects points
			// onto it, and the flag below can only be read after CaptureOutlinesAndGaps has added
			// the void-cut records.
			_doc       = doc;
			_origCurve = (wall.Location as LocationCurve)?.Curve?.Clone();

			CaptureFamilyInstances(wall);
			CaptureOpenings(wall);
			CaptureInstanceVoidCutIds(wall);
			CaptureOutlinesAndGaps(wall);

			_hasProfileEdit = _openings.Any(o => o.IsVoidCut);
			DebugLog.AppendLog(Resources.Strings.bqA() + wall.Id
				+ Resources.Strings.bqa() + _hasProfileEdit);
		}

		// ————————————————————————————————————————————————————————————————————
		//  CAPTURE  — family instances
		// ————————————————————————————————————————————————————————————————————

		private void CaptureFamilyInstances(Wall wall)
		{
			var deps = wall.GetDependentElements(
				new ElementClassFilter(typeof(FamilyInstance)));
			foreach (var depId in deps)
			{
				var fi = _doc.GetElement(depId) as FamilyInstance;
				if (fi == null) continue;
				// Dependent elements can include instances hosted elsewhere, so only those whose
				// host is this wall are kept.
				if (fi.Host == null || fi.Host.Id != wall.Id) continue;

				// Instances without a point location are skipped, since replay places each one by
				// a single point.
				var lp = (fi.Location as LocationPoint)?.Point;
				if (lp == null) continue;

				// FindSegment later uses the projected insertion point to pick the target segment;
				// Parameters holds the writable values to copy onto the new instance.
				_families.Add(new FamilyInsertRecord
				{
					SymbolId       = fi.Symbol.Id,
					Location       = lp,
					WallParameter  = ProjectAlongCurve(lp),
					FacingFlipped  = fi.FacingFlipped,
					HandFlipped    = fi.HandFlipped,
					Mirrored       = fi.Mirrored,
					Parameters     = SnapshotParameters(fi),
				});
			}
		}

		// ————————————————————————————————————————————————————————————————————
		//  CAPTURE  — openings
		// ————————————————————————————————————————————————————————————————————

		private void CaptureOpenings(Wall wall)
		{
			var deps = wall.GetDependentElements(
				new ElementClassFilter(typeof(Opening)));
			foreach (var depId in deps)
			{
				var op = _doc.GetElement(depId) as Opening;
				if (op == null) continue;
				var bb = op.BoundaryRect;
				// BoundaryRect is read as two opposite corners; openings giving fewer than two
				// points are skipped.
				if (bb == null || bb.Count < 2) continue;

				var p0 = bb[0];
				var p1 = bb[1];
				// StartX and EndX can come out in either order, so every consumer takes their min
				// and max; the elevations are sorted here.
				_openings.Add(new OpeningCutRecord
				{
					StartX     = ProjectAlongCurve(p0),
					EndX       = ProjectAlongCurve(p1),
					BottomZ    = Math.Min(p0.Z, p1.Z),
					TopZ       = Math.Max(p0.Z, p1.Z),
					StartPoint = p0,
					EndPoint   = p1,
				});

				DebugLog.AppendLog(Resources.Strings.bqB()
					+ ProjectAlongCurve(p0).ToString(Resources.Strings.UJ())
					+ Resources.Strings.cD()
					+ ProjectAlongCurve(p1).ToString(Resources.Strings.UJ())
					+ Resources.Strings.S());
			}
		}

		// ————————————————————————————————————————————————————————————————————
		//  CAPTURE  — InstanceVoidCut ids (need explicit restoration)
		// ————————————————————————————————————————————————————————————————————

		private void CaptureInstanceVoidCutIds(Wall wall)
		{
			// If the query fails, the list is left empty and capture carries on.
			try
			{
				var cuts = InstanceVoidCutUtils.GetCuttingVoidInstances(wall);
				foreach (var cId in cuts)
				{
					_cuts.Add(cId);
				}
			}
			catch { }
		}

		// ————————————————————————————————————————————————————————————————————
		//  CAPTURE  — sketch profile loops other than the outer one
		// ————————————————————————————————————————————————————————————————————

		/// <summary>
		/// Reads the wall's profile sketch, measures every loop along the wall
		/// curve and in elevation, and records every loop except the largest
		/// (outer) one as a void cut.
		/// </summary>
		private void CaptureOutlinesAndGaps(Wall wall)
		{
			// Without a curve, the loops cannot be measured along the wall.
			if (_origCurve == null) return;

			IList<ElementId> deps;
			try
			{
				deps = wall.GetDependentElements(new ElementClassFilter(typeof(Sketch)));
			}
			catch { return; }
			if (deps == null || deps.Count == 0) return;

			// Only the first dependent sketch is read.
			var sketch = _doc.GetElement(deps[0]) as Sketch;
			if (sketch == null) return;

			// ── Identify the OUTER wire (largest along/elevation extent) in the sketch ──

			var wirePolylines = new List<(double xMin, double xMax, double zMin, double zMax)>();
			// outerIndex counts only the wires actually added, because wi increments after Add;
			// this lets it index wirePolylines directly.
			int outerIndex = 0;
			double outerArea = -1;
			int wi = 0;
			try
			{
				foreach (CurveArray wire in sketch.Profile)
				{
					// Wires with fewer than three curves cannot enclose an area and are left out.
					if (wire == null || wire.Size < 3) continue;

					double xMin = double.MaxValue, xMax = double.MinValue;
					double zMin = double.MaxValue, zMax = double.MinValue;
					// Only each curve's start point is measured. In a closed loop these cover
					// every vertex, but the bulge of an arc between its ends is not included.
					foreach (Curve c in wire)
					{
						var ep0 = c.GetEndPoint(0);
						double psA = ProjectAlongCurve(ep0);
						if (psA < xMin) xMin = psA;
						if (psA > xMax) xMax = psA;
						if (ep0.Z < zMin) zMin = ep0.Z;
						if (ep0.Z > zMax) zMax = ep0.Z;
					}
					wirePolylines.Add((xMin, xMax, zMin, zMax));
					// The outer wire is the one with the largest bounding rectangle in
					// along/elevation space, and a tie keeps the earlier wire. For example, boxes
					// 0..10 by 0..3 (area 30) and 4..5 by 1..2 (area 1) make the first wire outer
					// and the second a void cut.
					double area = (xMax - xMin) * (zMax - zMin);
					if (area > outerArea) { outerArea = area; outerIndex = wi; }
					wi++;
				}
			}
			catch (Exception ex)
			{
				// A failure on any wire abandons the whole profile, so that sketch contributes no
				// void cuts.
				DebugLog.AppendLog(Resources.Strings.bqb() + ex.Message);
				return;
			}

			DebugLog.AppendLog(Resources.Strings.bqC() + wall.Id
				+ Resources.Strings.bqc() + wirePolylines.Count);
			if (wirePolylines.Count <= 1) return; // single-wire wall → no gaps to detect

			// ── Every non-outer wire becomes a void cut ──────────────────────
			for (int i = 0; i < wirePolylines.Count; i++)
			{
				if (i == outerIndex) continue;

				var pair = wirePolylines[i];
				// These records carry only the box; StartPoint and EndPoint stay null.
				_openings.Add(new OpeningCutRecord
				{
					StartX    = pair.xMin,
					EndX      = pair.xMax,
					BottomZ   = pair.zMin,
					TopZ      = pair.zMax,
					IsVoidCut = true,
				});
				DebugLog.AppendLog(Resources.Strings.bqD()
					+ pair.xMin.ToString(Resources.Strings.UJ())
					+ Resources.Strings.cD()
					+ pair.xMax.ToString(Resources.Strings.UJ())
					+ Resources.Strings.bqd()
					+ pair.zMin.ToString(Resources.Strings.UJ())
					+ Resources.Strings.cD()
					+ pair.zMax.ToString(Resources.Strings.UJ())
					+ Resources.Strings.S());
			}
		}

		// ═══════════════════════ loop / bounds helpers ═══════════════════════

		private static List<XYZ> TessellateLoop(CurveLoop loop)
		{
			var points = new List<XYZ>();
			foreach (Curve c in loop)
			{
				var pts = c.Tessellate();
				// The last tessellated point of each curve is dropped because, in a contiguous
				// loop, it equals the next curve's first point; this avoids repeating vertices.
				for (int i = 0; i < pts.Count - 1; i++)
					points.Add(pts[i]);
			}
			return points;
		}

		private (double xMin, double xMax, double zMin, double zMax) GetLoopBounds(CurveLoop loop)
		{
			// Unlike the sketch measurement above, this uses every tessellated point, so arc
			// bulges count. An empty loop returns the MaxValue/MinValue starting values unchanged.
			double xMin = double.MaxValue, xMax = double.MinValue;
			double zMin = double.MaxValue, zMax = double.MinValue;
			foreach (Curve c in loop)
			{
				foreach (XYZ p in c.Tessellate())
				{
					double along = ProjectAlongCurve(p);
					if (along < xMin) xMin = along;
					if (along > xMax) xMax = along;
					if (p.Z < zMin) zMin = p.Z;
					if (p.Z > zMax) zMax = p.Z;
				}
			}
			return (xMin, xMax, zMin, zMax);
		}

		private List<(double xMin, double xMax, double zMin, double zMax)> CollectInsertBounds(Wall wall)
		{
			var res = new List<(double, double, double, double)>();
			var deps = wall.GetDependentElements(new ElementClassFilter(typeof(FamilyInstance)));
			foreach (var depId in deps)
			{
				var fi = _doc.GetElement(depId) as FamilyInstance;
				if (fi == null || fi.Host == null || fi.Host.Id != wall.Id) continue;

				var bb = fi.get_BoundingBox(null);
				if (bb == null) continue;

				// The four plan corners of the world bounding box are projected onto the curve at
				// the box's bottom elevation. The smallest and largest parameters give the
				// insert's along range, and the elevation range comes straight from the box.
				double xMin = double.MaxValue, xMax = double.MinValue;
				foreach (double x in new[] { bb.Min.X, bb.Max.X })
				{
					foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
					{
						double along = ProjectAlongCurve(new XYZ(x, y, bb.Min.Z));
						if (along < xMin) xMin = along;
						if (along > xMax) xMax = along;
					}
				}
				res.Add((xMin, xMax, bb.Min.Z, bb.Max.Z));
			}
			return res;
		}

		private static bool BoundsOverlap(
			(double xMin, double xMax, double zMin, double zMax) a,
			(double xMin, double xMax, double zMin, double zMax) b)
		{
			// Touching edges count as overlapping, because only strict separation on an axis
			// returns false.
			return !(a.xMax < b.xMin) && !(a.xMin > b.xMax) && !(a.zMax < b.zMin) && !(a.zMin > b.zMax);
		}

		// ════════════════════════════════════════════════════════════════════
		// REPLAY
		// ════════════════════════════════════════════════════════════════════

		/// <summary>
		/// Re-place every captured FamilyInstance, Opening and void cut on the
		/// recreated wall segments.
		/// </summary>
		public void Replay(List<WallSpan> segments)
		{
			if (segments == null || segments.Count == 0) return;

			// Family instances are placed before the openings and void cuts.
			ReplayFamilyInstances(segments);
			ReplayOpenings(segments);
			ReplayVoidCuts(segments);
		}

		/// <summary>
		/// Splits every segment that a void cut crosses over its whole length
		/// into separate walls above and below the cut, and replaces the
		/// segment in the list by the new pieces.
		/// </summary>
		public void SplitWallSegments(List<WallSpan> segments, WallJoinSnapshot source, List<Level> levels)
		{
			if (segments == null || _origCurve == null) return;

			var replacements = new List<(WallSpan span, List<WallSpan> pieces)>();
			foreach (var span in segments)
			{
				var removed = new List<(double, double)>();
				foreach (var rec in _openings)
				{
					if (!rec.IsVoidCut) continue;
					double a0 = Math.Min(rec.StartX, rec.EndX);
					double a1 = Math.Max(rec.StartX, rec.EndX);
					// Only cuts that extend past both ends of the span by more than 0.0001 count
					// here, meaning they sever the span along its whole length. Their band is
					// clamped to the span's height, and bands thinner than 0.001 are ignored.
					if (a0 < span.XStart - 0.0001 && a1 > span.XEnd + 0.0001)
					{
						double z0 = Math.Max(rec.BottomZ, span.ZBottom);
						double z1 = Math.Min(rec.TopZ, span.ZTop);
						if (z1 - z0 > 0.001)
							removed.Add((z0, z1));
					}
				}
				if (removed.Count == 0) continue;

				// For example, a span from z 0 to 10 with removed bands (3,5) and (4,7) keeps the
				// pieces (0,3) and (7,10).
				var kept = SubtractIntervals(span.ZBottom, span.ZTop, removed);
				var pieces = new List<WallSpan>();
				bool attempted = false;
				foreach (var (z0, z1) in kept)
				{
					// Bands under 0.05 high are not built.
					if (z1 - z0 < 0.05) continue;
					attempted = true;
					Wall created = CreateGapOutline(source, span, levels, z0, z1);
					if (created != null)
						pieces.Add(new WallSpan(created, span.XStart, span.XEnd, z0, z1));
				}
				// If every attempted piece failed, the original span is left as it was. If no band
				// was tall enough to attempt, the span is still deleted and replaced by an empty
				// list, so a cut covering its whole height removes it.
				if (attempted && pieces.Count == 0) continue;

				// The old wall is deleted before the list is updated. A failed delete is only
				// logged, and the replacement still goes ahead.
				try
				{
					Wall old = span.Wall;
					if (old != null)
						_doc.Delete(old.Id);
				}
				catch (Exception ex)
				{
					DebugLog.AppendLog(Resources.Strings.bqE() + span.Wall?.Id
						+ Resources.Strings.oZ() + ex.Message);
				}

				replacements.Add((span, pieces));
				DebugLog.AppendLog(Resources.Strings.bqe()
					+ span.XStart.ToString(Resources.Strings.UJ())
					+ Resources.Strings.cD()
					+ span.XEnd.ToString(Resources.Strings.UJ())
					+ Resources.Strings.bqF()
					+ removed.Count
					+ Resources.Strings.bqf()
					+ pieces.Count
					+ Resources.Strings.Tb());
			}

			// The list is changed only after the loop, because changing it inside the foreach
			// would throw. Each span's pieces take its position, which keeps the segment order.
			foreach (var (span, pieces) in replacements)
			{
				int idx = segments.IndexOf(span);
				if (idx >= 0)
				{
					segments.RemoveAt(idx);
					segments.InsertRange(idx, pieces);
				}
			}
		}

		/// <summary>
		/// Create one wall piece along the segment's range of the original curve,
		/// using the source wall's type, flip and structural setting, at the
		/// given elevation band.
		/// </summary>
		private Wall CreateGapOutline(WallJoinSnapshot source, WallSpan span,
			List<Level> levels, double z0, double z1)
		{
			try
			{
				// The piece reuses the segment's along range on the original curve, so it lines up
				// with its neighbours; a piece shorter than 0.05 is not created.
				var curve = _origCurve.Clone();
				curve.MakeBound(span.XStart, span.XEnd);
				if (curve.Length < 0.05) return null;

				// The base is the highest level at or below the band's bottom, or else the first
				// level. With an empty level list, First throws and the catch returns null.
				Level baseLev = LinkedGeometry.FindHighestLevelAtOrBelow(levels, z0) ?? levels.First();

				// For example, z0 = 12 and z1 = 20 with a base level at 10 give a height of 8 and
				// a base offset of 2.
				var newWall = Wall.Create(_doc, curve, source.WallTypeId,
					baseLev.Id, z1 - z0, z0 - baseLev.Elevation,
					source.Flipped, source.Structural);

				if (newWall != null)
				{
					source.RestoreParameters(newWall);
				}
				return newWall;
			}
			catch { return null; }
		}

		/// <summary>
		/// Returns the parts of [lo, hi] not covered by any of the removed intervals.
		/// </summary>
		private static List<(double, double)> SubtractIntervals(double lo, double hi,
			List<(double, double)> removed)
		{
			var kept = new List<(double, double)>();
			// Intervals are walked in order of start, with a cursor marking how far coverage
			// reaches. The gap before each interval is kept, intervals lying wholly behind the
			// cursor are skipped, and a tail thinner than 1e-6 is dropped.
			double cursor = lo;
			foreach (var (rs, re) in removed.OrderBy(r => r.Item1))
			{
				double s = Math.Max(rs, lo);
				double e = Math.Min(re, hi);
				if (e <= cursor) continue;
				if (s > cursor)
					kept.Add((cursor, s));
				cursor = Math.Max(cursor, e);
			}
			if (cursor < hi - 1e-06)
				kept.Add((cursor, hi));
			return kept;
		}

		// ════════════════════════════════════════════════════════════════════
		// PROFILE HOLES
		// ════════════════════════════════════════════════════════════════════

		/// <summary>
		/// For every segment, turns the void cuts that fall inside it into
		/// closed rectangular holes, and the void cuts that cross one of its
		/// edges into notch paths along that edge.  The result is queued in
		/// <see cref="PendingProfileHoles"/>.
		/// </summary>
		public void BuildProfileHoles(List<WallSpan> segments)
		{
			if (segments == null || segments.Count == 0) return;

			foreach (var span in segments)
			{
				var rectHoles   = new List<XYZ[]>();
				var faceRects   = new List<XYZ[]>();
				var endCuts     = new List<(double, double, double)>();
				var startCuts   = new List<(double, double, double)>();
				var bottomCuts  = new List<(double, double, double)>();
				var topCuts     = new List<(double, double, double)>();

				foreach (var rec in _openings)
				{
					if (!rec.IsVoidCut) continue;

					double a0 = Math.Min(rec.StartX, rec.EndX);
					double a1 = Math.Max(rec.StartX, rec.EndX);
					double x0 = Math.Max(a0, span.XStart);
					double x1 = Math.Min(a1, span.XEnd);
					double z0 = Math.Max(rec.BottomZ, span.ZBottom);
					double z1 = Math.Min(rec.TopZ, span.ZTop);
					// Each void cut is clipped to the span; a cut whose overlap is under 0.001 in
					// either direction is ignored.
					if (x1 - x0 < 0.001 || z1 - z0 < 0.001) continue;

					// Each flag means the cut extends past that edge of the span by more than
					// 0.0001.
					bool pastStart   = a0 < span.XStart - 0.0001;
					bool pastEnd     = a1 > span.XEnd + 0.0001;
					bool belowBottom = rec.BottomZ < span.ZBottom - 0.0001;
					bool aboveTop    = rec.TopZ > span.ZTop + 0.0001;
					int sidesCrossed = (pastStart ? 1 : 0) + (pastEnd ? 1 : 0)
						+ (belowBottom ? 1 : 0) + (aboveTop ? 1 : 0);

					try
					{
						// Every overlapping cut adds a diagonal pair of clipped corners to
						// FacePoints, whichever shape it gets below.
						XYZ p0 = _origCurve.Evaluate(x0, false);
						XYZ p1 = _origCurve.Evaluate(x1, false);
						faceRects.Add(new[] { new XYZ(p0.X, p0.Y, z0), new XYZ(p1.X, p1.Y, z1) });
					}
					catch { }

					// Cuts crossing two or more edges go no further here; ReplayOpeningsAsCuts
					// creates openings for exactly those.
					if (sidesCrossed >= 2) continue;

					// A cut crossing one edge becomes a notch on that edge. The first tuple value
					// is the notch's inner limit (x0 for the end edge, x1 for the start, top z for
					// the bottom, bottom z for the top), and the other two give its extent along
					// the edge.
					if (pastEnd)
						endCuts.Add((x0, z0, z1));
					else if (pastStart)
						startCuts.Add((x1, z0, z1));
					else if (belowBottom)
						bottomCuts.Add((z1, x0, x1));
					else if (aboveTop)
						topCuts.Add((z0, x0, x1));
					else
					{
						// A cut that lies wholly inside the span becomes a closed four-corner
						// loop, starting along the bottom and then going up and back. If Evaluate
						// fails, only that hole is dropped.
						try
						{
							XYZ p0 = _origCurve.Evaluate(x0, false);
							XYZ p1 = _origCurve.Evaluate(x1, false);
							rectHoles.Add(new[]
							{
								new XYZ(p0.X, p0.Y, z0),
								new XYZ(p1.X, p1.Y, z0),
								new XYZ(p1.X, p1.Y, z1),
								new XYZ(p0.X, p0.Y, z1)
							});
						}
						catch { }
					}
				}

				// Each edge gets at most one path, which carries all of that edge's notches.
				var samples = new List<CurveSample>();
				if (endCuts.Count > 0)
				{
					var s = BuildVerticalEdgePath(span.XEnd, span.ZBottom, span.ZTop, endCuts);
					if (s != null) samples.Add(s);
				}
				if (startCuts.Count > 0)
				{
					var s = BuildVerticalEdgePath(span.XStart, span.ZBottom, span.ZTop, startCuts);
					if (s != null) samples.Add(s);
				}
				if (bottomCuts.Count > 0)
				{
					var s = BuildHorizontalEdgePath(span.ZBottom, span.XStart, span.XEnd, bottomCuts);
					if (s != null) samples.Add(s);
				}
				if (topCuts.Count > 0)
				{
					var s = BuildHorizontalEdgePath(span.ZTop, span.XStart, span.XEnd, topCuts);
					if (s != null) samples.Add(s);
				}

				// Spans with nothing to cut are skipped, so their face rectangles are not queued
				// either.
				if (rectHoles.Count == 0 && samples.Count == 0) continue;

				PendingProfileHoles.Add(new WallCutPlan
				{
					WallId         = span.WallId,
					SegmentPoints  = rectHoles,
					CurveSamples   = samples,
					FacePoints     = faceRects,
				});
				DebugLog.AppendLog(Resources.Strings.bqG()
					+ span.XStart.ToString(Resources.Strings.UJ())
					+ Resources.Strings.cD()
					+ span.XEnd.ToString(Resources.Strings.UJ())
					+ Resources.Strings.bqg()
					+ rectHoles.Count
					+ Resources.Strings.bqH()
					+ samples.Count);
			}
		}

		/// <summary>
		/// Path up a vertical edge at <paramref name="edgeX"/>, stepping in to
		/// each cut's depth over its elevation range.
		/// </summary>
		private CurveSample BuildVerticalEdgePath(double edgeX, double zBottom, double zTop,
			List<(double, double, double)> cuts)
		{
			// For example, edgeX 10 with span z 0..3 and cut (8, 1, 2) gives
			// (10,0),(10,1),(8,1),(8,2),(10,2),(10,3). Cuts are clamped 0.0001 inside the span's
			// height so a notch never meets a corner.
			var path = new List<(double, double)> { (edgeX, zBottom) };
			foreach (var cut in cuts.OrderBy(c => c.Item2))
			{
				double z0 = Math.Max(cut.Item2, zBottom + 0.0001);
				double z1 = Math.Min(cut.Item3, zTop - 0.0001);
				if (z1 - z0 < 0.001) continue;

				path.Add((edgeX, z0));
				path.Add((cut.Item1, z0));
				path.Add((cut.Item1, z1));
				path.Add((edgeX, z1));
			}
			path.Add((edgeX, zTop));
			return BuildCurveSample(path);
		}

		/// <summary>
		/// Path along a horizontal edge at <paramref name="edgeZ"/>, stepping in to
		/// each cut's depth over its along-curve range.
		/// </summary>
		private CurveSample BuildHorizontalEdgePath(double edgeZ, double xStart, double xEnd,
			List<(double, double, double)> cuts)
		{
			// This is the same walk along the bottom or top edge: cuts are ordered by their along
			// start, and the path steps to each cut's elevation and back.
			var path = new List<(double, double)> { (xStart, edgeZ) };
			foreach (var cut in cuts.OrderBy(c => c.Item2))
			{
				double x0 = Math.Max(cut.Item2, xStart + 0.0001);
				double x1 = Math.Min(cut.Item3, xEnd - 0.0001);
				if (x1 - x0 < 0.001) continue;

				path.Add((x0, edgeZ));
				path.Add((x0, cut.Item1));
				path.Add((x1, cut.Item1));
				path.Add((x1, edgeZ));
			}
			path.Add((xEnd, edgeZ));
			return BuildCurveSample(path);
		}

		/// <summary>
		/// Turns (along-curve, elevation) pairs into world points on the original curve.
		/// </summary>
		private CurveSample BuildCurveSample(List<(double along, double z)> path)
		{
			// A path with no usable notch holds only its two end points, so it returns null and is
			// not queued.
			if (path.Count < 3) return null;

			var points = new List<XYZ>();
			foreach (var (along, z) in path)
			{
				try
				{
					// One point that cannot be evaluated discards the whole path.
					XYZ p = _origCurve.Evaluate(along, false);
					points.Add(new XYZ(p.X, p.Y, z));
				}
				catch
				{
					return null;
				}
			}
			if (points.Count < 3) return null;

			return new CurveSample
			{
				Start   = points[0],
				End     = points[points.Count - 1],
				Samples = points,
			};
		}

		// ════════════════════════════════════════════════════════════════════
		// REPLAY — CUTS AS OPENINGS
		// ════════════════════════════════════════════════════════════════════

		public void ApplyCutsAndOpenings(List<WallSpan> segments)
		{
			if (segments == null || segments.Count == 0) return;

			// Unlike Replay, this attaches void cuts before openings, and it sends the openings
			// through ReplayOpeningsAsCuts.
			ReplayFamilyInstances(segments);
			ReplayVoidCuts(segments);
			ReplayOpeningsAsCuts(segments);
		}

		/// <summary>
		/// Recreates every captured opening, and every void cut that crosses at
		/// least two edges of a segment, as a wall opening on that segment.
		/// </summary>
		private void ReplayOpeningsAsCuts(List<WallSpan> segments)
		{
			foreach (var rec in _openings)
			{
				double a0 = Math.Min(rec.StartX, rec.EndX);
				double a1 = Math.Max(rec.StartX, rec.EndX);
				foreach (var span in segments)
				{
					double x0 = Math.Max(a0, span.XStart);
					double x1 = Math.Min(a1, span.XEnd);
					double z0 = Math.Max(rec.BottomZ, span.ZBottom);
					double z1 = Math.Min(rec.TopZ, span.ZTop);
					if (x1 - x0 < 0.001 || z1 - z0 < 0.001) continue;

					int sidesCrossed = (a0 < span.XStart - 0.0001 ? 1 : 0)
						+ (a1 > span.XEnd + 0.0001 ? 1 : 0)
						+ (rec.BottomZ < span.ZBottom - 0.0001 ? 1 : 0)
						+ (rec.TopZ > span.ZTop + 0.0001 ? 1 : 0);
					// Real openings are always recreated. A void cut becomes an opening only when
					// it crosses two or more edges, which are the cuts BuildProfileHoles passes
					// over.
					if (rec.IsVoidCut && sidesCrossed < 2) continue;

					try
					{
						XYZ p0 = _origCurve.Evaluate(x0, false);
						XYZ p1 = _origCurve.Evaluate(x1, false);
						// NewOpening takes two opposite corners on the wall, so the clipped along
						// range is turned back into world XY on the original curve.
						_doc.Create.NewOpening(span.Wall, new XYZ(p0.X, p0.Y, z0), new XYZ(p1.X, p1.Y, z1));
						DebugLog.AppendLog(Resources.Strings.bqh() + span.WallId
							+ Resources.Strings.bqI()
							+ x0.ToString(Resources.Strings.UJ())
							+ Resources.Strings.cD()
							+ x1.ToString(Resources.Strings.UJ())
							+ Resources.Strings.bqi()
							+ (rec.IsVoidCut ? Resources.Strings.bqj() : Resources.Strings.bqJ())
							+ Resources.Strings.bA());
					}
					catch
					{
						Warnings.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.bqK(), Resources.Strings.bqk()));
					}
				}
			}
		}

		// ════════════════════════════════════════════════════════════════════
		// REPLAY — FAMILY INSTANCES
		// ════════════════════════════════════════════════════════════════════

		private void ReplayFamilyInstances(List<WallSpan> segments)
		{
			DebugLog.AppendLog(Resources.Strings.bqL() + _families.Count + Resources.Strings.bql());

			foreach (var fi in _families)
			{
				// FindSegment returns null only for an empty list.
				var seg = FindSegment(segments, fi.WallParameter, fi.Location.Z);
				if (seg == null)
				{
					DebugLog.AppendLog(Resources.Strings.bqM());
					Warnings.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.bqm(), Resources.Strings.bqN()));
					continue;
				}

				try
				{
					// Have to activate the FamilySymbol if inactive
					var fst = _doc.GetElement(fi.SymbolId) as FamilySymbol;
					if (fst == null) { DebugLog.AppendLog(Resources.Strings.bqn()); continue; }
					// An inactive symbol must be activated before it can be placed.
					if (!fst.IsActive) fst.Activate();

					// The instance is placed back at its original world point, hosted on the
					// chosen segment wall and that wall's level, as non-structural.
					var newFi = _doc.Create.NewFamilyInstance(
						fi.Location, fst, seg.Wall,
						_doc.GetElement(seg.Wall.LevelId) as Level,
						StructuralType.NonStructural);

					if (newFi == null)
					{
						DebugLog.AppendLog(Resources.Strings.bqO());
						Warnings.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.bqo(), Resources.Strings.bqP()));
						continue;
					}

					// Each flip is compared and toggled so the new instance matches the recorded
					// facing and hand orientation.
					if (newFi.FacingFlipped != fi.FacingFlipped) newFi.flipFacing();
					if (newFi.HandFlipped   != fi.HandFlipped)   newFi.flipHand();

					RestoreParameters(newFi, fi.Parameters);
					// Regenerating lets the FindInserts check below see the new instance; that
					// check only feeds the log.
					try { _doc.Regenerate(); } catch { }

					bool hosted = false;
					try
					{
						IList<ElementId> ins = seg.Wall?.FindInserts(true, false, true, true);
						hosted = (ins != null) && ins.Contains(newFi.Id);
					}
					catch { }

					DebugLog.AppendLog(Resources.Strings.bqp() + seg.WallId
						+ Resources.Strings.bqQ() + newFi.Id
						+ Resources.Strings.bqq() + hosted);
				}
				catch (Exception ex)
				{
					DebugLog.AppendLog(Resources.Strings.bqR() + ex.Message);
					Warnings.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.bqr(), Resources.Strings.bqS()));
				}
			}
		}

		// ════════════════════════════════════════════════════════════════════
		// REPLAY — OPENINGS
		// ════════════════════════════════════════════════════════════════════

		private void ReplayOpenings(List<WallSpan> segments)
		{
			foreach (var op in _openings)
			{
				// Replay also sends void-cut records here, so each sketch loop is recreated as a
				// rectangular opening on every segment it overlaps.
				ReplayOpening(op, segments);
			}
		}

		/// <summary>
		/// Recreates one captured opening on every segment it overlaps,
		/// clipped to that segment.
		/// </summary>
		private void ReplayOpening(OpeningCutRecord op, List<WallSpan> segments)
		{
			double a0 = Math.Min(op.StartX, op.EndX);
			double a1 = Math.Max(op.StartX, op.EndX);
			foreach (var span in segments)
			{
				double x0 = Math.Max(a0, span.XStart);
				double x1 = Math.Min(a1, span.XEnd);
				double z0 = Math.Max(op.BottomZ, span.ZBottom);
				double z1 = Math.Min(op.TopZ, span.ZTop);
				// The threshold here is 0.0001, finer than the 0.001 used by ReplayOpeningsAsCuts
				// and BuildProfileHoles.
				if (x1 - x0 < 0.0001 || z1 - z0 < 0.0001) continue;

				try
				{
					XYZ p0 = _origCurve.Evaluate(x0, false);
					XYZ p1 = _origCurve.Evaluate(x1, false);
					_doc.Create.NewOpening(span.Wall, new XYZ(p0.X, p0.Y, z0), new XYZ(p1.X, p1.Y, z1));
					DebugLog.AppendLog(Resources.Strings.bqs() + span.WallId
						+ Resources.Strings.bqI()
						+ x0.ToString(Resources.Strings.UJ())
						+ Resources.Strings.cD()
						+ x1.ToString(Resources.Strings.UJ())
						+ Resources.Strings.S());
				}
				catch
				{
					Warnings.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.bqK(), Resources.Strings.bqk()));
				}
			}
		}

		// ════════════════════════════════════════════════════════════════════
		// REPLAY — INSTANCE VOID CUTS
		// ════════════════════════════════════════════════════════════════════

		private void ReplayVoidCuts(List<WallSpan> segments)
		{
			foreach (var cId in _cuts)
			{
				var ce = _doc.GetElement(cId);
				if (ce == null) continue;

				var bb = ce.get_BoundingBox(null);
				if (bb == null) continue;

				foreach (var span in segments)
				{
					// Only elevation is compared, so a void is added to every segment whose height
					// band overlaps its box, whatever its along position.
					if (bb.Max.Z < span.ZBottom - 1e-06 || bb.Min.Z > span.ZTop + 1e-06) continue;

					try
					{
						// Segments that cannot take a void cut are skipped without a warning; only
						// an exception adds one.
						if (InstanceVoidCutUtils.CanBeCutWithVoid(span.Wall))
							InstanceVoidCutUtils.AddInstanceVoidCut(_doc, span.Wall, ce);
					}
					catch
					{
						Warnings.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.bqT(), Resources.Strings.bqt()));
					}
				}
			}
		}

		// ═══════════════════════ helpers ═════════════════════════════════

		private double ProjectAlongCurve(XYZ p)
		{
			if (_origCurve == null) return 0;
			try
			{
				// This returns the raw curve parameter of the nearest point. If projection gives
				// nothing or throws, the curve's start parameter is used, which treats the point
				// as lying at the start.
				var proj = _origCurve.Project(p);
				return proj?.Parameter ?? _origCurve.GetEndParameter(0);
			}
			catch
			{
				return _origCurve.GetEndParameter(0);
			}
		}

		/// <summary>
		/// Segment covering both the along-curve position and the elevation; else
		/// one covering the position; else the one whose end lies nearest to it.
		/// </summary>
		private static WallSpan FindSegment(List<WallSpan> segments, double along, double z)
		{
			// For example, with segments 0..5 and 5..10 and along 12, neither covers the point, so
			// the second wins at distance 2; OrderBy keeps the earlier of equal distances.
			var seg = segments.FirstOrDefault(s => s.IsWithinX(along) && s.IsWithinZ(z));
			if (seg != null) return seg;

			seg = segments.FirstOrDefault(s => s.IsWithinX(along));
			if (seg != null) return seg;

			return segments
				.OrderBy(s => Math.Min(Math.Abs(s.XStart - along), Math.Abs(s.XEnd - along)))
				.FirstOrDefault();
		}

		private static List<(Definition, StorageType, object)> SnapshotParameters(Element el)
		{
			var res = new List<(Definition, StorageType, object)>();
			foreach (Parameter p in el.Parameters)
			{
				// Read-only and storage-less parameters are skipped because they cannot be set
				// back.
				if (p.IsReadOnly) continue;
				if (p.StorageType == StorageType.None) continue;

				object val = null;
				switch (p.StorageType)
				{
					case StorageType.Double:     val = p.AsDouble();      break;
					case StorageType.Integer:    val = p.AsInteger();     break;
					// A null string is stored as empty so it can still be restored.
					case StorageType.String:     val = p.AsString() ?? ""; break;
					case StorageType.ElementId:  val = p.AsElementId();   break;
				}
				if (val == null) continue;
				res.Add((p.Definition, p.StorageType, val));
			}
			return res;
		}

		private static void RestoreParameters(Element el,
			List<(Definition def, StorageType st, object val)> snap)
		{
			foreach (var (def, st, val) in snap)
			{
				// Parameters are matched by Definition, and any that is missing or read-only on
				// the new element is skipped. The casts match the boxed types stored by
				// SnapshotParameters.
				var p = el.get_Parameter(def);
				if (p == null || p.IsReadOnly) continue;
				try
				{
					switch (st)
					{
						case StorageType.Double:    p.Set((double)val); break;
						case StorageType.Integer:   p.Set((int)val);    break;
						case StorageType.String:    p.Set((string)val); break;
						case StorageType.ElementId: p.Set((ElementId)val); break;
					}
				}
				catch { /* skip parameters that can't be restored */ }
			}
		}

		// ── captured records ────────────────────────────────────────────────

		private class FamilyInsertRecord
		{
			public ElementId SymbolId;
			public XYZ       Location;
			/// <summary>
			/// This is a raw parameter along the original curve, taken from ProjectAlongCurve.
			/// </summary>
			public double    WallParameter;
			public bool      FacingFlipped;
			public bool      HandFlipped;
			public bool      Mirrored;
			/// <summary>
			/// Writable values keyed by definition, as produced by SnapshotParameters.
			/// </summary>
			public List<(Definition def, StorageType st, object val)> Parameters;
		}

		private class OpeningCutRecord
		{
			/// <summary>
			/// StartX and EndX are parameters along the original curve and are not necessarily in
			/// order.
			/// </summary>
			public double    StartX;
			public double    EndX;
			public double    BottomZ;
			public double    TopZ;
			public XYZ       StartPoint;
			public XYZ       EndPoint;
			/// <summary>
			/// True for inner sketch loops and false for openings read from BoundaryRect.
			/// </summary>
			public bool      IsVoidCut;
			public List<XYZ> Outline;
		}
	}
}
