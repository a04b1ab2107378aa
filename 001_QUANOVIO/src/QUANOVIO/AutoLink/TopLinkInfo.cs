using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoLink
{
    /// <summary>One top-level link of the host (all link types that point at the same file), as the cleanup tab lists it.</summary>
    public class TopLinkInfo
    {
        public bool IsChecked { get; set; }
        public string Name { get; set; }
        public string RefType { get; set; }
        public string Status { get; set; }
        public string Positioning { get; set; }
        public string Path { get; set; }
        // True once the linked document was reached and its nested links were scanned.
        public bool Loaded { get; set; }
        public List<NestedLinkInfo> Nested { get; set; } = new List<NestedLinkInfo>();
        public List<ElementId> HostTypeIds { get; } = new List<ElementId>();
    }
}
