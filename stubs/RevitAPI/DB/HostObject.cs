// Stand-in for Revit's API: Autodesk.Revit.DB.HostObject, the base of walls, floors, ceilings and toposolids.
namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        protected internal HostObject() { }

        /// <summary>The family instances hosted by this element, and its openings when asked for.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        {
            var ids = new List<ElementId>();
            foreach (var e in Document.AllElements)
            {
                if (e is FamilyInstance fi && fi.Host == this) ids.Add(e.Id);
                else if (addRectOpenings && e is Opening o && o.Host == this) ids.Add(e.Id);
            }
            return ids;
        }

        /// <summary>Stand-in only: gives a new element a built-in parameter with its value, as Revit's creation calls do.</summary>
        internal void AddBuiltIn(BuiltInParameter parameter, ElementId value) => AddParameter(new Parameter(parameter, StorageType.ElementId)).Set(value);
        internal void AddBuiltIn(BuiltInParameter parameter, double value) => AddParameter(new Parameter(parameter, StorageType.Double)).Set(value);
        internal void AddBuiltIn(BuiltInParameter parameter, int value) => AddParameter(new Parameter(parameter, StorageType.Integer)).Set(value);
    }
}
