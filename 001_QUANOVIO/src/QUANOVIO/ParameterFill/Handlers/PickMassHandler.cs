/*
 * Runs as a Revit external event that lets the user pick masses in the active model and in its
 * loaded links, turning each pick into a string key. It first checks whether the host and any link
 * contain mass instances. It then calls OnRequestHide, shows one multi-select prompt for each
 * source that has masses (host first, then links) and calls OnRequestShow afterwards. The finally
 * block passes the key set, or null, to OnPicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.ParameterFill.Handlers
{
    // 拾取主模型及链接模型中的体量。
    public class PickMassHandler : IExternalEventHandler
    {
        /// <summary>
        /// Gets null when there is no active document, when either prompt is cancelled or when an
        /// error occurs. It gets an empty set when neither the host nor any link has masses.
        /// </summary>
        public Action<HashSet<string>> OnPicked { get; set; }
        public Action OnRequestHide { get; set; }
        /// <summary>
        /// This is called only if OnRequestHide was called first, and it is called even when the
        /// user cancels.
        /// </summary>
        public Action OnRequestShow { get; set; }

        public string GetName() => "PickMass";

        // Key = linkId + 分隔符 + massId ; 主模型结果 linkId = 0
        public static string Key(ElementId linkInstId, ElementId massId)
            => ((linkInstId == null ? 0L : ElementIdHelper.GetValue(linkInstId)).ToString())
               + AxisCodec.KeySep
               + ElementIdHelper.GetValue(massId).ToString();

        /// <summary>
        /// Returns false for a null element, for an element with no category, or if reading the
        /// category throws. Otherwise it compares the category id value with the OST_Mass enum
        /// value.
        /// </summary>
        private static bool IsMass(Element? d)
        {
            try { return d?.Category != null && ElementIdHelper.GetValue(d.Category.Id) == (long)BuiltInCategory.OST_Mass; }
            catch { return false; }
        }

        public void Execute(UIApplication app)
        {
            // Stays null on every path that returns or throws before the prompts.
            HashSet<string>? keys = null;
            try
            {
                UIDocument? uiDoc = app.ActiveUIDocument;
                if (uiDoc == null) return;
                Document doc = uiDoc.Document;

                // If a probe throws, its flag stays false and that prompt is skipped.
                bool hostHasMass = false, linkHasMass = false;
                try
                {
                    hostHasMass = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Mass)
                        .WhereElementIsNotElementType().Any();
                }
                catch { }
                try
                {
                    // Stops at the first link that has a mass. A link whose document is not loaded
                    // returns null and is skipped.
                    foreach (RevitLinkInstance li in new FilteredElementCollector(doc)
                                                        .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        Document? ld = li.GetLinkDocument();
                        if (ld != null && new FilteredElementCollector(ld)
                            .OfCategory(BuiltInCategory.OST_Mass)
                            .WhereElementIsNotElementType().Any()) { linkHasMass = true; break; }
                    }
                }
                catch { }

                // Creating the set before any prompt means that when both flags are false,
                // OnPicked gets an empty set rather than null.
                keys = new HashSet<string>();
                OnRequestHide?.Invoke();
                try
                {
                    IList<Reference>? refs;
                    if (hostHasMass)
                    {
                        refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                            new MassElementFilter(), Lang.T("框选主模型中的体量（可框选多个体量）", "Pick host-model masses (multi-select supported)."));
                        foreach (Reference r in refs ?? new List<Reference>())
                            keys.Add(Key(null!, r.ElementId));
                    }
                    // If the host prompt is cancelled, the link prompt never runs and the host
                    // picks already made are discarded.
                    if (linkHasMass)
                    {
                        refs = uiDoc.Selection.PickObjects(ObjectType.LinkedElement,
                            new LinkedMassFilter(doc), Lang.T("框选链接模型中的体量（可框选多个体量）", "Pick linked-model masses (multi-select supported)."));
                        foreach (Reference r in refs ?? new List<Reference>())
                            keys.Add(Key(r.ElementId, r.LinkedElementId));
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { keys = null; }
                finally { OnRequestShow?.Invoke(); }
            }
            catch { keys = null; }
            finally
            {
                // Exceptions thrown by the callback are swallowed so they never leave Execute.
                try { OnPicked?.Invoke(keys!); } catch { }
            }
        }

        private class MassElementFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => IsMass(e);
            /// <summary>
            /// Rejects every sub-element reference, so only whole mass elements can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        private class LinkedMassFilter : ISelectionFilter
        {
            /// <summary>
            /// Needed to resolve a reference's ElementId to the link instance it points into.
            /// </summary>
            private readonly Document _hostDoc;
            public LinkedMassFilter(Document d) { _hostDoc = d; }
            /// <summary>
            /// Accepting any link instance lets the cursor reach elements inside links.
            /// AllowReference then checks that the linked element is a mass.
            /// </summary>
            public bool AllowElement(Element e) => e is RevitLinkInstance;
            public bool AllowReference(Reference r, XYZ p)
            {
                try
                {
                    RevitLinkInstance? li = _hostDoc.GetElement(r.ElementId) as RevitLinkInstance;
                    Document? ld = li?.GetLinkDocument();
                    return ld != null && IsMass(ld.GetElement(r.LinkedElementId));
                }
                catch { return false; }
            }
        }
    }
}
