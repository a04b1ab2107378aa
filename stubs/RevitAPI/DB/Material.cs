// Stand-in for Revit's API: Autodesk.Revit.DB.Material, a material with its colour and transparency.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        protected internal Material() { }

        public static ElementId Create(Document document, string name)
        {
            if (document.AllElements.OfType<Material>().Any(m => m.Name == name)) throw new ArgumentException("The name is already in use.", nameof(name));
            return document.AddElement(new Material { Name = name }).Id;
        }

        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
    }
}
