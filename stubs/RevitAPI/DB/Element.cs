// Stand-in for Revit's API: Autodesk.Revit.DB.Element, the base of every element held in a Document's in-memory model.
namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        /// <summary>Elements are made through the API's creation calls, which hand them to Document.AddElement.</summary>
        protected internal Element() { }

        public Document Document { get; internal set; } = null!;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = string.Empty;
        public bool IsValidObject => Document != null && Document.Contains(Id);

        public void Dispose() { }
    }
}
