// Stand-in for Revit's API: Autodesk.Revit.DB.ViewSchedule, a schedule view holding its definition (fields, filters, sorting).
// Filling the table with rows is Revit's own engine: the body has a column per shown field and no rows.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        protected internal ViewSchedule() { ViewType = ViewType.Schedule; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => Make(document, categoryId, false);

        public static ViewSchedule CreateMaterialTakeoff(Document document, ElementId categoryId) => Make(document, categoryId, true);

        private static ViewSchedule Make(Document document, ElementId categoryId, bool materialTakeoff)
        {
            var schedule = new ViewSchedule { Name = "Schedule " + (document.AllElements.OfType<ViewSchedule>().Count() + 1) };
            schedule.Definition = new ScheduleDefinition(schedule, categoryId ?? ElementId.InvalidElementId, materialTakeoff);
            return document.AddElement(schedule);
        }

        public ScheduleDefinition Definition { get; private set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public bool IsTitleblockRevisionSchedule { get; set; }

        public TableData GetTableData() => new TableData(this);

        public string GetCellText(SectionType sectionType, int row, int column) => string.Empty;

        protected internal override Element CopyElement()
        {
            var copy = (ViewSchedule)base.CopyElement();
            copy.Definition = Definition.CopyFor(copy);
            return copy;
        }
    }
}
