// Stand-in for Revit's API: Autodesk.Revit.DB.DesignOption, a design option element.
namespace Autodesk.Revit.DB
{
    public class DesignOption : Element
    {
        /// <summary>Stand-in only: a test makes options with doc.AddElement(new DesignOption { ... }).</summary>
        public DesignOption() { }

        public bool IsPrimary { get; set; }

        /// <summary>Stand-in only: the option Revit's UI has made active.</summary>
        public bool IsActive { get; set; }

        public static ElementId GetActiveDesignOptionId(Document document) =>
            document.AllElements.OfType<DesignOption>().FirstOrDefault(o => o.IsActive)?.Id ?? ElementId.InvalidElementId;
    }
}
