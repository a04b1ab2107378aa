/*
 * Loads the active document's Revit link instances inside an external event and passes them to a
 * callback. LinkInstanceData keeps each instance's id and name for display. LoadLinksHandler
 * refills Links on every run, keeping only links whose document is loaded, then passes that same
 * list to OnLinksLoaded.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.Shared
{
    public class LinkInstanceData
    {
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public RevitLinkInstance LinkInstance { get; private set; }

        public LinkInstanceData(RevitLinkInstance instance)
        {
            LinkInstance = instance;
            // A null instance throws here.
            Id = instance.Id;
            Name = instance.Name;
        }

        public override string ToString()
        {
            // List controls display the link by this name.
            return Name;
        }
    }

    public class LoadLinksHandler : IExternalEventHandler
    {
        public System.Collections.Generic.List<LinkInstanceData> Links { get; private set; } =
            new System.Collections.Generic.List<LinkInstanceData>();

        public Action<System.Collections.Generic.List<LinkInstanceData>> OnLinksLoaded { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                Document doc = app.ActiveUIDocument.Document;
                // The list is cleared so repeated runs do not pile up duplicates. Later runs
                // change the very list the callback received.
                Links.Clear();
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .WhereElementIsNotElementType();
                foreach (Element e in collector)
                {
                    var li = e as RevitLinkInstance;
                    if (li != null && li.GetLinkDocument() != null)
                        Links.Add(new LinkInstanceData(li));
                }
                OnLinksLoaded?.Invoke(Links);
            }
            catch (Exception ex)
            {
                // Any failure, including having no active document, shows the message and skips
                // the callback.
                Msg.Show(ex.Message, Lang.T("Load Links", "载入链接"));
            }
        }

        public string GetName() { return "Load Revit Links"; }
    }
}
