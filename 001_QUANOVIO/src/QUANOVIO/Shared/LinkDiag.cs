/*
 * Lists the names of closed user worksets in a link document. It returns an empty list for null or
 * non-workshared documents, or when collection throws, and a null workset name becomes an empty
 * string.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    public static class LinkDiag
    {
        // Names of the user worksets that are closed in a link document.
        public static List<string> ClosedWorksets(Document linkDoc)
        {
            var closed = new List<string>();
            if (linkDoc == null) return closed;
            try
            {
                if (!linkDoc.IsWorkshared) return closed;          // non-workshared: all "open"
                var fwc = new FilteredWorksetCollector(linkDoc)
                    .OfKind(WorksetKind.UserWorkset);
                foreach (Workset w in fwc)
                {
                    if (w == null) continue;
                    if (!w.IsOpen) closed.Add(w.Name ?? "");
                }
            }
            catch { }
            return closed;
        }
    }
}
