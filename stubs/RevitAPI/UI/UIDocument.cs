// Stand-in for Revit's API: Autodesk.Revit.UI.UIDocument, a document as the user sees it.
// Showing, zooming and refreshing views is Revit's UI and does nothing here; it has no open view windows, and
// placing a family instance by hand throws OperationCanceledException, as when the user presses Esc.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using RevitSelection = Autodesk.Revit.UI.Selection.Selection;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Autodesk.Revit.UI
{
    public class UIDocument
    {
        // The selection belongs to the document, so every UIDocument on it sees the same one.
        private static readonly ConditionalWeakTable<Document, RevitSelection> Selections = new ConditionalWeakTable<Document, RevitSelection>();

        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        public RevitSelection Selection => Selections.GetValue(Document, _ => new RevitSelection());

        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }

        public void ShowElements(ICollection<ElementId> elementIds) { }

        public void ShowElements(ElementId elementId) { }

        public void RefreshActiveView() { }

        public IList<UIView> GetOpenUIViews() => new List<UIView>();

        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) => throw new OperationCanceledException();
    }
}
