/*
 * Lets the user place an instance of TargetSymbol in the active document, running in Revit's API
 * context through an external event. An inactive symbol is first activated in its own transaction,
 * because Revit requires an active symbol before instances of it can be placed. Cancelling the
 * placement ends quietly, and other errors are shown in a message.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// ExternalEventHandler：在非 API 上下文中放置族实例
    /// </summary>
    public class PlaceFamilyInstanceEventHandler : IExternalEventHandler
    {
        public FamilySymbol TargetSymbol { get; set; }
        public void Execute(UIApplication app)
        {
            if (TargetSymbol == null) return;
            try
            {
                var uiDoc = app.ActiveUIDocument;
                if (uiDoc == null) return;
                if (!TargetSymbol.IsActive)
                {
                    using (var t = new Transaction(uiDoc.Document, Shared.Lang.C("ActiveFamily")))
                    {
                        t.Start();
                        TargetSymbol.Activate();
                        TxCheck.CommitOrThrow(t);
                    }
                }
                // Placement is interactive; pressing Escape throws OperationCanceledException,
                // which is caught below together with InvalidOperationException, and the handler
                // ends with no message.
                uiDoc.PromptForFamilyInstancePlacement(TargetSymbol);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            catch (Exception ex)
            {
                Msg.Show(ex.Message, Shared.Lang.T(Shared.Lang.C("Error"), Shared.Lang.C("ErrorPlaceFamilyInstance")));
            }
        }
        public string GetName() => Shared.Lang.C("PlaceFamilyInstanceEventHandler");
    }
}
