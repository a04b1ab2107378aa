/*
 * Lets the user pick floors in Revit, either in the host document or inside linked models, and
 * wraps each pick as FloorData. Execute runs as an external event handler: it clears the shared
 * SelectedFloors list, picks the mode from IncludeLinked, restricts picking with
 * FloorSelectionFilter or LinkedFloorSelectionFilter, and passes the list to OnFloorsSelected. A
 * linked pick is kept only when its link resolves to a loaded document and GetLinkPathIfValid
 * gives a usable file path. Cancelling the pick still fires the callback, with the list empty
 * because it was cleared first.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideFloor.Events
{
    public class SelectFloorsHandler : IExternalEventHandler
    {
        /// <summary>
        /// The same list instance is cleared and refilled on each Execute and handed to
        /// OnFloorsSelected, so a receiver that keeps it sees later selections overwrite it.
        /// </summary>
        private List<FloorData> _selectedFloors = new List<FloorData>();
        public List<FloorData> SelectedFloors
        {
            get => _selectedFloors;
            private set => _selectedFloors = value;
        }

        public Action<List<FloorData>> OnFloorsSelected { get; set; }

        public bool IncludeLinked { get; set; }

        /// <summary>
        /// Returns the link's user-visible absolute path, or null when the type is not an external
        /// file reference, the path is empty or blank, it starts with either excluded prefix, or
        /// any call throws.
        /// </summary>
        private static string GetLinkPathIfValid(Document document, RevitLinkInstance linkInstance)
        {
            try
            {
                RevitLinkType linkType = document.GetElement(linkInstance.GetTypeId()) as RevitLinkType;
                if (linkType == null || !linkType.IsExternalFileReference())
                {
                    return null;
                }

                ModelPath path = linkType.GetExternalFileReference().GetAbsolutePath();
                if (path == null || path.Empty)
                {
                    return null;
                }

                string userVisiblePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
                if (string.IsNullOrWhiteSpace(userVisiblePath))
                {
                    return null;
                }

                // The prefix test ignores case.
                if (userVisiblePath.StartsWith(Resources.Strings.agh(), StringComparison.OrdinalIgnoreCase) ||
                    userVisiblePath.StartsWith(Resources.Strings.agI(), StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return userVisiblePath;
            }
            catch
            {
                return null;
            }
        }

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                Document doc = uiDoc.Document;
                // Clearing before picking means a cancelled pick reports an empty list, not the
                // previous selection.
                SelectedFloors.Clear();

                if (!IncludeLinked)
                {
                    // In host mode the filter admits only floor-category elements.
                    IList<Reference> picked = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        new FloorSelectionFilter(),
                        Lang.T(Resources.Strings.bfD(), Resources.Strings.bfd()));

                    if (picked != null)
                    {
                        foreach (Reference r in picked)
                        {
                            // The type check also drops any picked element that is not a Floor.
                            if (doc.GetElement(r.ElementId) is Autodesk.Revit.DB.Floor f)
                            {
                                SelectedFloors.Add(new FloorData(f));
                            }
                        }
                    }
                }
                else
                {
                    // For linked picks, the reference's ElementId is the link instance in the host
                    // and LinkedElementId is the element inside the link document.
                    IList<Reference> pickedLinked = uiDoc.Selection.PickObjects(
                        ObjectType.LinkedElement,
                        new LinkedFloorSelectionFilter(doc),
                        Lang.T(Resources.Strings.bfE(), Resources.Strings.bfe()));

                    if (pickedLinked != null)
                    {
                        foreach (Reference r in pickedLinked)
                        {
                            if (doc.GetElement(r.ElementId) is RevitLinkInstance link)
                            {
                                Document linkedDoc = null;
                                // A failure here is swallowed, so an unloaded or broken link
                                // yields no floors instead of an error.
                                try { linkedDoc = link.GetLinkDocument(); } catch { }
                                if (linkedDoc != null)
                                {
                                    Element el = linkedDoc.GetElement(r.LinkedElementId);
                                    if (el is Autodesk.Revit.DB.Floor f)
                                    {
                                        string path = GetLinkPathIfValid(doc, link);
                                        // Floors whose link has no usable path are skipped without
                                        // a message.
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            SelectedFloors.Add(new FloorData(f, link, path));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                OnFloorsSelected?.Invoke(SelectedFloors);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // PickObjects throws this when the user cancels; the callback still fires with the
                // cleared list.
                OnFloorsSelected?.Invoke(SelectedFloors);
            }
            catch (Exception ex)
            {
                // Other errors are shown to the user, and OnFloorsSelected is not called.
                Msg.Show(ex.Message, Lang.T(Resources.Strings.bfF(), Resources.Strings.bff()));
            }
        }

        public string GetName() => Resources.Strings.bfG();
    }

    /// <summary>
    /// Accepts elements whose category id equals OST_Floors; a null element or category compares as
    /// null and is rejected. AllowReference always returns false.
    /// </summary>
    public class FloorSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            return elem?.Category?.Id.Value == (long)BuiltInCategory.OST_Floors;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    /// <summary>
    /// AllowElement lets the cursor pass over link instances. AllowReference accepts a reference
    /// only when it resolves through the host's link instance to a Floor in the loaded link
    /// document; any failure rejects it.
    /// </summary>
    public class LinkedFloorSelectionFilter : ISelectionFilter
    {
        private readonly Document _host;

        public LinkedFloorSelectionFilter(Document host)
        {
            _host = host;
        }

        public bool AllowElement(Element elem)
        {
            return elem is RevitLinkInstance;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            try
            {
                RevitLinkInstance link = _host.GetElement(reference.ElementId) as RevitLinkInstance;
                if (link == null) return false;
                Document linkedDoc = link.GetLinkDocument();
                if (linkedDoc == null) return false;
                Element el = linkedDoc.GetElement(reference.LinkedElementId);
                return el is Autodesk.Revit.DB.Floor;
            }
            catch
            {
                return false;
            }
        }
    }
}
