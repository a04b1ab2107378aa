// Stand-in for Revit's API: Autodesk.Revit.DB.ViewSheet, a sheet with its number, title block and viewports.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        private string _sheetNumber = string.Empty;

        protected internal ViewSheet() { ViewType = ViewType.DrawingSheet; }

        /// <summary>Makes a sheet with the next free number and, for a valid title block type, places the title block on it.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheets = document.AllElements.OfType<ViewSheet>().ToList();
            int n = sheets.Count + 1;
            while (sheets.Any(s => s.SheetNumber == n.ToString())) n++;
            var sheet = document.AddElement(new ViewSheet { _sheetNumber = n.ToString(), Name = "Unnamed" });
            if (titleBlockTypeId != null && document.GetElement(titleBlockTypeId) is FamilySymbol symbol)
                document.AddElement(new FamilyInstance { TypeId = symbol.Id, Category = symbol.Category, OwnerViewId = sheet.Id });
            return sheet;
        }

        /// <summary>Throws, as Revit does, when another sheet of the document already has the number.</summary>
        public string SheetNumber
        {
            get => _sheetNumber;
            set
            {
                if (Document != null && Document.AllElements.OfType<ViewSheet>().Any(s => s != this && s._sheetNumber == value))
                    throw new ArgumentException("The sheet number is already in use.");
                _sheetNumber = value;
            }
        }

        /// <summary>Placeholder sheets come from Revit's UI; a test can mark one.</summary>
        public bool IsPlaceholder { get; set; }

        /// <summary>The revisions shown on the sheet (set by a test; Revit gathers them from clouds and the sheet's own list).</summary>
        public IList<ElementId> RevisionIds { get; set; } = new List<ElementId>();

        public IList<ElementId> GetAllRevisionIds() => RevisionIds.ToList();

        public IList<ElementId> GetAllViewports() =>
            Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
    }
}
