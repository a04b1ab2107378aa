/*
 * Decides whether host or linked-model elements are visible in one Revit view by combining
 * category hiding, per-element hiding, temporary hide/isolate, disabled view filters and a
 * vertical view-range test. The constructor reads the view's filters and extents once and stores
 * them in fields that every later call reads. IsElementVisible answers for host elements and
 * builds the set of filter-hidden ids on first need. CreateVisibilityFilter builds a
 * VisibilityFilter for one linked document, converting the Z range into link coordinates and
 * building an Outline from the stored extents. Both paths share one per-category cache, and
 * failing API calls fall back to a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace App.Failures;

internal sealed class ViewVisibilityFilter
{
	/// <summary>
	/// One disabled view filter: either a fixed id list from a selection filter, or category ids
	/// plus an element filter from a parameter filter. HasParameterMatch marks rules that
	/// CollectHiddenIds skips for linked documents.
	/// </summary>
	private sealed class FilterRule2
	{
		public ICollection<ElementId> CategoryIds;

		public ICollection<ElementId> ElementIds;

		public ElementFilter Filter;

		public bool HasParameterMatch;
	}

	/// <summary>
	/// Visibility test for the elements of one linked document, with Z limits already in link
	/// coordinates. Category hiding still goes through the owner's cache, so it follows the host
	/// view's settings; Outline is null when no bounds apply.
	/// </summary>
	internal sealed class VisibilityFilter
	{
		private readonly ViewVisibilityFilter _owner;

		private readonly HashSet<string> _hiddenIds;

		private readonly Document _document;

		private readonly bool _checkRange;

		private readonly double _minZ;

		private readonly double _maxZ;

		private readonly double _levelElevation;

		private readonly Outline _outline;

		public Outline Outline => _outline;

		internal VisibilityFilter(ViewVisibilityFilter owner, Outline outline, HashSet<string> hiddenIds, Document document, bool checkRange, double minZ, double maxZ, double levelElevation)
		{
			_owner = owner;
			_outline = outline;
			_hiddenIds = hiddenIds;
			_document = document;
			_checkRange = checkRange;
			_minZ = minZ;
			_maxZ = maxZ;
			_levelElevation = levelElevation;
		}

		/// <summary>
		/// Checks, in order, the category, the filter-hidden id set and the Z range. It does not
		/// check per-element hiding, temporary isolate or view-specific elements as
		/// IsElementVisible does. A null id set means no filters apply.
		/// </summary>
		public bool IsVisible(Element element, Category category)
		{
			if (_owner.IsCategoryHidden(category))
			{
				return false;
			}
			// Ids are compared as ElementId.ToString strings, the same form CollectHiddenIds
			// stores.
			if (_hiddenIds != null && _hiddenIds.Contains(element.Id.ToString()))
			{
				return false;
			}
			if (!_checkRange)
			{
				return true;
			}
			return ViewVisibilityFilter.IsInViewRange(element, _document, _minZ, _maxZ, _levelElevation);
		}
	}

	/// <summary>
	/// The literal ±100000.0 used below marks an unbounded limit; ToLinkZ and BuildOutline treat
	/// values at or beyond it as unbounded.
	/// </summary>
	private const double RangeLimit = 100000.0;

	private const double Tolerance = 0.0001;

	private readonly Document _document;

	private readonly View _view;

	/// <summary>
	/// Keyed by category id string; true when the category or any ancestor is hidden in the view.
	/// </summary>
	private readonly Dictionary<string, bool> _categoryHidden = new Dictionary<string, bool>(StringComparer.Ordinal);

	private readonly List<FilterRule2> _hiddenFilters = new List<FilterRule2>();

	/// <summary>
	/// Null until IsElementVisible first needs it, then reused for later host elements.
	/// </summary>
	private HashSet<string> _hiddenIds;

	/// <summary>
	/// Set once a section box, crop box or plan view range supplied extents; BuildOutline returns
	/// null without it.
	/// </summary>
	private bool _hasBounds;

	/// <summary>
	/// Set only for plan views where a cut, clip or depth plane resolved; it enables every Z test.
	/// </summary>
	private bool _hasViewRange;

	private double _minX = -100000.0;

	private double _maxX = 100000.0;

	private double _minY = -100000.0;

	private double _maxY = 100000.0;

	private double _minZ = -100000.0;

	private double _maxZ = 100000.0;

	/// <summary>
	/// NaN disables the same-level fallback in IsInViewRange.
	/// </summary>
	private double _levelElevation = double.NaN;

	/// <summary>
	/// Outline Z limits, wider than the view range: padded by a fixed margin and stretched to
	/// adjacent levels.
	/// </summary>
	private double _outlineMinZ = -100000.0;

	private double _outlineMaxZ = 100000.0;

	public ViewVisibilityFilter(Document document, View view)
	{
		_document = document;
		_view = view;
		CollectHiddenFilters();
		ReadViewExtents();
	}

	/// <summary>
	/// Cheap checks come first and the filter-id set is built last, on first need; any check whose
	/// API call throws is treated as not hiding the element.
	/// </summary>
	public bool IsElementVisible(Element element)
	{
		if (element == null || !element.IsValidObject)
		{
			return false;
		}
		Category category = null;
		try
		{
			category = element.Category;
		}
		catch
		{
		}
		if (IsCategoryHidden(category))
		{
			return false;
		}
		try
		{
			if (element.IsHidden(_view))
			{
				return false;
			}
		}
		catch
		{
		}
		try
		{
			if (_view.IsTemporaryHideIsolateActive() && !_view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id))
			{
				return false;
			}
		}
		catch
		{
		}
		// Elements owned by a single view skip the Z test.
		if (_hasViewRange)
		{
			bool viewSpecific = false;
			try
			{
				viewSpecific = element.ViewSpecific;
			}
			catch
			{
			}
			if (!viewSpecific && !IsInViewRange(element, _document, _minZ, _maxZ, _levelElevation))
			{
				return false;
			}
		}
		if (_hiddenFilters.Count > 0)
		{
			if (_hiddenIds == null)
			{
				_hiddenIds = CollectHiddenIds(_document, isHostDocument: true);
			}
			if (_hiddenIds.Contains(element.Id.ToString()))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Only instance hiding and category hiding apply to the link itself; no range or filter test.
	/// </summary>
	public bool IsLinkVisible(RevitLinkInstance link)
	{
		if (link == null)
		{
			return false;
		}
		try
		{
			if (link.IsHidden(_view))
			{
				return false;
			}
		}
		catch
		{
		}
		Category category = null;
		try
		{
			category = link.Category;
		}
		catch
		{
		}
		return !IsCategoryHidden(category);
	}

	/// <summary>
	/// Selection-filter ids belong to the host, so CollectHiddenIds skips them here. If the
	/// transform flips Z, host range 10..20 may map to -10..-20, and the swap restores min &lt;=
	/// max as -20..-10.
	/// </summary>
	public VisibilityFilter CreateVisibilityFilter(Transform transform, Document linkDocument)
	{
		HashSet<string> hiddenIds = ((_hiddenFilters.Count > 0) ? CollectHiddenIds(linkDocument, isHostDocument: false) : null);
		double minZ = -100000.0;
		double maxZ = 100000.0;
		double levelElevation = double.NaN;
		if (_hasViewRange)
		{
			minZ = ToLinkZ(transform, _minZ);
			maxZ = ToLinkZ(transform, _maxZ);
			if (minZ > maxZ)
			{
				double swap = minZ;
				minZ = maxZ;
				maxZ = swap;
			}
			if (!double.IsNaN(_levelElevation))
			{
				levelElevation = ToLinkZ(transform, _levelElevation);
			}
		}
		return new VisibilityFilter(this, BuildOutline(transform), hiddenIds, linkDocument, _hasViewRange, minZ, maxZ, levelElevation);
	}

	/// <summary>
	/// Maps a host Z into link space by inverse-transforming (0, 0, z) and keeping only Z. Example:
	/// a link raised 3 units turns host z 10 into link z 7. NaN and the ±100000 sentinels pass
	/// through unchanged so unbounded limits stay unbounded.
	/// </summary>
	private static double ToLinkZ(Transform transform, double z)
	{
		if (double.IsNaN(z) || z <= -100000.0 || z >= 100000.0)
		{
			return z;
		}
		try
		{
			if (transform == null || transform.IsIdentity)
			{
				return z;
			}
			return transform.Inverse.OfPoint(new XYZ(0.0, 0.0, z)).Z;
		}
		catch
		{
			return z;
		}
	}

	/// <summary>
	/// Takes all eight corners of the element's model bounding box through the box transform to
	/// find its true bottom and top. No box counts as visible; anything entirely above maxZ is
	/// hidden; anything reaching minZ is visible.
	/// </summary>
	private static bool IsInViewRange(Element element, Document document, double minZ, double maxZ, double levelElevation)
	{
		BoundingBoxXYZ boundingBoxXYZ = null;
		try
		{
			boundingBoxXYZ = element.get_BoundingBox(null);
		}
		catch
		{
		}
		if (boundingBoxXYZ == null || boundingBoxXYZ.Min == null || boundingBoxXYZ.Max == null)
		{
			return true;
		}
		double bottom = double.MaxValue;
		double top = double.MinValue;
		Transform transform = boundingBoxXYZ.Transform;
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				for (int k = 0; k < 2; k++)
				{
					XYZ point = new XYZ((i == 0) ? boundingBoxXYZ.Min.X : boundingBoxXYZ.Max.X, (j == 0) ? boundingBoxXYZ.Min.Y : boundingBoxXYZ.Max.Y, (k == 0) ? boundingBoxXYZ.Min.Z : boundingBoxXYZ.Max.Z);
					if (transform != null && !transform.IsIdentity)
					{
						point = transform.OfPoint(point);
					}
					if (point.Z < bottom)
					{
						bottom = point.Z;
					}
					if (point.Z > top)
					{
						top = point.Z;
					}
				}
			}
		}
		if (bottom > maxZ + 0.0001)
		{
			return false;
		}
		if (top >= minZ - 0.0001)
		{
			return true;
		}
		// Only elements entirely below the range reach here; they stay visible when the level
		// LevelLookup.Of gives them lies within 0.0328... of levelElevation. Example: range 0..4,
		// element -3..-1 falls through to this check.
		if (double.IsNaN(levelElevation) || document == null)
		{
			return false;
		}
		Level level = LevelLookup.Of(document, element);
		if (level == null)
		{
			return false;
		}
		try
		{
			return Math.Abs(level.Elevation - levelElevation) < 0.03280839895013123;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Results are cached per id; a visible category still counts as hidden when its parent is
	/// hidden, so a subcategory of a hidden category returns true.
	/// </summary>
	private bool IsCategoryHidden(Category category)
	{
		if (category == null)
		{
			return false;
		}
		string text;
		try
		{
			text = category.Id.ToString();
		}
		catch
		{
			return false;
		}
		if (_categoryHidden.TryGetValue(text, out var value))
		{
			return value;
		}
		// Storing false before querying makes a repeated category in the parent chain return false
		// instead of recursing without end.
		_categoryHidden[text] = false;
		try
		{
			value = _view.GetCategoryHidden(category.Id);
		}
		catch
		{
			value = false;
		}
		if (!value)
		{
			Category parent = null;
			try
			{
				parent = category.Parent;
			}
			catch
			{
			}
			if (parent != null)
			{
				value = IsCategoryHidden(parent);
			}
		}
		_categoryHidden[text] = value;
		return value;
	}

	/// <summary>
	/// Keeps only filters whose visibility is switched off. Selection filters with no ids and
	/// parameter filters with neither categories nor an element filter are dropped.
	/// </summary>
	private void CollectHiddenFilters()
	{
		ICollection<ElementId> filterIds = null;
		try
		{
			filterIds = _view.GetFilters();
		}
		catch
		{
		}
		if (filterIds == null)
		{
			return;
		}
		foreach (ElementId item in filterIds)
		{
			bool filterVisibility = true;
			try
			{
				filterVisibility = _view.GetFilterVisibility(item);
			}
			catch
			{
			}
			if (filterVisibility)
			{
				continue;
			}
			Element element = _document.GetElement(item);
			if (element is SelectionFilterElement { } selectionFilterElement)
			{
				ICollection<ElementId> elementIds = null;
				try
				{
					elementIds = selectionFilterElement.GetElementIds();
				}
				catch
				{
				}
				if (elementIds != null && elementIds.Count > 0)
				{
					_hiddenFilters.Add(new FilterRule2
					{
						ElementIds = elementIds
					});
				}
			}
			else if (element is ParameterFilterElement parameterFilterElement)
			{
				ICollection<ElementId> categoryIds = null;
				try
				{
					categoryIds = parameterFilterElement.GetCategories();
				}
				catch
				{
				}
				ElementFilter elementFilter = null;
				try
				{
					elementFilter = parameterFilterElement.GetElementFilter();
				}
				catch
				{
				}
				if ((categoryIds != null && categoryIds.Count != 0) || elementFilter != null)
				{
					bool hasParameterMatch = false;
					try
					{
						ISet<ElementId> elementFilterParameters = parameterFilterElement.GetElementFilterParameters();
						if (elementFilterParameters != null)
						{
							foreach (ElementId parameterId in elementFilterParameters)
							{
								// Built-in parameters have negative ids; a non-negative id is a
								// parameter defined in this document, so the rule is skipped for
								// links.
								if (ElementIdHelper.GetValue(parameterId) >= 0)
								{
									hasParameterMatch = true;
									break;
								}
							}
						}
					}
					catch
					{
					}
					_hiddenFilters.Add(new FilterRule2
					{
						CategoryIds = categoryIds,
						Filter = elementFilter,
						HasParameterMatch = hasParameterMatch
					});
				}
			}
		}
	}

	/// <summary>
	/// Returns the union of ids hidden by all rules. For the host, selection ids are added
	/// directly; every rule that is not skipped queries non-type elements, narrowed by its
	/// categories and element filter. A collector exception drops only that rule's ids.
	/// </summary>
	private HashSet<string> CollectHiddenIds(Document document, bool isHostDocument)
	{
		HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
		foreach (FilterRule2 item in _hiddenFilters)
		{
			if (item.ElementIds != null)
			{
				if (!isHostDocument)
				{
					continue;
				}
				foreach (ElementId elementId in item.ElementIds)
				{
					hashSet.Add(elementId.ToString());
				}
			}
			else
			{
				if (!isHostDocument && item.HasParameterMatch)
				{
					continue;
				}
				try
				{
					FilteredElementCollector filteredElementCollector = new FilteredElementCollector(document).WhereElementIsNotElementType();
					if (item.CategoryIds != null && item.CategoryIds.Count > 0)
					{
						filteredElementCollector = filteredElementCollector.WherePasses(new ElementMulticategoryFilter(item.CategoryIds));
					}
					if (item.Filter != null)
					{
						filteredElementCollector = filteredElementCollector.WherePasses(item.Filter);
					}
					foreach (ElementId elementId in filteredElementCollector.ToElementIds())
					{
						hashSet.Add(elementId.ToString());
					}
				}
				catch
				{
				}
			}
		}
		return hashSet;
	}

	/// <summary>
	/// A 3D view with an active section box supplies X, Y and Z; otherwise an active crop box
	/// supplies only X and Y. Plan views then take Z from the view range, the order in which they
	/// are read letting the range override crop-box values.
	/// </summary>
	private void ReadViewExtents()
	{
		try
		{
			BoundingBoxXYZ boundingBoxXYZ = null;
			bool includeZ = false;
			if (_view is View3D { IsSectionBoxActive: not false } view3D)
			{
				try
				{
					boundingBoxXYZ = view3D.GetSectionBox();
				}
				catch
				{
				}
				includeZ = true;
			}
			else
			{
				bool cropBoxActive = false;
				try
				{
					cropBoxActive = _view.CropBoxActive;
				}
				catch
				{
				}
				if (cropBoxActive)
				{
					try
					{
						boundingBoxXYZ = _view.CropBox;
					}
					catch
					{
					}
				}
			}
			if (boundingBoxXYZ != null)
			{
				ApplyExtents(boundingBoxXYZ, includeZ);
			}
		}
		catch
		{
		}
		if (!(_view is ViewPlan { } viewPlan))
		{
			return;
		}
		try
		{
			PlanViewRange viewRange = viewPlan.GetViewRange();
			double? topClip = GetPlaneElevation(viewPlan, viewRange, PlanViewPlane.TopClipPlane);
			double? cut = GetPlaneElevation(viewPlan, viewRange, PlanViewPlane.CutPlane);
			double? viewDepth = GetPlaneElevation(viewPlan, viewRange, PlanViewPlane.ViewDepthPlane);
			// Floor plans span view depth up to the cut plane; ceiling plans span the cut plane up
			// to the top clip plane.
			bool isCeiling = ((View)viewPlan).ViewType == ViewType.CeilingPlan;
			double? top = (isCeiling ? topClip : (cut ?? topClip));
			double? bottom = (isCeiling ? (cut ?? viewDepth) : viewDepth);
			if (top.HasValue)
			{
				_maxZ = top.Value;
				_hasBounds = true;
				_hasViewRange = true;
			}
			if (bottom.HasValue)
			{
				_minZ = bottom.Value;
				_hasBounds = true;
				_hasViewRange = true;
			}
			// Example: range 10..14, level below at -5 and above at 30: the outline starts at 10 -
			// 13.12 = -3.12 and 14 + 13.12 = 27.12, then widens to -5..30 because both levels lie
			// farther out.
			_outlineMinZ = ((_minZ > -100000.0) ? (_minZ - 13.123359580052494) : (-100000.0));
			_outlineMaxZ = ((_maxZ < 100000.0) ? (_maxZ + 13.123359580052494) : 100000.0);
			try
			{
				Level genLevel = ((View)viewPlan).GenLevel;
				if (genLevel != null)
				{
					// Ceiling plans leave _levelElevation NaN, so they get no same-level fallback.
					if (!isCeiling)
					{
						_levelElevation = genLevel.Elevation;
					}
					Level levelBelow = GetAdjacentLevel(genLevel, -1);
					Level levelAbove = GetAdjacentLevel(genLevel, 1);
					if (levelBelow != null && !(levelBelow.Elevation >= _outlineMinZ))
					{
						_outlineMinZ = levelBelow.Elevation;
					}
					if (levelAbove != null && !(levelAbove.Elevation <= _outlineMaxZ))
					{
						_outlineMaxZ = levelAbove.Elevation;
					}
				}
			}
			catch
			{
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Transforms all eight box corners to model space and takes their axis-aligned bounds. Z is
	/// kept only for section boxes; a crop box's Z is ignored.
	/// </summary>
	private void ApplyExtents(BoundingBoxXYZ box, bool includeZ)
	{
		Transform transform = box.Transform;
		XYZ min = box.Min;
		XYZ max = box.Max;
		if (min == null || max == null)
		{
			return;
		}
		double minX = double.MaxValue;
		double minY = double.MaxValue;
		double minZ = double.MaxValue;
		double maxX = double.MinValue;
		double maxY = double.MinValue;
		double maxZ = double.MinValue;
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				for (int k = 0; k < 2; k++)
				{
					XYZ point = new XYZ((i == 0) ? min.X : max.X, (j == 0) ? min.Y : max.Y, (k == 0) ? min.Z : max.Z);
					if (transform != null && !transform.IsIdentity)
					{
						point = transform.OfPoint(point);
					}
					if (point.X < minX)
					{
						minX = point.X;
					}
					if (point.X > maxX)
					{
						maxX = point.X;
					}
					if (point.Y < minY)
					{
						minY = point.Y;
					}
					if (point.Y > maxY)
					{
						maxY = point.Y;
					}
					if (point.Z < minZ)
					{
						minZ = point.Z;
					}
					if (point.Z > maxZ)
					{
						maxZ = point.Z;
					}
				}
			}
		}
		_minX = minX;
		_maxX = maxX;
		_minY = minY;
		_maxY = maxY;
		if (includeZ)
		{
			_minZ = minZ;
			_maxZ = maxZ;
		}
		_hasBounds = true;
	}

	/// <summary>
	/// Returns null without bounds or when every limit is unbounded. Maps the host box into link
	/// space through the inverse transform and pads any axis thinner than 0.0001, so a flat Z of 5
	/// becomes 4.9999..5.0001.
	/// </summary>
	private Outline BuildOutline(Transform linkTransform)
	{
		if (!_hasBounds)
		{
			return null;
		}
		double minZ = (_hasViewRange ? _outlineMinZ : _minZ);
		double maxZ = (_hasViewRange ? _outlineMaxZ : _maxZ);
		if (_minX <= -100000.0 && _maxX >= 100000.0 && _minY <= -100000.0 && _maxY >= 100000.0 && minZ <= -100000.0 && maxZ >= 100000.0)
		{
			return null;
		}
		Transform transform = ((linkTransform != null && !linkTransform.IsIdentity) ? linkTransform.Inverse : null);
		double outMinX = double.MaxValue;
		double outMinY = double.MaxValue;
		double outMinZ = double.MaxValue;
		double outMaxX = double.MinValue;
		double outMaxY = double.MinValue;
		double outMaxZ = double.MinValue;
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				for (int k = 0; k < 2; k++)
				{
					XYZ point = new XYZ((i == 0) ? _minX : _maxX, (j == 0) ? _minY : _maxY, (k == 0) ? minZ : maxZ);
					if (transform != null)
					{
						point = transform.OfPoint(point);
					}
					if (point.X < outMinX)
					{
						outMinX = point.X;
					}
					if (point.X > outMaxX)
					{
						outMaxX = point.X;
					}
					if (point.Y < outMinY)
					{
						outMinY = point.Y;
					}
					if (point.Y > outMaxY)
					{
						outMaxY = point.Y;
					}
					if (point.Z < outMinZ)
					{
						outMinZ = point.Z;
					}
					if (point.Z > outMaxZ)
					{
						outMaxZ = point.Z;
					}
				}
			}
		}
		if (outMaxX - outMinX < 0.0001)
		{
			outMinX -= 0.0001;
			outMaxX += 0.0001;
		}
		if (outMaxY - outMinY < 0.0001)
		{
			outMinY -= 0.0001;
			outMaxY += 0.0001;
		}
		if (outMaxZ - outMinZ < 0.0001)
		{
			outMinZ -= 0.0001;
			outMaxZ += 0.0001;
		}
		try
		{
			return new Outline(new XYZ(outMinX, outMinY, outMinZ), new XYZ(outMaxX, outMaxY, outMaxZ));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Plane elevation is its level's elevation plus the offset, for example level 10 with offset 4
	/// gives 14; null when the level cannot be resolved.
	/// </summary>
	private double? GetPlaneElevation(ViewPlan viewPlan, PlanViewRange viewRange, PlanViewPlane plane)
	{
		ElementId levelId;
		double offset;
		try
		{
			levelId = viewRange.GetLevelId(plane);
			offset = viewRange.GetOffset(plane);
		}
		catch
		{
			return null;
		}
		Level level = ResolveLevel(viewPlan, levelId);
		if (level != null)
		{
			return level.Elevation + offset;
		}
		return null;
	}

	/// <summary>
	/// A real level id resolves directly; the Current, LevelAbove and LevelBelow markers are
	/// resolved relative to the view's GenLevel.
	/// </summary>
	private Level ResolveLevel(ViewPlan viewPlan, ElementId levelId)
	{
		if (levelId == null || levelId == ElementId.InvalidElementId)
		{
			return null;
		}
		if (_document.GetElement(levelId) is Level result)
		{
			return result;
		}
		Level level = null;
		try
		{
			level = viewPlan.GenLevel;
		}
		catch
		{
		}
		if (level == null)
		{
			return null;
		}
		try
		{
			if (levelId == PlanViewRange.Current)
			{
				return level;
			}
			if (levelId == PlanViewRange.LevelAbove)
			{
				return GetAdjacentLevel(level, 1);
			}
			if (levelId == PlanViewRange.LevelBelow)
			{
				return GetAdjacentLevel(level, -1);
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// Sorts every level in the document by elevation on each call; step -1 gives the next lower
	/// level, +1 the next higher, and null at either end or when the level is missing.
	/// </summary>
	private Level GetAdjacentLevel(Level level, int step)
	{
		try
		{
			List<Level> list = (from lvl in new FilteredElementCollector(_document).OfClass(typeof(Level)).Cast<Level>()
				orderby lvl.Elevation
				select lvl).ToList();
			int index = list.FindIndex((Level lvl) => lvl.Id == level.Id);
			if (index < 0)
			{
				return null;
			}
			int target = index + step;
			if (target < 0 || target >= list.Count)
			{
				return null;
			}
			return list[target];
		}
		catch
		{
			return null;
		}
	}
}
