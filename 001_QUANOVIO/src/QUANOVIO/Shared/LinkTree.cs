/*
 * Walks every link instance in a host, or only those the collector returns for a given view,
 * depth-first into link documents nested inside links. Each link reached produces one LinkedDocRef
 * holding its combined transform into host coordinates, a readable name path and the top-level
 * instance it descends from. A set of document keys, kept per branch, stops cycles. Keys are
 * removed on the way back out, so one document can be listed under several parents.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    // Flattens a host model's link tree, following links nested inside links.
    public class LinkedDocRef
    {
        public Document Document { get; set; }       // the link's own document
        public Transform Transform { get; set; }     // link coords -> host coords
        public RevitLinkInstance Instance { get; set; }
        /// <summary>
        /// This is the id of the top-level instance in the host that the entry was reached through;
        /// nested entries share their root's id.
        /// </summary>
        public ElementId HostInstanceId { get; set; }
        public bool IsNested { get; set; }           // true if link-of-link
        public string Name { get; set; }
    }

    public static class LinkTree
    {
        /// <summary>
        /// Depth 0 is a top-level link, so the deepest entry kept is three levels below it.
        /// </summary>
        const int MaxDepth = 4;

        public static List<LinkedDocRef> Collect(Document host, View scopeView = null)
        {
            var result = new List<LinkedDocRef>();
            if (host == null) return result;
            try
            {
                FilteredElementCollector links = scopeView != null
                    ? new FilteredElementCollector(host, scopeView.Id)
                        .OfClass(typeof(RevitLinkInstance))
                    : new FilteredElementCollector(host)
                        .OfClass(typeof(RevitLinkInstance));

                foreach (RevitLinkInstance li in links)
                {
                    // Each top-level instance gets a fresh set. Seeding it with the host's key
                    // stops a link that links back to the host from being walked.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try { seen.Add(DocKey(host)); } catch { }
                    Walk(li, null, null, li.Id, 0, seen, result);
                }
            }
            catch { }
            return result;
        }

        static void Walk(RevitLinkInstance li, Transform outer, string outerName,
                         ElementId hostInstanceId, int depth, HashSet<string> seen,
                         List<LinkedDocRef> result)
        {
            if (li == null || depth >= MaxDepth) return;

            Document linkDoc = null;
            try { linkDoc = li.GetLinkDocument(); } catch { }
            if (linkDoc == null) return;                 // unloaded link

            string key;
            try { key = DocKey(linkDoc); } catch { return; }
            if (!seen.Add(key)) return;                  // cycle / duplicate

            Transform local = null;
            try { local = li.GetTotalTransform(); } catch { }
            // If the transform is unavailable, the entry is treated as sharing the host's
            // coordinates.
            if (local == null) local = Transform.Identity;

            // The local transform applies first, then the outer one. For example, if the top link
            // is shifted by (10,0,0) and the nested one by (0,5,0), the nested origin maps to
            // (10,5,0).
            Transform total = outer == null ? local : outer.Multiply(local);

            string name;
            try { name = System.IO.Path.GetFileNameWithoutExtension(linkDoc.Title); }
            catch { name = "link"; }
            // A link named Structure inside Site is given the name "Site → Structure".
            string path = string.IsNullOrEmpty(outerName) ? name : outerName + " → " + name;

            result.Add(new LinkedDocRef
            {
                Document = linkDoc,
                Transform = total,
                Instance = li,
                HostInstanceId = hostInstanceId,
                IsNested = outer != null,
                Name = path
            });

            // Recurse into links that live inside this link's own document.
            try
            {
                var nested = new FilteredElementCollector(linkDoc)
                    .OfClass(typeof(RevitLinkInstance));
                foreach (Element e in nested)
                {
                    // The root's hostInstanceId passes down unchanged, so every level keeps the
                    // same top-level id.
                    Walk((RevitLinkInstance)e, total, path, hostInstanceId, depth + 1, seen, result);
                }
            }
            catch { }

            seen.Remove(key);   // allow the same link under a different parent - true diamonds recurse, no silent collapse
        }

        /// <summary>
        /// The full path is preferred as the key. A document with an empty path falls back to its
        /// title, then to "doc". Keys compare without regard to case.
        /// </summary>
        static string DocKey(Document doc)
        {
            string p = null;
            try { p = doc.PathName; } catch { }
            if (!string.IsNullOrWhiteSpace(p)) return p;
            return doc.Title ?? "doc";
        }
    }
}
