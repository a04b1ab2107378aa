/*
 * Runs inside Revit's API context when its external event is raised: it selects TargetSymbol in
 * the active document and posts the Revit command whose id is looked up from
 * Lang.C("EditFamilyCommandId"), so that command acts on the symbol. TargetSymbol must be set
 * before the event is raised; a null symbol or no active document ends Execute quietly.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// ExternalEventHandler：选中族类型并发送编辑族命令
    /// </summary>
    public class EditFamilyEventHandler : IExternalEventHandler
    {
        public FamilySymbol TargetSymbol { get; set; }
        public void Execute(UIApplication app)
        {
            if (TargetSymbol == null) return;
            try
            {
                var uiDoc = app.ActiveUIDocument;
                if (uiDoc == null) return;
                // Replaces the whole current selection with just the symbol; the posted command
                // runs after Execute returns, so it sees this selection.
                uiDoc.Selection.SetElementIds(new List<ElementId> { TargetSymbol.Id });
                var commandId = RevitCommandId.LookupCommandId(Shared.Lang.C("EditFamilyCommandId"));
                // A failed lookup, or a command Revit will not accept right now, is skipped
                // without any message.
                if (commandId != null && app.CanPostCommand(commandId))
                    app.PostCommand(commandId);
            }
            catch (Exception ex)
            {
                Msg.Show(ex.Message, Shared.Lang.T(Shared.Lang.C("ErrorEditFamilyTitle"), Shared.Lang.C("ErrorEditFamily")));
            }
        }
        public string GetName() => Shared.Lang.C("EditFamilyEventHandler");
    }
}
