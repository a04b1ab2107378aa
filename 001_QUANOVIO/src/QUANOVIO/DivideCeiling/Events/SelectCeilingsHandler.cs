/*
 * Runs inside a Revit external event and lets the user pick several ceilings. It turns each picked
 * ceiling into a CeilingData and hands the list to the OnCeilingsSelected callback.
 * CeilingSelectionFilter limits picking to elements in the ceiling category.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.DivideCeiling.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideCeiling.Events
{
    public class SelectCeilingsHandler : IExternalEventHandler
    {
        /// <summary>
        /// The same list instance is kept and reused, so a callback that stores it sees its
        /// contents change on the next successful pick.
        /// </summary>
        private List<CeilingData> _selectedCeilings = new List<CeilingData>();

        public List<CeilingData> SelectedCeilings
        {
            get => _selectedCeilings;
            private set => _selectedCeilings = value;
        }

        public Action<List<CeilingData>> OnCeilingsSelected { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;

                // Pick ceilings
                IList<Reference> refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new CeilingSelectionFilter(),
                    Lang.T("Select ceilings (Enter to finish):", "เลือก ceiling (Enter เพื่อจบ):"));

                Document doc = uiDoc.Document;
                // The list is cleared only after PickObjects returns, so a cancelled pick keeps
                // the previous selection and the catch below reports it unchanged.
                SelectedCeilings.Clear();

                foreach (Reference r in refs)
                {
                    // References that do not resolve to a Ceiling are skipped.
                    if (doc.GetElement(r.ElementId) is Ceiling ceiling)
                    {
                        SelectedCeilings.Add(new CeilingData(ceiling));
                    }
                }

                OnCeilingsSelected?.Invoke(SelectedCeilings);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Selection cancelled - report the current list
                OnCeilingsSelected?.Invoke(SelectedCeilings);
            }
            catch (Exception ex)
            {
                // Errors other than cancellation are shown to the user, and the callback is not
                // invoked.
                Msg.Show(ex.Message, Lang.T("Error", "ข้อผิดพลาด"));
            }
        }

        public string GetName() => "Select Ceilings";
    }

    /// <summary>
    /// Filter to allow only ceiling elements
    /// </summary>
    public class CeilingSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // A null element or category gives a null Value, which never equals the ceiling
            // category id, so the element is rejected.
            return elem?.Category?.Id.Value == (long)BuiltInCategory.OST_Ceilings;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Every reference-level pick is rejected, so only AllowElement decides which elements
            // can be picked.
            return false;
        }
    }
}
