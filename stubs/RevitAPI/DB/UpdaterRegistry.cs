// Stand-in for Revit's API: Autodesk.Revit.DB.UpdaterRegistry. Registered updaters run, in priority order, inside a transaction
// being committed, with the added, deleted and modified elements their triggers ask for (deleted ids are not filtered:
// the elements are gone). Modified elements count as geometry changes.
namespace Autodesk.Revit.DB
{
    public static class UpdaterRegistry
    {
        private sealed class Entry
        {
            public IUpdater Updater;
            public Document Document;
            public readonly List<(ElementFilter Filter, ChangeType Change)> Triggers = new List<(ElementFilter, ChangeType)>();
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        private static Entry Find(UpdaterId id) => Entries.FirstOrDefault(e => e.Updater.GetUpdaterId().Equals(id));

        public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, null, false);
        public static void RegisterUpdater(IUpdater updater, bool isOptional) => RegisterUpdater(updater, null, isOptional);
        public static void RegisterUpdater(IUpdater updater, Document document) => RegisterUpdater(updater, document, false);

        /// <summary>
        /// isOptional is ignored here; in Revit it decides whether a missing updater is reported
        /// when a document holding its data is opened.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, Document document, bool isOptional)
        {
            if (Find(updater.GetUpdaterId()) != null) throw new ArgumentException("The updater is already registered.", nameof(updater));
            Entries.Add(new Entry { Updater = updater, Document = document });
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            var e = Find(id) ?? throw new ArgumentException("The updater is not registered.", nameof(id));
            Entries.Remove(e);
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            var e = Find(id) ?? throw new ArgumentException("The updater is not registered.", nameof(id));
            e.Triggers.Add((filter, change));
        }

        internal static void Run(Document document, List<ElementId> added, List<ElementId> deleted, List<ElementId> modified)
        {
            foreach (var e in Entries.Where(x => (x.Document == null || x.Document == document))
                                     .OrderBy(x => x.Updater.GetChangePriority()).ToList())
            {
                bool Passes(ElementFilter f, ElementId id) => f == null || f.PassesFilter(document, id);
                var a = added.Where(id => e.Triggers.Any(t => (t.Change.Which == ChangeType.Kind.Any || t.Change.Which == ChangeType.Kind.Addition) && Passes(t.Filter, id))).ToList();
                var d = deleted.Where(id => e.Triggers.Any(t => t.Change.Which == ChangeType.Kind.Any || t.Change.Which == ChangeType.Kind.Deletion)).ToList();
                // Only Any and Geometry triggers match modified elements here, so parameter-change
                // triggers (Element.GetChangeTypeParameter), which Revit fires when a watched
                // parameter changes, never fire in this stub.
                var m = modified.Where(id => e.Triggers.Any(t => (t.Change.Which == ChangeType.Kind.Any || t.Change.Which == ChangeType.Kind.Geometry) && Passes(t.Filter, id))).ToList();
                if (a.Count + d.Count + m.Count > 0) e.Updater.Execute(new UpdaterData(document, a, d, m));
            }
        }
    }
}
