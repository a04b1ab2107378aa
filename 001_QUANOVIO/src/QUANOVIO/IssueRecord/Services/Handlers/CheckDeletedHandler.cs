/*
 * Collects the recorded issue elements that no longer exist. It walks every element of every group
 * in Groups and looks up each stored id either in the active document or, for linked entries, in
 * the document behind the recorded link instance. Entries recorded from another file are skipped
 * rather than reported, and so are linked entries whose link is not loaded. Done receives the
 * resulting set even when it is empty or an error occurred, so the caller sets Groups and Done
 * before raising the event.
 */
using System.IO;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.Services.Handlers;

/// <summary>
/// ExternalEvent handler that checks which tracked elements have been deleted from the document.
/// </summary>
public class CheckDeletedHandler : IExternalEventHandler
{
    public List<IssueGroup>? Groups { get; set; }
    public Action<HashSet<IssueElement>>? Done { get; set; }

    public void Execute(UIApplication app)
    {
        var deleted = new HashSet<IssueElement>();
        try
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc != null && Groups != null)
            {
                // Lower-cased once so the stored path can be compared case-insensitively. A
                // detached document gives an empty path, so only entries with an empty stored path
                // match it by path.
                string docPath = doc.IsDetached ? string.Empty : (doc.PathName ?? "").ToLowerInvariant();
                string docName = Path.GetFileName(doc.PathName ?? "");
                // Null results are cached too, so each link instance is resolved once per run
                // however many of its elements are tracked.
                var linkDocCache = new Dictionary<long, Document?>();
                foreach (var g in Groups)
                    foreach (var ie in g.Elements)
                    {
                        try
                        {
                            if (ie.IsLinked)
                            {
                                // Resolve the RevitLinkInstance → linked document
                                if (!linkDocCache.TryGetValue(ie.LinkInstanceId, out var linkDoc))
                                {
                                    linkDoc = (doc.GetElement(ElementIdHelper.Create(ie.LinkInstanceId)) as RevitLinkInstance)?.GetLinkDocument();
                                    linkDocCache[ie.LinkInstanceId] = linkDoc;
                                }
                                if (linkDoc == null) continue; // link not loaded — cannot verify
                                if (linkDoc.GetElement(ElementIdHelper.Create(ie.ElementId)) == null)
                                    deleted.Add(ie);
                                continue;
                            }
                            // An entry belongs to this document if either its full path or its
                            // bare file name matches, so a file moved to another folder still
                            // matches by name.
                            if ((ie.RevitFilePath ?? "").ToLowerInvariant() != docPath && !string.Equals(ie.RevitFileName, docName, StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (doc.GetElement(ElementIdHelper.Create(ie.ElementId)) == null)
                                deleted.Add(ie);
                        }
                        catch { }
                    }
            }
        }
        catch { }
        try { Done?.Invoke(deleted); } catch { }
    }

    public string GetName() => HandlerStrings.Analysis_Name;
}
