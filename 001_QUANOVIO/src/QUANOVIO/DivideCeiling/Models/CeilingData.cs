/*
 * Stores a picked ceiling together with its id and a display name built from the id and its type
 * name. ToString returns that name so lists can show it.
 */
using Autodesk.Revit.DB;

namespace QUANOVIO.DivideCeiling.Models
{
    /// <summary>
    /// Data model for selected ceiling
    /// </summary>
    public class CeilingData
    {
        private readonly ElementId _id;
        private readonly string _name;
        private readonly Ceiling _ceiling;

        public ElementId Id => _id;
        public string Name => _name;
        public Ceiling RevitCeiling => _ceiling;

        public CeilingData(Ceiling ceiling)
        {
            _ceiling = ceiling;
            _id = ceiling.Id;
            string typeName = "Ceiling";
            try
            {
                // A missing type, a non-CeilingType, or any exception keeps the fallback name
                // "Ceiling".
                typeName = (ceiling.Document.GetElement(ceiling.GetTypeId()) as CeilingType)?.Name ?? "Ceiling";
            }
            catch { }
            // For example, id 12345 of type "Gypsum" gives "ceil#12345 — Gypsum".
            _name = $"ceil#{ceiling.Id.Value} \u2014 {typeName}";
        }

        public override string ToString() => Name;
    }
}
