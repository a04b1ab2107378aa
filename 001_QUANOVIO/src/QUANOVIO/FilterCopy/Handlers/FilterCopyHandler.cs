using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FilterCopy.Helpers;
using QUANOVIO.FilterCopy.Models;

namespace QUANOVIO.FilterCopy.Handlers
{
    /// <summary>
    /// Reads the active view's filters and the open documents, lists the views of the chosen
    /// document, or applies filters to the chosen views, as CurrentAction says. Results come back
    /// through the callbacks, which the window hands to its view model.
    /// </summary>
    public class FilterCopyHandler : IExternalEventHandler
    {
        public enum ActionType { ReadCurrentView, LoadViews, Apply }

        public ActionType CurrentAction { get; set; }
        /// <summary>Title of the open document whose views are listed or receive the filters.</summary>
        public string TargetDocumentTitle { get; set; }
        public List<SavedFilter> Filters { get; set; } = new List<SavedFilter>();
        public List<ElementId> ViewIds { get; set; } = new List<ElementId>();
        public bool OverwriteExisting { get; set; } = true;

        public Action<List<SavedFilter>, string> OnFiltersRead { get; set; }
        public Action<List<string>> OnDocumentsListed { get; set; }
        public Action<List<(string, ElementId, ViewType)>> OnViewsLoaded { get; set; }
        public Action<int, List<string>> OnApplied { get; set; }
        public Action<string> OnError { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                switch (CurrentAction)
                {
                    case ActionType.ReadCurrentView:
                        UIDocument uidoc = app.ActiveUIDocument;
                        if (uidoc == null) throw new InvalidOperationException("No document is open.");
                        View view = uidoc.ActiveView;
                        OnFiltersRead?.Invoke(RevitFilterHelper.GetViewFilters(view, uidoc.Document), view?.Name ?? string.Empty);
                        OnDocumentsListed?.Invoke(OpenDocuments(app).Select(d => d.Title).ToList());
                        break;
                    case ActionType.LoadViews:
                        OnViewsLoaded?.Invoke(RevitFilterHelper.GetFilterableViews(TargetDocument(app)));
                        break;
                    case ActionType.Apply:
                        var (count, errors) = RevitFilterHelper.ApplyFiltersToViews(Filters, ViewIds, TargetDocument(app), OverwriteExisting);
                        OnApplied?.Invoke(count, errors);
                        break;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Linked models are open too, but their views can't take filters.
        /// </summary>
        private static IEnumerable<Document> OpenDocuments(UIApplication app) =>
            app.Application.Documents.Cast<Document>().Where(d => !d.IsLinked);

        private Document TargetDocument(UIApplication app) =>
            OpenDocuments(app).FirstOrDefault(d => d.Title == TargetDocumentTitle)
            ?? throw new InvalidOperationException($"'{TargetDocumentTitle}' is not open.");

        public string GetName() => "Filter Copy";
    }
}
