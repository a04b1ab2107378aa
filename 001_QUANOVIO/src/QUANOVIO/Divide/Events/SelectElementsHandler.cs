using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Divide.Models;
using QUANOVIO.DivideCeiling.Models;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.Divide.Events
{
    /// <summary>
    /// Picks floors, ceilings and walls in one go and reports them through OnSelected. A cancelled
    /// pick reports an empty selection, so the window comes back.
    /// </summary>
    public class SelectElementsHandler : IExternalEventHandler
    {
        public Action<DivideSelection> OnSelected { get; set; }

        public void Execute(UIApplication app)
        {
            var selection = new DivideSelection();
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                Document doc = uiDoc.Document;
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    Lang.T("Select floors, ceilings and walls (Enter to finish):", "Select floors, ceilings and walls (Enter to finish):"));
                foreach (Reference r in refs)
                {
                    Element el = doc.GetElement(r.ElementId);
                    if (el is Floor floor) selection.Floors.Add(new FloorData(floor));
                    else if (el is Ceiling ceiling) selection.Ceilings.Add(new CeilingData(ceiling));
                    else if (el is Wall) selection.WallIds.Add(el.Id);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            OnSelected?.Invoke(selection);
        }

        public string GetName() => "Select Divide Elements";
    }
}
