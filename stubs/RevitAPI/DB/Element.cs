// Stand-in for Revit's API: Autodesk.Revit.DB.Element, the base of every element held in a Document's in-memory model.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        private List<Parameter> _parameters = new List<Parameter>();
        private Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        /// <summary>Elements are made through the API's creation calls, which hand them to Document.AddElement.</summary>
        protected internal Element() { }

        public Document Document { get; internal set; } = null!;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public virtual string Name { get; set; } = string.Empty;
        public bool IsValidObject => Document != null && Document.Contains(Id);

        /// <summary>The category; settable here so that creation calls and tests can give one (Category.GetCategory(doc, bic)).</summary>
        public Category Category { get; set; }

        /// <summary>Stand-in only: the id of the element's type (what GetTypeId returns, ChangeTypeId sets).</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public virtual bool Pinned { get; set; }
        public DesignOption DesignOption { get; set; }

        /// <summary>Set by the creation calls of the element kinds (or a test).</summary>
        public Location Location { get; set; }

        /// <summary>Stand-in only: the box get_BoundingBox returns (element kinds may compute their own).</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        /// <summary>Geometry extraction is Revit's own engine: none unless an element kind gives it.</summary>
        public virtual GeometryElement get_Geometry(Options options) => null;

        /// <summary>Materials come from geometry (Revit's engine): none unless an element kind gives them; areas and volumes are 0.</summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => 0.0;
        public double GetMaterialVolume(ElementId materialId) => 0.0;

        /// <summary>Geometry is Revit's own engine: no object for any reference.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;

        /// <summary>Whether View.HideElements hid the element in the view.</summary>
        public bool IsHidden(View view) => view != null && view.IsElementHidden(Id);

        public virtual ElementId GetTypeId() => TypeId;

        /// <summary>The types of the same class and category as the element's own type.</summary>
        public ICollection<ElementId> GetValidTypes()
        {
            var own = Document?.GetElement(GetTypeId());
            if (own == null) return new List<ElementId>();
            return Document.AllElements.OfType<ElementType>()
                .Where(t => t.GetType() == own.GetType() && t.Category?.Id == own.Category?.Id).Select(t => t.Id).ToList();
        }

        public bool CanBeHidden(View view) => Category != null && !(this is ElementType) && (!ViewSpecific || OwnerViewId == view?.Id);

        /// <summary>From the created and demolished phases, in the order of doc.Phases.</summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            var phases = Document.Phases.Cast<Phase>().Select(p => p.Id).ToList();
            int at = phases.IndexOf(phaseId), created = phases.IndexOf(CreatedPhaseId), demolished = phases.IndexOf(DemolishedPhaseId);
            if (at < 0 || created < 0) return ElementOnPhaseStatus.None;
            if (created > at) return ElementOnPhaseStatus.Future;
            if (demolished >= 0 && demolished < at) return ElementOnPhaseStatus.Past;
            if (created == at) return demolished == at ? ElementOnPhaseStatus.Temporary : ElementOnPhaseStatus.New;
            return demolished == at ? ElementOnPhaseStatus.Demolished : ElementOnPhaseStatus.Existing;
        }

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            TypeId = typeId;
            return Id;
        }

        // ---- parameters ----

        /// <summary>Stand-in only: gives the element a parameter (see Parameter.cs).</summary>
        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            _parameters.Add(parameter);
            return parameter;
        }

        public ParameterSet Parameters => new ParameterSet(_parameters);

        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter get_Parameter(Definition definition) =>
            _parameters.FirstOrDefault(p => ReferenceEquals(p.Definition, definition))
            ?? _parameters.FirstOrDefault(p => p.Definition.Name == definition?.Name);

        public static ChangeType GetChangeTypeAny() => new ChangeType(ChangeType.Kind.Any);
        public static ChangeType GetChangeTypeElementAddition() => new ChangeType(ChangeType.Kind.Addition);
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType(ChangeType.Kind.Deletion);
        public static ChangeType GetChangeTypeGeometry() => new ChangeType(ChangeType.Kind.Geometry);

        // ---- extensible storage: entities kept per element and schema ----

        public Entity GetEntity(Schema schema) =>
            schema == null ? throw new ArgumentNullException(nameof(schema))
            : _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity?.Schema == null) throw new ArgumentException("entity");
            _entities[entity.Schema.GUID] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema) => schema != null && _entities.Remove(schema.GUID);

        // ---- relations held by the store ----

        /// <summary>This element and the elements that go with it when it is deleted (its instances, members, view-owned and level-based elements...).</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            var found = new List<Element> { this };
            if (Document != null)
                for (int i = 0; i < found.Count; i++)
                    found.AddRange(Document.AllElements.Where(e => !found.Contains(e) && e.DependsOn(found[i].Id)));
            return found.Where(e => filter == null || filter.PassesFilter(e)).Select(e => e.Id).ToList();
        }

        /// <summary>Stand-in only: whether deleting the element with this id takes this element with it.</summary>
        protected internal virtual bool DependsOn(ElementId id) => GroupId == id || OwnerViewId == id || TypeId == id || LevelId == id;

        /// <summary>Stand-in only: an unplaced copy with the same values and a copy of every parameter.</summary>
        protected internal virtual Element CopyElement()
        {
            var copy = (Element)MemberwiseClone();
            copy.Document = null!;
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = string.Empty;
            copy._entities = new Dictionary<Guid, Entity>(_entities);
            copy.Location = Location?.Copy();
            copy._parameters = new List<Parameter>();
            foreach (var p in _parameters) copy.AddParameter(p.Copy());
            return copy;
        }

        internal List<Parameter> ParameterList => _parameters;

        public void Dispose() { }
    }
}
