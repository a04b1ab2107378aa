/*
 * Carries out sheet-editing requests against the active Revit document from an external event,
 * then reports the results to a view model. A caller stores one pending SheetEditRequest with
 * SetRequest and raises the event. Execute takes that request, clears it under a lock, and
 * dispatches on its type. Each write operation runs in a single transaction committed through
 * TxCheck.CommitOrThrow. After the commit it rebuilds every sheet row with LoadSheets and sends
 * the rows to the view model. Execute catches exceptions thrown while handling a request and shows
 * them as an error status.
 */
using System.Collections.Generic;
using System.Linq;

namespace QUANOVIO.SheetEdit.Handlers
{
    public class SheetEditRequestHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Holds a single slot rather than a queue, so a request set before Execute runs replaces
        /// any earlier one that has not yet been handled.
        /// </summary>
        private SheetEditRequest? _pendingRequest;
        /// <summary>
        /// Guards _pendingRequest, because SetRequest and Execute can be called from different
        /// threads.
        /// </summary>
        private readonly object _requestLock = new object();
        private QUANOVIO.SheetEdit.ViewModels.SheetEditViewModel? _viewModel;

        /// <summary>
        /// Must be set before a request runs. Execute returns without doing anything while it is
        /// null, and every handler below dereferences it with ! on the strength of that check.
        /// </summary>
        public QUANOVIO.SheetEdit.ViewModels.SheetEditViewModel? ViewModel
        {
            get => _viewModel;
            set => _viewModel = value;
        }

        /// <summary>
        /// Overwrites rather than appends. Two calls before the event fires leave only the second
        /// request.
        /// </summary>
        public void SetRequest(SheetEditRequest request)
        {
            lock (_requestLock)
                _pendingRequest = request;
        }

        public string GetName() => Resources.Strings.bAR();

        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            SheetEditRequest? request;
            // Reads and clears the slot in one locked step, so each request is handled at most
            // once even if the event fires again.
            lock (_requestLock)
            {
                request = _pendingRequest;
                _pendingRequest = null;
            }
            // The request has already been cleared here, so a request that arrives with no view
            // model is dropped without any status.
            if (request == null || ViewModel == null)
                return;
            // When no document is active, nothing is done and no status is shown.
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null)
                return;
            try
            {
                // A request type that has no case below falls through and does nothing.
                switch (request.Type)
                {
                    case RequestType.LoadSheets:
                        LoadSheets(doc);
                        break;
                    case RequestType.CreateSheet:
                        CreateSheets(doc, request);
                        break;
                    case RequestType.DeleteSheets:
                        DeleteSheets(doc, request);
                        break;
                    case RequestType.ApplyChanges:
                        ApplyChanges(doc, request);
                        break;
                    case RequestType.ChangeTitleblock:
                        ChangeTitleblock(doc, request);
                        break;
                    case RequestType.GetAvailableParameters:
                        LoadAvailableParameters(doc);
                        break;
                    case RequestType.GetTitleblockTypes:
                        LoadTitleblockTypes(doc);
                        break;
                    case RequestType.ActivateSheet:
                        ActivateSheet(app, request);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                // The exception message is appended to both strings passed to Lang.T.
                ViewModel.SetStatus(QUANOVIO.Shared.Lang.T(Resources.Strings.EA() + ex.Message, Resources.Strings.Ea() + ex.Message), true);
            }
        }

        private void LoadSheets(Autodesk.Revit.DB.Document doc)
        {
            // Placeholder sheets are excluded. OrderBy compares sheet numbers as text, so "A10"
            // sorts before "A2".
            var sheets = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewSheet))
                .Cast<Autodesk.Revit.DB.ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber)
                .ToList();
            var rows = new List<SheetRowInfo>();
            foreach (var sheet in sheets)
            {
                // Each row carries values only for the parameter names the view model currently
                // lists as active.
                var row = BuildRowInfo(doc, sheet, ViewModel!.ActiveParameterNames);
                rows.Add(row);
            }
            // The rows are dispatched before the status text is set.
            ViewModel!.DispatchRefreshData(rows);
            var message = Resources.Strings.aFr() + rows.Count + Resources.Strings.BiR();
            ViewModel.SetStatus(QUANOVIO.Shared.Lang.T(message, Resources.Strings.bAr() + rows.Count + Resources.Strings.bAS()), false);
        }

        private void CreateSheets(Autodesk.Revit.DB.Document doc, SheetEditRequest request)
        {
            // A null or empty list returns early: no transaction is started and no status is
            // shown.
            if (request.NewSheetList == null || request.NewSheetList.Count == 0)
                return;
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, Resources.Strings.bAs()))
            {
                tx.Start();
                // Without a title block type, InvalidElementId is passed, so Revit creates the
                // sheets without a title block.
                var titleblockId = request.TitleblockTypeId ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
                foreach (var (number, name) in request.NewSheetList)
                {
                    var sheet = Autodesk.Revit.DB.ViewSheet.Create(doc, titleblockId);
                    // Revit throws on a duplicate sheet number. The transaction is then disposed
                    // without a commit, which rolls back every sheet created in this call, and
                    // Execute reports the error.
                    sheet.SheetNumber = number;
                    sheet.Name = string.IsNullOrWhiteSpace(name) ? Resources.Strings.bAT() : name;
                }
                TxCheck.CommitOrThrow(tx);
            }
            // Reloads only after the commit, so the grid shows the new sheets. The count in the
            // message is the number requested.
            LoadSheets(doc);
            var message = Resources.Strings.aFr() + request.NewSheetList.Count + Resources.Strings.bAt();
            NotifyDone(QUANOVIO.Shared.Lang.T(message, Resources.Strings.aiZ() + request.NewSheetList.Count + Resources.Strings.bAU()));
        }

        private void DeleteSheets(Autodesk.Revit.DB.Document doc, SheetEditRequest request)
        {
            // Returns without a transaction or status when there is nothing to delete.
            if (request.TargetSheetIds == null || request.TargetSheetIds.Count == 0)
                return;
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, Resources.Strings.bAu()))
            {
                tx.Start();
                // Deletes all ids in one call. The count reported below is the number of ids
                // requested, not the number of elements Revit removed.
                doc.Delete(request.TargetSheetIds);
                TxCheck.CommitOrThrow(tx);
            }
            LoadSheets(doc);
            var message = Resources.Strings.aFr() + request.TargetSheetIds.Count + Resources.Strings.bAV();
            NotifyDone(QUANOVIO.Shared.Lang.T(message, Resources.Strings.abD() + request.TargetSheetIds.Count + Resources.Strings.bAU()));
        }

        /// <summary>
        /// Cell edits and new sheets share one transaction, so an exception from any of them rolls
        /// back all of them.
        /// </summary>
        private void ApplyChanges(Autodesk.Revit.DB.Document doc, SheetEditRequest request)
        {
            int updated = 0, created = 0;
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, Resources.Strings.bAv()))
            {
                tx.Start();
                if (request.Changes != null)
                {
                    foreach (var change in request.Changes)
                    {
                        // A change whose id no longer resolves to a sheet is skipped and is not
                        // counted.
                        if (doc.GetElement(change.SheetId) is Autodesk.Revit.DB.ViewSheet sheet)
                        {
                            var columnKey = change.ColumnKey;
                            // Two fixed column keys map to the sheet number and the sheet name.
                            // Any other key is treated as a parameter name.
                            if (columnKey == Resources.Strings.bAP())
                                sheet.SheetNumber = change.NewValue;
                            else if (columnKey == Resources.Strings.bAp())
                                sheet.Name = change.NewValue;
                            else
                                SetParameterValue(sheet, change.ColumnKey, change.NewValue);
                            // Counts the change even when SetParameterValue ignored it, for
                            // example because the parameter was missing or read-only, or the
                            // integer text did not parse.
                            updated++;
                        }
                    }
                }
                if (request.NewSheetsFromExcel != null && request.NewSheetsFromExcel.Count > 0)
                {
                    // Keys combine family name and type name, the same way LoadTitleblockTypes and
                    // GetTitleblockName build them. If two types produce the same key ignoring
                    // case, ToDictionary throws and the whole transaction is abandoned.
                    var titleblocks = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                        .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                        .Cast<Autodesk.Revit.DB.FamilySymbol>()
                        .ToDictionary(s => s.FamilyName + Resources.Strings.cM() + s.Name, s => s.Id, System.StringComparer.OrdinalIgnoreCase);
                    foreach (var newSheet in request.NewSheetsFromExcel)
                    {
                        var titleblockId = Autodesk.Revit.DB.ElementId.InvalidElementId;
                        if (!string.IsNullOrWhiteSpace(newSheet.TitleblockName))
                        {
                            // Tries an exact match first, ignoring case. Failing that, it takes
                            // the first key that contains the given text, in the dictionary's
                            // enumeration order.
                            if (titleblocks.TryGetValue(newSheet.TitleblockName, out var exactId))
                            {
                                titleblockId = exactId;
                            }
                            else
                            {
                                var partialKey = titleblocks.Keys.FirstOrDefault(k => k.IndexOf(newSheet.TitleblockName, System.StringComparison.OrdinalIgnoreCase) >= 0);
                                if (partialKey != null)
                                    titleblockId = titleblocks[partialKey];
                            }
                        }
                        // If no title block matched, the id is still InvalidElementId and the
                        // sheet is created without a title block.
                        var sheet = Autodesk.Revit.DB.ViewSheet.Create(doc, titleblockId);
                        sheet.SheetNumber = newSheet.SheetNumber;
                        sheet.Name = string.IsNullOrWhiteSpace(newSheet.SheetName) ? Resources.Strings.bAT() : newSheet.SheetName;
                        // Empty values are skipped, so a blank cell never clears an existing
                        // parameter.
                        if (newSheet.ExtraParams != null)
                            foreach (var param in newSheet.ExtraParams)
                                if (!string.IsNullOrEmpty(param.Value))
                                    SetParameterValue(sheet, param.Key, param.Value);
                        created++;
                    }
                }
                TxCheck.CommitOrThrow(tx);
            }
            // Builds the summary from the counts. With 3 updated and 2 created, both parts are
            // joined by the separator. With neither, the fixed fallback message is used.
            LoadSheets(doc);
            var summary = new System.Text.StringBuilder();
            if (updated > 0)
                summary.Append(QUANOVIO.Shared.Lang.T(Resources.Strings.aAQ() + updated + Resources.Strings.bAW(), Resources.Strings.BVe() + updated + Resources.Strings.bAw()));
            if (created > 0)
            {
                if (summary.Length > 0)
                    summary.Append(Resources.Strings.aC());
                summary.Append(QUANOVIO.Shared.Lang.T(Resources.Strings.aFr() + created + Resources.Strings.bAt(), Resources.Strings.aiZ() + created + Resources.Strings.bAU()));
            }
            if (summary.Length == 0)
                summary.Append(QUANOVIO.Shared.Lang.T(Resources.Strings.bAX(), Resources.Strings.bAx()));
            NotifyDone(summary.ToString());
        }

        private void ChangeTitleblock(Autodesk.Revit.DB.Document doc, SheetEditRequest request)
        {
            // An empty id list still runs an empty transaction and reports a count of 0.
            if (request.TargetSheetIds == null || request.TitleblockTypeId == null)
                return;
            using (var tx = new Autodesk.Revit.DB.Transaction(doc, Resources.Strings.bAY()))
            {
                tx.Start();
                foreach (var sheetId in request.TargetSheetIds)
                {
                    if (!(doc.GetElement(sheetId) is Autodesk.Revit.DB.ViewSheet sheet))
                        continue;
                    // The collector is scoped to the sheet's id, so it finds only title block
                    // instances placed on that sheet.
                    var existing = new Autodesk.Revit.DB.FilteredElementCollector(doc, sheet.Id)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                        .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))
                        .Cast<Autodesk.Revit.DB.FamilyInstance>()
                        .ToList();
                    // The type is looked up once per sheet. If the id is not a FamilySymbol, every
                    // sheet is skipped, but the count below still reports all of them.
                    if (!(doc.GetElement(request.TitleblockTypeId) is Autodesk.Revit.DB.FamilySymbol symbol))
                        continue;
                    // Revit requires a symbol to be activated before it can be placed. The
                    // regenerate brings the model up to date after activation.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        doc.Regenerate();
                    }
                    // Only the first title block on the sheet is switched; any others keep their
                    // type. A sheet with none gets a new instance at the sheet origin.
                    if (existing.Count > 0)
                        existing.First().Symbol = symbol;
                    else
                        doc.Create.NewFamilyInstance(Autodesk.Revit.DB.XYZ.Zero, symbol, sheet);
                }
                TxCheck.CommitOrThrow(tx);
            }
            LoadSheets(doc);
            // Counts every requested id, including sheets skipped above.
            var message = Resources.Strings.aFr() + request.TargetSheetIds.Count + Resources.Strings.bAy();
            NotifyDone(QUANOVIO.Shared.Lang.T(message, Resources.Strings.bAZ() + request.TargetSheetIds.Count + Resources.Strings.bAU()));
        }

        /// <summary>
        /// Sets the view model status and passes the same text to Msg.Notify.
        /// </summary>
        private void NotifyDone(string message)
        {
            ViewModel!.SetStatus(message, false);
            QUANOVIO.Shared.Msg.Notify(message, Resources.Strings.bAz());
        }

        /// <summary>
        /// Runs without a transaction. It acts only on the first id in the request.
        /// </summary>
        private void ActivateSheet(Autodesk.Revit.UI.UIApplication app, SheetEditRequest request)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null)
                return;
            // FirstOrDefault yields null for an empty list, and the check below covers that case
            // as well as an invalid id.
            var sheetId = request.TargetSheetIds?.FirstOrDefault();
            if (sheetId == null || sheetId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                return;
            // An id that resolves to something other than a sheet is ignored silently.
            if (!(uiDoc.Document.GetElement(sheetId) is Autodesk.Revit.DB.ViewSheet sheet))
                return;
            uiDoc.ActiveView = sheet;
            ViewModel!.SetStatus(QUANOVIO.Shared.Lang.T(Resources.Strings.baA() + sheet.SheetNumber + Resources.Strings.dW() + sheet.Name, Resources.Strings.baa() + sheet.SheetNumber + Resources.Strings.dW() + sheet.Name), false);
        }

        /// <summary>
        /// Parameter names come from the first non-placeholder sheet the collector returns, not the
        /// lowest-numbered one. The list assumes other sheets carry the same parameters.
        /// </summary>
        private void LoadAvailableParameters(Autodesk.Revit.DB.Document doc)
        {
            var firstSheet = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewSheet))
                .Cast<Autodesk.Revit.DB.ViewSheet>()
                .FirstOrDefault(s => !s.IsPlaceholder);
            var names = new List<string>();
            var readOnlyNames = new HashSet<string>();
            if (firstSheet != null)
                foreach (Autodesk.Revit.DB.Parameter parameter in firstSheet.Parameters)
                {
                    if (parameter.Definition == null)
                        continue;
                    var name = parameter.Definition.Name;
                    // Excludes two fixed parameter names from the list.
                    if (name == Resources.Strings.baB() || name == Resources.Strings.bab())
                        continue;
                    // A name that appears on more than one parameter is listed once. It counts as
                    // read-only if any parameter with that name is read-only.
                    if (!names.Contains(name))
                        names.Add(name);
                    if (parameter.IsReadOnly)
                        readOnlyNames.Add(name);
                }
            names.Sort();
            // With no sheets, empty lists are dispatched.
            ViewModel!.DispatchAvailableParameters(names, readOnlyNames);
        }

        /// <summary>
        /// The names produced here use the same format as the keys in ApplyChanges, so a name shown
        /// in the list gets an exact match there.
        /// </summary>
        private void LoadTitleblockTypes(Autodesk.Revit.DB.Document doc)
        {
            var types = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                .Cast<Autodesk.Revit.DB.FamilySymbol>()
                .ToList()
                .Select(s => new TitleblockTypeInfo { Id = s.Id, Name = s.FamilyName + Resources.Strings.cM() + s.Name })
                .OrderBy(t => t.Name)
                .ToList();
            ViewModel!.DispatchTitleblockTypes(types);
        }

        /// <summary>
        /// Reads one sheet into a row. A null parameterNames yields an empty ExtraParams map.
        /// </summary>
        internal SheetRowInfo BuildRowInfo(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewSheet sheet, IEnumerable<string> parameterNames)
        {
            var titleblockName = GetTitleblockName(doc, sheet);
            var scales = GetScales(doc, sheet);
            var row = new SheetRowInfo
            {
                SheetId = sheet.Id,
                SheetNumber = sheet.SheetNumber,
                SheetName = sheet.Name,
                TitleblockName = titleblockName,
                Scales = scales,
                ExtraParams = new Dictionary<string, string>()
            };
            foreach (var parameterName in parameterNames ?? Enumerable.Empty<string>())
                row.ExtraParams[parameterName] = GetParameterValue(sheet, parameterName);
            return row;
        }

        /// <summary>
        /// Reports only the first title block instance on the sheet. A sheet with none gets a fixed
        /// fallback text.
        /// </summary>
        private string GetTitleblockName(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewSheet sheet)
        {
            var titleblock = new Autodesk.Revit.DB.FilteredElementCollector(doc, sheet.Id)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))
                .Cast<Autodesk.Revit.DB.FamilyInstance>()
                .FirstOrDefault();
            if (titleblock == null)
                return QUANOVIO.Shared.Lang.T(Resources.Strings.adZ(), Resources.Strings.adz());
            return titleblock.Symbol.FamilyName + Resources.Strings.cM() + titleblock.Symbol.Name;
        }

        /// <summary>
        /// Legend views and views with a non-positive scale are skipped, and duplicates collapse in
        /// the set. Views at 100, 100 and 50 give two entries sorted as text, so the one ending in
        /// 100 comes before the one ending in 50.
        /// </summary>
        private string GetScales(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.ViewSheet sheet)
        {
            var placedViewIds = sheet.GetAllPlacedViews();
            if (placedViewIds.Count == 0)
                return Resources.Strings.gs();
            var scales = new HashSet<string>();
            foreach (var viewId in placedViewIds)
            {
                if (!(doc.GetElement(viewId) is Autodesk.Revit.DB.View view))
                    continue;
                if (view.ViewType == Autodesk.Revit.DB.ViewType.Legend)
                    continue;
                if (view.Scale <= 0)
                    continue;
                scales.Add(Resources.Strings.afx() + view.Scale);
            }
            if (scales.Count == 0)
                return Resources.Strings.gs();
            if (scales.Count == 1)
                return scales.First();
            return string.Join(Resources.Strings.Bz(), scales.OrderBy(s => s));
        }

        /// <summary>
        /// Returns a fixed fallback for a missing parameter or an unknown storage type. Integer and
        /// double values prefer Revit's formatted text, and fall back to the raw number if that
        /// text is null or the call throws. An element id becomes the referenced element's name, or
        /// the id's text if the element is not found.
        /// </summary>
        private string GetParameterValue(Autodesk.Revit.DB.Element element, string parameterName)
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter == null)
                return Resources.Strings.p();
            switch (parameter.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.String:
                    return parameter.AsString() ?? Resources.Strings.p();
                case Autodesk.Revit.DB.StorageType.Integer:
                    try
                    {
                        return parameter.AsValueString() ?? parameter.AsInteger().ToString();
                    }
                    catch
                    {
                        return parameter.AsInteger().ToString();
                    }
                case Autodesk.Revit.DB.StorageType.Double:
                    try
                    {
                        return parameter.AsValueString() ?? parameter.AsDouble().ToString(Resources.Strings.Bmr());
                    }
                    catch
                    {
                        return parameter.AsDouble().ToString(Resources.Strings.Bmr());
                    }
                case Autodesk.Revit.DB.StorageType.ElementId:
                    var id = parameter.AsElementId();
                    if (id == Autodesk.Revit.DB.ElementId.InvalidElementId)
                        return Resources.Strings.p();
                    return element.Document.GetElement(id)?.Name ?? id.ToString();
                default:
                    return Resources.Strings.p();
            }
        }

        /// <summary>
        /// Ignores missing and read-only parameters, integer text that does not parse, and
        /// ElementId storage, all without reporting anything.
        /// </summary>
        private void SetParameterValue(Autodesk.Revit.DB.Element element, string parameterName, string value)
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter == null || parameter.IsReadOnly)
                return;
            switch (parameter.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.String:
                    parameter.Set(value);
                    break;
                case Autodesk.Revit.DB.StorageType.Integer:
                    if (int.TryParse(value, out var intValue))
                        parameter.Set(intValue);
                    break;
                case Autodesk.Revit.DB.StorageType.Double:
                    // SetValueString parses the text with the project's units. If it throws,
                    // double.TryParse uses the current culture and stores the number as an
                    // internal-unit value.
                    try
                    {
                        parameter.SetValueString(value);
                    }
                    catch
                    {
                        if (double.TryParse(value, out var doubleValue))
                            parameter.Set(doubleValue);
                    }
                    break;
            }
        }
    }
}
