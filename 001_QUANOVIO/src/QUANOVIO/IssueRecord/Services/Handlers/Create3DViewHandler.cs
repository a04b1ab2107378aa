/*
 * Creates and opens an isometric 3D view whose section box surrounds an issue group's elements in
 * the active document. Execute runs in Revit's API context and wraps Run so that any failure
 * becomes a notification. Run gathers the group's element ids and unions their bounding boxes. It
 * then pads the result by 500 mm and creates the named view inside one transaction. The helper
 * methods supply the ids, the combined box and a sanitized, unique view name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.Services.Handlers;

public class Create3DViewHandler : IExternalEventHandler
{
    /// <summary>
    /// ExternalEventService sets this before raising the event; the getter suppresses nullability,
    /// so Run still checks for null.
    /// </summary>
    private IssueGroup? targetGroup;
    public IssueGroup TargetGroup
    {
        get => targetGroup!;
        set => targetGroup = value;
    }

    public void Execute(UIApplication app)
    {
        try
        {
            Run(app);
        }
        catch (Exception ex)
        {
            // The notification itself sits inside an empty catch so that nothing escapes from
            // Execute back to Revit.
            try { Msg.Notify(Lang.T("3D görünüm başarısız: " + ex.Message, "3D view failed: " + ex.Message), Lang.T("ShareView", "ShareView")); } catch { }
        }
    }
    private void Run(UIApplication app)
    {
        if (TargetGroup == null) return;
        UIDocument? uiDoc = app.ActiveUIDocument;
        if (uiDoc == null) return;
        Document doc = uiDoc.Document;
        List<ElementId> ids = CollectElementIds(doc, TargetGroup);
        if (ids.Count == 0) return;
        BoundingBoxXYZ? box = GetCombinedBoundingBox(doc, ids);
        if (box == null) return;
        // 500 mm converts to about 1.64 in Revit's internal feet, so a box with Min.X 10.0 is
        // padded out to 8.36.
        double margin = UnitUtils.ConvertToInternalUnits(500.0, UnitTypeId.Millimeters);
        XYZ min = new(box.Min.X - margin, box.Min.Y - margin, box.Min.Z - margin);
        XYZ max = new(box.Max.X + margin, box.Max.Y + margin, box.Max.Z + margin);
        using (Transaction tx = new(doc, "ShareView 3D View"))
        {
            tx.Start();
            try
            {
                // The first 3D view family type found is used; if there is none, the transaction
                // is rolled back and no view is made.
                ViewFamilyType? viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewType == null) { TxCheck.RollBackIfOpen(tx); return; }
                string baseName = "IssueRecord - " + SanitizeName(TargetGroup.Name);
                string viewName = GetUniqueViewName(doc, baseName);
                View3D view = View3D.CreateIsometric(doc, viewType.Id);
                view.Name = viewName;
                BoundingBoxXYZ sectionBox = new()
                {
                    Min = min,
                    Max = max
                };
                view.SetSectionBox(sectionBox);
                view.IsSectionBoxActive = true;
                TxCheck.CommitOrThrow(tx);
                // The new view is activated only after the commit succeeds.
                uiDoc.ActiveView = view;
            }
            catch { TxCheck.RollBackIfOpen(tx); throw; }
        }
    }
    private static List<ElementId> CollectElementIds(Document doc, IssueGroup group)
    {
        List<ElementId> ids = [];
        string docPath = doc.IsDetached ? string.Empty : doc.PathName.ToLowerInvariant();
        foreach (IssueElement element in group.Elements)
        {
            // An element belongs here when its stored path matches case-insensitively or its file
            // name matches the document's. For a detached document the path is empty, so only the
            // file-name test can match. Ids that no longer resolve to an element are dropped.
            if (element.RevitFilePath.ToLowerInvariant() == docPath || string.Equals(element.RevitFileName, System.IO.Path.GetFileName(doc.PathName), StringComparison.OrdinalIgnoreCase))
            {
                ElementId id = ElementIdHelper.Create(element.ElementId);
                if (doc.GetElement(id) != null) ids.Add(id);
            }
        }
        return ids;
    }
    private static BoundingBoxXYZ? GetCombinedBoundingBox(Document doc, List<ElementId> ids)
    {
        // Bounds start from opposite extremes so the first box found sets every bound; for
        // example, boxes spanning X 0–2 and 5–7 give 0–7. Elements without a model bounding box
        // are skipped, and null is returned if none had one.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        bool found = false;
        foreach (ElementId id in ids)
        {
            Element? element = doc.GetElement(id);
            if (element == null) continue;
            BoundingBoxXYZ? bb = element.get_BoundingBox(null);
            if (bb == null) continue;
            found = true;
            if (bb.Min.X < minX) minX = bb.Min.X;
            if (bb.Min.Y < minY) minY = bb.Min.Y;
            if (bb.Min.Z < minZ) minZ = bb.Min.Z;
            if (bb.Max.X > maxX) maxX = bb.Max.X;
            if (bb.Max.Y > maxY) maxY = bb.Max.Y;
            if (bb.Max.Z > maxZ) maxZ = bb.Max.Z;
        }
        if (!found) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(minX, minY, minZ),
            Max = new XYZ(maxX, maxY, maxZ)
        };
    }
    private static string SanitizeName(string name)
    {
        name = (name ?? string.Empty).Trim();
        // Each listed character becomes an underscore, so "A:B" gives "A_B"; a null or blank name
        // yields "View".
        foreach (char c in @"\:{}[]|;<>?`~".ToCharArray()) name = name.Replace(c, '_');
        return name.Length > 0 ? name : "View";
    }
    private static string GetUniqueViewName(Document doc, string name)
    {
        // Only existing 3D view names are compared, case-insensitively; if "X" and "X (2)" both
        // exist, the result is "X (3)".
        HashSet<string> existing = new(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Select(v => v.Name).ToList(), StringComparer.OrdinalIgnoreCase);
        if (!existing.Contains(name)) return name;
        int index = 2;
        while (true)
        {
            string candidate = string.Format("{0} ({1})", name, index);
            if (!existing.Contains(candidate)) return candidate;
            index++;
        }
    }
    /// <summary>
    /// Revit uses this name to identify the handler, and it matches the transaction name used in
    /// Run.
    /// </summary>
    public string GetName() => "ShareView 3D View";
}
