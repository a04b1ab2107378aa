using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyShape
{
    /// <summary>
    /// Gives every target the source's type, in one transaction. A target of another category, or
    /// one that can't take the type, fails on its own; the others are still changed.
    /// </summary>
    public class CopyShapeEventHandler : IExternalEventHandler
    {
        public CopyShapeWindow Window { get; set; }
        public ElementId SourceId { get; set; } = ElementId.InvalidElementId;
        public List<ElementId> TargetIds { get; set; } = new List<ElementId>();

        public void Execute(UIApplication app)
        {
            var fails = new List<string>();
            int ok = 0;
            try { ok = Paint(app.ActiveUIDocument.Document, fails); }
            catch (Exception ex) { fails.Add(ex.Message); }
            Window?.ShowResult(ok, fails);
            Window?.Dispatcher.Invoke(Window.OnApplyFinished);
        }

        /// <summary>
        /// Returns the number of targets changed; each failure adds "reason" to fails.
        /// </summary>
        public int Paint(Document doc, List<string> fails)
        {
            Element source = doc.GetElement(SourceId);
            if (source == null) { fails.Add(Lang.T("원본 없음", "Source not found")); return 0; }
            ElementId typeId = source.GetTypeId();
            int ok = 0;
            using (var t = new Transaction(doc, "Copy Shape"))
            {
                t.Start();
                foreach (ElementId id in TargetIds)
                {
                    Element target = doc.GetElement(id);
                    if (target == null || target.Id == source.Id) continue;
                    if (target.Category?.Id != source.Category?.Id)
                        fails.Add(Lang.T("카테고리 다름", "Different category"));
                    else if (!target.GetValidTypes().Contains(typeId))
                        fails.Add(Lang.T("타입 적용 불가", "Type not allowed"));
                    else
                    {
                        if (target.GetTypeId() != typeId) target.ChangeTypeId(typeId);
                        ok++;
                    }
                }
                TxCheck.CommitOrThrow(t);
            }
            return ok;
        }

        public string GetName() => "CopyShape_Apply";
    }
}
