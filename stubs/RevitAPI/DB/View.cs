// Stand-in for Revit's API: Autodesk.Revit.DB.View, a view; keeps what the code sets (scale, crop box, detail level,
// hidden categories and elements, graphic overrides per element, category, filter and link, workset visibility).
// Drawing the view (regeneration) is Revit's own engine and is not done here.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private Dictionary<ElementId, bool> _hiddenCategories = new Dictionary<ElementId, bool>();
        private Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private List<ElementId> _filters = new List<ElementId>();
        private Dictionary<ElementId, bool> _filterVisibility = new Dictionary<ElementId, bool>();
        private Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private Dictionary<ElementId, RevitLinkGraphicsSettings> _linkOverrides = new Dictionary<ElementId, RevitLinkGraphicsSettings>();
        private Dictionary<WorksetId, WorksetVisibility> _worksetVisibility = new Dictionary<WorksetId, WorksetVisibility>();
        private HashSet<ElementId> _hiddenElements = new HashSet<ElementId>();
        private HashSet<ElementId> _isolated;

        /// <summary>Views the code doesn't create (plans, sections, legends...) are added by a test through Document.AddElement.</summary>
        public View() { }

        /// <summary>Set by the creation call (or a test) for the kind of view.</summary>
        public ViewType ViewType { get; set; }
        /// <summary>
        /// Any value is kept here; Revit rejects scales outside 1 to 24000.
        /// </summary>
        public int Scale { get; set; } = 100;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public ViewDiscipline Discipline { get; set; }
        public DisplayStyle DisplayStyle { get; set; }
        /// <summary>
        /// Settable here; Revit's IsTemplate is read-only, fixed by how the view was created.
        /// </summary>
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Origin and the three directions are read-only in Revit, taken from the view's
        /// orientation; here they are plain values that nothing updates.
        /// </summary>
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        /// <summary>The level of a plan view (set by its creation call or a test).</summary>
        public Level GenLevel { get; set; }
        /// <summary>Sun settings are Revit's own engine: none here.</summary>
        public SunAndShadowSettings SunAndShadowSettings => null;

        internal ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetPrimaryViewId() => PrimaryViewId;

        /// <summary>A copy with the same settings; with detailing, the view's own elements are copied into it too.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            // No check here that the view can be duplicated with this option; Revit throws where
            // CanViewBeDuplicated would say no.
            var copy = (View)CopyElement();
            int n = 1;
            while (Document.AllElements.OfType<View>().Any(v => v.Name == Name + " Copy " + n)) n++;
            copy.Name = Name + " Copy " + n;
            if (duplicateOption == ViewDuplicateOption.AsDependent) copy.PrimaryViewId = Id;
            Document.AddElement(copy);
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
                foreach (var detail in Document.AllElements.Where(e => e.OwnerViewId == Id).ToList())
                {
                    var detailCopy = detail.CopyElement();
                    detailCopy.OwnerViewId = copy.Id;
                    Document.AddElement(detailCopy);
                }
            return copy.Id;
        }

        protected internal override Element CopyElement()
        {
            var copy = (View)base.CopyElement();
            copy._hiddenCategories = new Dictionary<ElementId, bool>(_hiddenCategories);
            copy._categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(_categoryOverrides);
            copy._elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(_elementOverrides);
            copy._filters = new List<ElementId>(_filters);
            copy._filterVisibility = new Dictionary<ElementId, bool>(_filterVisibility);
            copy._filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(_filterOverrides);
            copy._linkOverrides = new Dictionary<ElementId, RevitLinkGraphicsSettings>(_linkOverrides);
            copy._worksetVisibility = new Dictionary<WorksetId, WorksetVisibility>(_worksetVisibility);
            copy._hiddenElements = new HashSet<ElementId>(_hiddenElements);
            copy._isolated = null;
            copy.PrimaryViewId = ElementId.InvalidElementId;
            return copy;
        }

        public bool AreGraphicsOverridesAllowed() =>
            ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet && ViewType != ViewType.Legend;

        // ---- categories ----
        public bool CanCategoryBeHidden(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.TryGetValue(categoryId, out var h) && h;
        /// <summary>
        /// Any id is kept here, category or not; Revit throws for a category that can't be hidden
        /// in the view.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide) => _hiddenCategories[categoryId] = hide;
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            _categoryOverrides.TryGetValue(categoryId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
            _categoryOverrides[categoryId] = new OverrideGraphicSettings(overrideGraphicSettings);

        // ---- elements ----
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _elementOverrides.TryGetValue(elementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        /// <summary>
        /// Stored even where AreGraphicsOverridesAllowed is false; Revit throws in such views.
        /// </summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            _elementOverrides[elementId] = new OverrideGraphicSettings(overrideGraphicSettings);
        /// <summary>
        /// Any ids are taken here; Revit throws when an element can't be hidden in this view
        /// (Element.CanBeHidden).
        /// </summary>
        public void HideElements(ICollection<ElementId> elementIdSet) { foreach (var id in elementIdSet) _hiddenElements.Add(id); }
        public void UnhideElements(ICollection<ElementId> elementIdSet) { foreach (var id in elementIdSet) _hiddenElements.Remove(id); }
        /// <summary>Stand-in only: whether HideElements hid the element in this view (Element.IsHidden reads it).</summary>
        internal bool IsElementHidden(ElementId id) => _hiddenElements.Contains(id);

        public bool IsTemporaryHideIsolateActive() => _isolated != null;
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id) => _isolated == null || _isolated.Contains(id);
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolated = new HashSet<ElementId>(elementIds);
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => _isolated = null;

        // ---- filters ----
        public ICollection<ElementId> GetFilters() => new List<ElementId>(_filters);
        public void AddFilter(ElementId filterElementId)
        {
            if (_filters.Contains(filterElementId)) throw new ArgumentException("The filter is already applied to the view.");
            _filters.Add(filterElementId);
            _filterVisibility[filterElementId] = true;
        }
        public void RemoveFilter(ElementId filterElementId)
        {
            _filters.Remove(filterElementId);
            _filterVisibility.Remove(filterElementId);
            _filterOverrides.Remove(filterElementId);
        }
        /// <summary>
        /// A filter not applied to the view gives true here; Revit throws for it.
        /// </summary>
        public bool GetFilterVisibility(ElementId filterElementId) => !_filterVisibility.TryGetValue(filterElementId, out var v) || v;
        public void SetFilterVisibility(ElementId filterElementId, bool visible)
        {
            if (!_filters.Contains(filterElementId)) AddFilter(filterElementId);
            _filterVisibility[filterElementId] = visible;
        }
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) =>
            _filterOverrides.TryGetValue(filterElementId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!_filters.Contains(filterElementId)) AddFilter(filterElementId);
            _filterOverrides[filterElementId] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        // ---- links and worksets ----
        public RevitLinkGraphicsSettings GetLinkOverrides(ElementId linkId) =>
            _linkOverrides.TryGetValue(linkId, out var s) ? s : null;
        public void SetLinkOverrides(ElementId linkId, RevitLinkGraphicsSettings linkDisplaySettings) => _linkOverrides[linkId] = linkDisplaySettings;
        public WorksetVisibility GetWorksetVisibility(WorksetId worksetId) =>
            _worksetVisibility.TryGetValue(worksetId, out var v) ? v : WorksetVisibility.UseGlobalSetting;
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible) => _worksetVisibility[worksetId] = visible;

        // ---- view templates: which parameters a template controls is Revit's own; none here ----
        public IList<ElementId> GetTemplateParameterIds() => new List<ElementId>();
        public IList<ElementId> GetNonControlledTemplateParameterIds() => new List<ElementId>();
    }
}
