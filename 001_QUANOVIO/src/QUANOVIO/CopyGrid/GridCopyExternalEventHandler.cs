using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.CopyGrid
{
    /// <summary>
    /// Opens the source or target file, or copies the chosen grids or levels from the source into
    /// the target, as CurrentAction says. Results come back through the three callbacks.
    /// </summary>
    public class GridCopyExternalEventHandler : IExternalEventHandler
    {
        public enum ActionType { OpenFile, CopyGrids, CopyLevels }

        /// <summary>
        /// What happens to a level whose name the target already has: Overwrite moves that level to
        /// the source elevation, Rename adds a new level with the source file's name after it.
        /// </summary>
        public enum LevelMode { Overwrite, Rename }

        private readonly List<Document> openedDocuments = new List<Document>();

        public ActionType CurrentAction { get; set; }
        public string FilePath { get; set; }
        public bool IsSourceFile { get; set; }
        public List<ElementId> SelectedIds { get; set; } = new List<ElementId>();
        public Document SourceDocument { get; set; }
        public Document TargetDocument { get; set; }
        public LevelMode LevelConflictMode { get; set; } = LevelMode.Rename;

        public Action<Document, bool> OnFileOpened { get; set; }
        public Action<int> OnCopyDone { get; set; }
        public Action<string> OnError { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                switch (CurrentAction)
                {
                    case ActionType.OpenFile:
                        Document doc = app.Application.OpenDocumentFile(FilePath);
                        if (!openedDocuments.Contains(doc)) openedDocuments.Add(doc);
                        OnFileOpened?.Invoke(doc, IsSourceFile);
                        break;
                    case ActionType.CopyGrids:
                        OnCopyDone?.Invoke(CopyGrids());
                        break;
                    case ActionType.CopyLevels:
                        OnCopyDone?.Invoke(CopyLevels());
                        break;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Straight grids are made again from their lines; other grids are skipped.
        /// </summary>
        private int CopyGrids()
        {
            int count = 0;
            using (var t = new Transaction(TargetDocument, "Copy Grids"))
            {
                t.Start();
                foreach (ElementId id in SelectedIds)
                {
                    if (!(SourceDocument.GetElement(id) is Grid source) || !(source.Curve is Line line)) continue;
                    Grid grid = Grid.Create(TargetDocument, line);
                    grid.Name = FreeName<Grid>(source.Name);
                    count++;
                }
                TxCheck.CommitOrThrow(t);
            }
            return count;
        }

        private int CopyLevels()
        {
            int count = 0;
            using (var t = new Transaction(TargetDocument, "Copy Levels"))
            {
                t.Start();
                foreach (ElementId id in SelectedIds)
                {
                    if (!(SourceDocument.GetElement(id) is Level source)) continue;
                    Level existing = new FilteredElementCollector(TargetDocument).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(l => string.Equals(l.Name, source.Name, StringComparison.OrdinalIgnoreCase));
                    if (existing != null && LevelConflictMode == LevelMode.Overwrite)
                        existing.Elevation = source.Elevation;
                    else
                        Level.Create(TargetDocument, source.Elevation).Name = FreeName<Level>(source.Name);
                    count++;
                }
                TxCheck.CommitOrThrow(t);
            }
            return count;
        }

        /// <summary>
        /// The name itself when the target has no element of that kind with it (ignoring case),
        /// else the name followed by the source file's title.
        /// </summary>
        private string FreeName<T>(string name) where T : Element
        {
            bool taken = new FilteredElementCollector(TargetDocument).OfClass(typeof(T))
                .Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            return taken ? name + " - " + SourceDocument.Title : name;
        }

        /// <summary>
        /// Closes the files this handler opened, leaving the active document open.
        /// </summary>
        public void CloseOpenedDocuments(UIApplication app)
        {
            Document active = app?.ActiveUIDocument?.Document;
            foreach (Document doc in openedDocuments)
                if (doc != active && doc.IsValidObject) doc.Close(false);
            openedDocuments.Clear();
        }

        public string GetName() => "Grid Copy";
    }
}
