using Autodesk.Revit;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Resolves which document owns an element picked through a link: the picker reports only
    /// a top-level RevitLinkInstance + element id, while the element may live in the instance's
    /// own link document or in any link nested beneath it (found through <see cref="LinkTree"/>).
    /// </summary>
    public sealed class LinkOwnerFinder
    {
        readonly Document _host;
        /// <summary>
        /// Keyed by the top instance id. Empty lists are cached too, so a failed lookup is not
        /// retried.
        /// </summary>
        readonly Dictionary<string, List<Document>> _docCache = new Dictionary<string, List<Document>>(StringComparer.Ordinal);
        /// <summary>
        /// Built on first lookup only. Links loaded afterwards are not seen by this finder.
        /// </summary>
        List<LinkedDocRef> _chain;   // lazily built once

        public LinkOwnerFinder(Document host)
        {
            _host = host;
        }

        /// <summary>The document that physically contains <paramref name="elementId"/>,
        /// searching the instance's own link document and every link nested beneath it.
        /// Null if the element can't be located (unloaded link, deleted element).</summary>
        public Document Find(ElementId topInstanceId, ElementId elementId)
        {
            if (_host == null || topInstanceId == null || elementId == null) return null;
            // Element ids are per document, so the same id can exist in several. The first
            // document holding it wins, and the top link document is checked first.
            foreach (var doc in DocsFor(topInstanceId))
            {
                try { if (doc.GetElement(elementId) != null) return doc; }
                catch { /* doc closed/unloaded mid-iteration - try the next */ }
            }
            return null;
        }

        /// <summary>A live document path for the picked element, if it has one.</summary>
        public string PathOf(ElementId topInstanceId, ElementId elementId)
        {
            Document doc = Find(topInstanceId, elementId);
            if (doc == null) return null;
            try
            {
                string path = doc.PathName;
                return String.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch { return null; }
        }

        List<Document> DocsFor(ElementId topInstanceId)
        {
            string key = topInstanceId.ToString();
            List<Document> cached;
            if (_docCache.TryGetValue(key, out cached)) return cached;

            var docs = new List<Document>();
            try
            {
                var topInstance = _host.GetElement(topInstanceId) as RevitLinkInstance;
                var topDoc = topInstance == null ? null : topInstance.GetLinkDocument();
                if (topDoc != null) docs.Add(topDoc);   // owner is the instance's own link doc

                // Nested docs: anything the LinkTree says is a child of this instance.
                if (_chain == null) _chain = LinkTree.Collect(_host);
                foreach (var r in _chain)
                {
                    if (r == null || r.Document == null || !r.IsNested) continue;
                    if (r.HostInstanceId == null || r.HostInstanceId.ToString() != key) continue;
                    // Deduplicated by reference. A document reached through several branches is
                    // searched once.
                    if (!docs.Contains(r.Document)) docs.Add(r.Document);
                }
            }
            catch { /* best-effort: a closed link doc just yields fewer candidates */ }

            // Cached even when the search stopped early on an exception.
            _docCache[key] = docs;
            return docs;
        }
    }
}
