// Stand-in for Revit's API: Autodesk.Revit.DB.Document, holding its elements in memory.
// Reading or saving .rvt files, regeneration, printing/export and worksharing servers are Revit's own engine:
// here Regenerate, Save, SaveAs, Close, Export*, Link/Import and LoadFamily do nothing (or return empty/false).
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1;
        private Units _units = new Units(UnitSystem.Metric);
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();

        public Document() : this(null) { }

        /// <summary>Stand-in only: a new empty project in the given application (a new one if null); its categories are every BuiltInCategory.</summary>
        public Document(Application application)
        {
            Application = application ?? new Application();
            Application.AddDocument(this);
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            ParameterBindings = new BindingMap(this);
            AddElement(new ProjectInfo());
        }

        /// <summary>Stand-in only: gives the element an id in this document and keeps it.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            if (string.IsNullOrEmpty(element.UniqueId)) element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8");
            _elements[element.Id.Value] = element;
            ParameterBindings.Apply(element);
            return element;
        }

        /// <summary>Stand-in only: every element the document holds, in creation order.</summary>
        public IEnumerable<Element> AllElements => _elements.Values;

        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id.Value);
        internal bool RemoveElement(ElementId id) => id != null && _elements.Remove(id.Value);

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Deletes the element and every element that depends on it; returns all the ids deleted.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var deleted = new List<ElementId>();
            var element = GetElement(elementId);
            if (element == null) throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
            foreach (var id in element.GetDependentElements(null))
            {
                var e = GetElement(id);
                if (e == null) continue;
                RemoveElement(id);
                deleted.Add(id);
                // A deleted filter is taken off every view that used it.
                if (e is FilterElement)
                    foreach (var v in _elements.Values.OfType<View>())
                        if (v.GetFilters().Contains(id)) v.RemoveFilter(id);
            }
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList())
                if (Contains(id)) deleted.AddRange(Delete(id));
            return deleted;
        }

        public string Title { get; set; } = string.Empty;
        public string PathName { get; set; } = string.Empty;
        public bool IsWorkshared { get; set; }
        public bool IsLinked { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsDetached { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsModifiable => CurrentTransaction != null;
        public bool IsValidObject { get; private set; } = true;

        public Application Application { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Settings Settings { get; }
        public BindingMap ParameterBindings { get; }

        /// <summary>Settable: the UI (or a test) makes a view the active one.</summary>
        public View ActiveView { get; set; }

        public ProjectInfo ProjectInformation => _elements.Values.OfType<ProjectInfo>().FirstOrDefault();

        public PhaseArray Phases => new PhaseArray(_elements.Values.OfType<Phase>());

        public Units GetUnits() => _units;
        public void SetUnits(Units units) => _units = units;

        /// <summary>Stand-in only: the open transaction, which collects posted failures.</summary>
        internal Transaction CurrentTransaction { get; set; }

        /// <summary>Stand-in only: the elements and their parameter values, for roll-back and change reports.</summary>
        internal ModelSnapshot TakeSnapshot() => new ModelSnapshot(_elements.Values);

        internal void Restore(ModelSnapshot snapshot)
        {
            _elements.Clear();
            foreach (var e in snapshot.Restore()) _elements[e.Id.Value] = e;
        }

        // ---- worksharing: the model path is kept; no central server is talked to ----

        /// <summary>Stand-in only: the central model's path for a workshared document.</summary>
        public ModelPath CentralModelPath { get; set; }

        public ModelPath GetWorksharingCentralModelPath() => CentralModelPath;

        private WorksetTable _worksets;
        public WorksetTable GetWorksetTable() => _worksets ??= new WorksetTable(this);

        /// <summary>The first type of the group's class (ElementTypeGroup.WallType: the first WallType).</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            _elements.Values.OfType<ElementType>().FirstOrDefault(t => t.GetType().Name == defaultTypeId.ToString())?.Id ?? ElementId.InvalidElementId;

        // ---- failures ----

        public void PostFailure(FailureMessage failure)
        {
            if (CurrentTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No transaction is open.");
            CurrentTransaction.PostedFailures.Add(failure);
        }

        /// <summary>The warnings that committed transactions left in the document.</summary>
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();

        internal void KeepWarnings(IEnumerable<FailureMessage> warnings) => _warnings.AddRange(warnings);

        /// <summary>Stand-in only: the session-wide number that the close events report as DocumentId.</summary>
        internal int RuntimeId { get; } = System.Threading.Interlocked.Increment(ref _runtimeIds);
        private static int _runtimeIds;

        private int _saves;
        private Guid _version = Guid.NewGuid();

        // ---- saving and exporting: the model's version changes; no file is written (Revit's own engine) ----

        public void Regenerate() { }

        public static DocumentVersion GetDocumentVersion(Document document) => new DocumentVersion(document._version, document._saves);

        private void Saved()
        {
            _saves++;
            _version = Guid.NewGuid();
            IsModified = false;
        }

        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            if (!IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            Saved();
        }

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            var path = System.IO.Path.Combine(folder, name);
            Application.OnFileExporting(this, path);
            Application.OnFileExported(this, path);
            return false;
        }

        public void ExportImage(ImageExportOptions options) { }

        /// <summary>Links or imports a CAD file: a CADLinkType and its ImportInstance (the file's contents are Revit's own engine).</summary>
        public bool Link(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            elementId = ImportInstance.Place(this, file, options, pDBView, true).Id;
            return true;
        }

        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            elementId = ImportInstance.Place(this, file, options, pDBView, false).Id;
            return true;
        }

        /// <summary>Loads a family file: reading .rfa files is Revit's own engine, so nothing loads here.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            return false;
        }

        public bool Close() => Close(true);

        public bool Close(bool saveModified)
        {
            IsValidObject = false;
            Application.RemoveDocument(this);
            return true;
        }

        public void Save()
        {
            Saved();
            Application.OnDocumentSaved(this);
        }

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            var original = PathName;
            PathName = filepath;
            Title = System.IO.Path.GetFileNameWithoutExtension(filepath);
            Saved();
            Application.OnDocumentSavedAs(this, original);
        }

        public void SaveAs(ModelPath path, SaveAsOptions options) => SaveAs(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), options);

        public void Dispose() { }
    }
}
