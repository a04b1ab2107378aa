// Stand-in for Revit's API: Autodesk.Revit.DB.FamilyInstance, a placed family symbol with its location, host, flips and
// nesting. Made by Document.Create.NewFamilyInstance (see Place below).
namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        protected internal FamilyInstance() { }

        /// <summary>Stand-in only: places an instance of the symbol, as the NewFamilyInstance overloads of Creation.Document do.</summary>
        internal static FamilyInstance Place(Document document, FamilySymbol symbol, Location location, Element host, Level level, View ownerView = null)
        {
            if (!symbol.IsActive) throw new ArgumentException("The symbol is not active.", nameof(symbol));
            var fi = new FamilyInstance
            {
                TypeId = symbol.Id,
                Category = symbol.Category,
                Name = symbol.Name,
                Location = location,
                Host = host,
                LevelId = level?.Id ?? host?.LevelId ?? ElementId.InvalidElementId,
                OwnerViewId = ownerView?.Id ?? ElementId.InvalidElementId
            };
            return document.AddElement(fi);
        }

        public FamilySymbol Symbol
        {
            get => Document?.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }
        public Element Host { get; private set; }
        public bool FacingFlipped { get; private set; }
        public bool HandFlipped { get; private set; }
        public bool Mirrored { get; internal set; }
        /// <summary>The instance this one is nested in (set by a test for a nested family).</summary>
        public FamilyInstance SuperComponent { get; set; }

        private double Rotation => (Location as LocationPoint)?.Rotation ?? 0.0;

        public XYZ FacingOrientation
        {
            get
            {
                var v = new XYZ(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
                return FacingFlipped ? v.Negate() : v;
            }
        }

        public bool flipFacing() { FacingFlipped = !FacingFlipped; return true; }
        public bool flipHand() { HandFlipped = !HandFlipped; return true; }

        public ICollection<ElementId> GetSubComponentIds() =>
            Document.AllElements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList();

        protected internal override bool DependsOn(ElementId id) =>
            base.DependsOn(id) || Host?.Id == id || SuperComponent?.Id == id;
    }
}
