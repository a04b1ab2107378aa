/*
 * Deletes, inside one named transaction, each element in TargetCADs whose ElementId still resolves
 * in the active document, and runs when Revit calls the external-event handler. Callers fill
 * TargetCADs and subscribe to OnCompleted before raising the event. Execute reads the list only
 * when it runs. The result, either a deleted count or an error text, goes to subscribers as a
 * Turkish/English string. Nothing is reported when no document is active.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindCAD.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FindCAD.Events
{
    /// <summary>
    /// CAD import'larını Revit'ten siler.
    /// </summary>
    public class DeleteCADExternalEvent : IExternalEventHandler
    {
        /// <summary>
        /// Starts empty, so a run with no targets set commits an empty transaction and reports "0".
        /// </summary>
        private List<CADInfo> _targetCADs = new List<CADInfo>();
        public List<CADInfo> TargetCADs 
        { 
            get => _targetCADs; 
            set => _targetCADs = value; 
        }

        private EventHandler<string>? _onCompleted;
        public event EventHandler<string>? OnCompleted
        {
            // Combining into a private backing field lets Execute raise the event with ?.Invoke,
            // which stays null until someone subscribes.
            add => _onCompleted = (EventHandler<string>?)Delegate.Combine(_onCompleted, value);
            remove => _onCompleted = (EventHandler<string>?)Delegate.Remove(_onCompleted, value);
        }

        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) return;
            Document doc = uidoc.Document;

            using (Transaction trans = new Transaction(doc, "CAD Objesini Sil"))
            {
                try
                {
                    trans.Start();

                    var deletedIds = new List<ElementId>();

                    foreach (var info in TargetCADs)
                    {
                        var element = doc.GetElement(info.ElementId);

                        // IDs that no longer resolve are skipped, so the reported count covers
                        // only elements that actually existed.
                        if (element != null)
                        {
                            deletedIds.Add(info.ElementId);
                        }
                    }

                    if (deletedIds.Count > 0)
                    {
                        doc.Delete(deletedIds);
                    }

                    // Commit comes before the success message, so a failed commit reaches the
                    // catch and reports an error instead.
                    TxCheck.CommitOrThrow(trans);

                    _onCompleted?.Invoke(this, Lang.T($"{deletedIds.Count} CAD objesi silindi.", $"Deleted {deletedIds.Count} CAD object(s)."));
                }
                catch (Exception ex)
                {
                    // Transaction failures, including a failed Start, land here.
                    if (trans.HasStarted()) TxCheck.RollBackIfOpen(trans);
                    _onCompleted?.Invoke(this, Lang.T("Silme hatası: " + ex.Message, "Delete error: " + ex.Message));
                }
            }
        }

        public string GetName() => "Delete CAD";
    }
}
