// Stand-in for Revit's API: Autodesk.Revit.DB.SharedParameterElement, a shared parameter known to a document (made when one is bound).
namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : ParameterElement
    {
        private SharedParameterElement() { }

        public Guid GuidValue { get; private set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);

        public static SharedParameterElement Create(Document document, ExternalDefinition sharedParameterDefinition)
        {
            var e = document.AddElement(new SharedParameterElement { GuidValue = sharedParameterDefinition.GUID, Name = sharedParameterDefinition.Name });
            e.Definition = new InternalDefinition(sharedParameterDefinition.Name, sharedParameterDefinition.GetDataType())
            {
                Id = e.Id,
                GroupTypeId = sharedParameterDefinition.GetGroupTypeId(),
            };
            return e;
        }
    }
}
