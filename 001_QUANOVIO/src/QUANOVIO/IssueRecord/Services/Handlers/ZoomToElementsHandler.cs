/*
 * Selects and zooms to the elements of an issue group in the open Revit document, run as an
 * external event handler. The caller sets TargetGroup before raising the event, and Execute runs
 * Run, reporting any exception in a message. Run keeps the group's elements that belong to this
 * document and still exist. If any of their categories is hidden in the active view, it switches
 * to a 3D view before selecting and showing them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using QUANOVIO.Shared;
using static QUANOVIO.Shared.Lang;

namespace QUANOVIO.IssueRecord.Services.Handlers
{
    public class ZoomToElementsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Must be set before the event runs; when null, Run returns without doing anything.
        /// </summary>
        public IssueGroup TargetGroup { get; set; }

        public void Execute(UIApplication app) {
            try { Run(app); }
            catch (Exception ex) {
                // The inner catch stops a failure of the notification itself from escaping
                // Execute.
                try { Msg.Notify(T($"그룹 요소 줌 중 오류:\n{ex.Message}", $"Zoom error:\n{ex.Message}"), T("오류", "Error")); } catch { }
            }
        }

        private void Run(UIApplication app) {
            if (TargetGroup == null) return;
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;
            Document doc = uidoc.Document;

            List<ElementId> targetIds = ResolveIds(doc, TargetGroup);
            if (targetIds.Count == 0) {
                Msg.Notify(T("현재 문서에서 해당 요소를 찾을 수 없습니다.", "Element not found in current document."), T("정보", "Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            View activeView = uidoc.ActiveView;
            if (AllIdsVisibleInView(doc, targetIds, activeView)) {
                SelectAndShow(uidoc, targetIds);
                return;
            }

            View3D v3d = FindViewToUse(doc);
            if (v3d == null) {
                Msg.Notify(T("전환할 3D 뷰를 찾을 수 없습니다.", "No 3D view found to switch to."), T("정보", "Info"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            uidoc.ActiveView = v3d;
            SelectAndShow(uidoc, targetIds);
        }

        private static List<ElementId> ResolveIds(Document doc, IssueGroup group) {
            var ids = new List<ElementId>();
            // A detached document has no path, so only the file-name test below can match.
            string docPath = doc.IsDetached ? string.Empty : doc.PathName.ToLowerInvariant();
            foreach (var el in group.Elements) {
                // Both tests ignore case, so an element whose file was moved still matches by file
                // name alone.
                bool match = el.RevitFilePath.ToLowerInvariant() == docPath
                    || string.Equals(el.RevitFileName, Path.GetFileName(doc.PathName), StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
                ElementId eid = Utils.ElementIdHelper.Create(el.ElementId);
                // Ids whose element no longer exists in this document are dropped.
                if (doc.GetElement(eid) != null) ids.Add(eid);
            }
            return ids;
        }

        private static bool AllIdsVisibleInView(Document doc, IEnumerable<ElementId> ids, View view) {
            foreach (var eid in ids) {
                Element el = doc.GetElement(eid);
                // Elements without a category count as visible, and an error reading a category
                // counts as hidden, which forces the 3D switch.
                if (el?.Category == null) continue;
                try { if (view.GetCategoryHidden(el.Category.Id)) return false; }
                catch { return false; }
            }
            return true;
        }

        private static void SelectAndShow(UIDocument uidoc, List<ElementId> ids) {
            // Failures to select or zoom are silently ignored.
            try { uidoc.Selection.SetElementIds(ids); uidoc.ShowElements(ids); }
            catch (Exception) { }
        }

        /// <summary>
        /// Picks the first non-template orthographic 3D view in collector order, or null when none
        /// exists.
        /// </summary>
        private static View3D FindViewToUse(Document doc) => new FilteredElementCollector(doc)
            .OfClass(typeof(View3D)).Cast<View3D>()
            .FirstOrDefault(v3 => !v3.IsTemplate && !v3.IsPerspective);

        public string GetName() => "Zoom to Elements";
    }
}
