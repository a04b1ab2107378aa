/*
 * Lets the user pick an imported CAD drawing and hands its details to the caller through
 * callbacks. Execute first checks for an active document and for at least one ImportInstance whose
 * type is a CADLinkType. Only then does it ask the window to hide and start the selection. The
 * picked link must be externally referenced and its source file must exist on disk before OnPicked
 * receives a CadPick. Every failure goes to OnFailed with a localized message, and the window is
 * shown again in the finally block whatever the outcome.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace QUANOVIO.ParameterFill.Handlers
{
    /// <summary>Picks an imported CAD link from the model, checks that its source
    /// file exists and reports its path, transform, bounds and unit lookup.
    /// Window hides while the selection runs.</summary>
    public class PickCadHandler : IExternalEventHandler
    {
        public Action<CadPick> OnPicked { get; set; }
        public Action<string> OnFailed { get; set; }
        public Action OnRequestHide { get; set; }
        public Action OnRequestShow { get; set; }

        public string GetName() => "PickCad";

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (doc == null) { OnFailed?.Invoke(QUANOVIO.Shared.Lang.T("활성 문서가 없습니다", "No active document")); return; }

                // The query is lazy, so Any() below stops at the first ImportInstance whose type
                // is a CADLinkType.
                var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                    .Cast<ImportInstance>()
                    .Where(d => doc.GetElement(d.GetTypeId()) is CADLinkType);
                if (!imports.Any())
                {
                    OnFailed?.Invoke(QUANOVIO.Shared.Lang.T("이 모델에 불러온 CAD(.dwg)이 없습니다", "This model has no imported CAD (.dwg)")); return;
                }

                // Hide is requested only after the checks above pass, so early returns never need
                // the matching show.
                OnRequestHide?.Invoke();
                try
                {
                    try
                    {
                        // The filter admits any ImportInstance, so the type checks after the pick
                        // are still required.
                        Reference pick = uidoc.Selection.PickObject(ObjectType.Element, new ImportInstanceFilter(),
                            QUANOVIO.Shared.Lang.T("측정 기준이 될 CAD 도면을 클릭하세요.", "Click the CAD drawing to use as reference."));
                        if (pick == null) return;

                        var link = doc.GetElement(pick) as ImportInstance;
                        if (link == null) { OnFailed?.Invoke(QUANOVIO.Shared.Lang.T("선택한 항목이 CAD 링크가 아닙니다.", "Please select a CAD link.")); return; }
                        var type = doc.GetElement(link.GetTypeId()) as CADLinkType;
                        // The external-reference test guards GetExternalFileReference on the next
                        // line.
                        if (type == null || !type.IsExternalFileReference())
                        {
                            OnFailed?.Invoke(QUANOVIO.Shared.Lang.T("외부 파일로 불러온 CAD만 선택할 수 있습니다.", "Only externally-loaded CAD links can be selected.")); return;
                        }
                        string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(
                            type.GetExternalFileReference().GetAbsolutePath());
                        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                        {
                            OnFailed?.Invoke(QUANOVIO.Shared.Lang.T("원본 파일을 찾을 수 없습니다: " + path, "Source file not found: " + path)); return;
                        }

                        BoundingBoxXYZ bb = null;
                        // The bounds may stay null, and the consumer receives that null in
                        // CadPick.Bounds.
                        try { bb = link.get_BoundingBox(null); } catch { }
                        OnPicked?.Invoke(new CadPick
                        {
                            FilePath = path,
                            Transform = link.GetTransform(),
                            Bounds = bb, UnitTask = QUANOVIO.Shared.CadUnits.MmPerUnitAsync(type)
                        });
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                }
                finally { OnRequestShow?.Invoke(); }
            }
            catch (Exception ex) { OnFailed?.Invoke(ex.Message); }
        }

        private class ImportInstanceFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is ImportInstance;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
