/*
 * Writes one fixed value, or a label computed per element, into a target parameter on elements of
 * the active Revit document and of its linked models. It runs as an external event: callers set
 * the public properties and callbacks, then raise the event, and Execute either flushes stored
 * queue work or sends Run to one of five fill modes. Each mode writes host elements in one
 * transaction, then ApplyToLinks groups linked targets by file. Those targets are either stored in
 * LinkQueueStore or passed to ProcessLinkFiles, which opens, writes, saves back and reloads each
 * file. Results go back only through the callbacks.
 */
using System.Linq;

namespace QUANOVIO.ParameterFill.Handlers
{
    /// <summary>
    /// Revit calls Execute when the event is raised, and every field below is instance state shared
    /// between the methods of one run. Execute resets the per-run fields at its start. ApplyToLinks
    /// or FlushQueuedWork reset the link counters, so a caller must set the mode flags and inputs
    /// before each raise, not during a run.
    /// </summary>
    public class ApplyParameterHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        /// <summary>
        /// Target of every fill. Its ElementsWithParam lists the host element ids, and its
        /// LinkedElements lists the linked references. Each mode method reports an error through
        /// its callback and stops when it is null. FindParameter uses its name, storage type, GUID
        /// and built-in id to pick the parameter on each element.
        /// </summary>
        private QUANOVIO.ParameterFill.Models.ParameterInfo targetParameter;
        /// <summary>
        /// Value written in the plain mode. ApplyToLinks also uses it for linked elements when it
        /// gets no label function. Run turns null into an empty string, and SetValue treats an
        /// empty string as clearing the parameter rather than writing text.
        /// </summary>
        private string valueToApply;
        /// <summary>
        /// Run checks the mode flags in the order CAD, mass, sub-column, grid, and the first flag
        /// that is set wins. With no flag set, the plain value fill runs. ReportFailure and
        /// StepText follow the same order, so they pick the callback and the step name that belong
        /// to the running mode.
        /// </summary>
        private bool cadMode;
        /// <summary>
        /// Texts given to CadTextLocator together with the tolerance, nearest-only flag, boundaries
        /// and priority list. A null or empty list ends RunCad with a message before any
        /// transaction starts.
        /// </summary>
        private System.Collections.Generic.List<CadText> cadTexts;
        private System.Collections.Generic.List<string> cadPriority;
        /// <summary>
        /// Copy-link result for the target. FindPlan looks up the target parameter's plan in it by
        /// GUID. ApplyToLinks uses its IsTarget and Targets to add linked files that need shared
        /// parameters copied in before values can be written. It can be null, and then no copy step
        /// happens.
        /// </summary>
        private QUANOVIO.CopyParameter.Models.CopyParamLinkResult copyLink;
        /// <summary>
        /// Wider set of linked element references. When a plan exists, ApplyToLinks adds the ones
        /// that are not already in TargetParameter.LinkedElements, provided their file is a copy
        /// target and their category is among the plan's categories.
        /// </summary>
        private System.Collections.Generic.List<QUANOVIO.ParameterFill.Models.LinkedElemRef> allLinkedRefs;

        public QUANOVIO.ParameterFill.Models.ParameterInfo TargetParameter
        {
            get
            {
                return targetParameter;
            }
            set
            {
                targetParameter = value;
            }
        }
        public string ValueToApply
        {
            get
            {
                return valueToApply;
            }
            set
            {
                valueToApply = value;
            }
        }
        public bool CadMode
        {
            get
            {
                return cadMode;
            }
            set
            {
                cadMode = value;
            }
        }
        public System.Collections.Generic.List<CadText> CadTexts
        {
            get
            {
                return cadTexts;
            }
            set
            {
                cadTexts = value;
            }
        }
        public System.Collections.Generic.List<string> CadPriority
        {
            get
            {
                return cadPriority;
            }
            set
            {
                cadPriority = value;
            }
        }
        public QUANOVIO.CopyParameter.Models.CopyParamLinkResult CopyLink
        {
            get
            {
                return copyLink;
            }
            set
            {
                copyLink = value;
            }
        }
        public System.Collections.Generic.List<QUANOVIO.ParameterFill.Models.LinkedElemRef> AllLinkedRefs
        {
            get
            {
                return allLinkedRefs;
            }
            set
            {
                allLinkedRefs = value;
            }
        }

        /// <summary>
        /// Matches plans by shared-parameter GUID, so it returns null when there is no CopyLink, no
        /// parameter, or the parameter has no GUID. When several plans share a GUID, FirstOrDefault
        /// returns the first one.
        /// </summary>
        private QUANOVIO.CopyParameter.Services.ParamPlan FindPlan(QUANOVIO.ParameterFill.Models.ParameterInfo parameter)
        {
            if (CopyLink == null || parameter == null || !parameter.SharedParamGuid.HasValue)
                return null;
            return CopyLink.Plans.FirstOrDefault(p => p.Guid == parameter.SharedParamGuid.Value);
        }

        /// <summary>
        /// Distance in feet given to CadTextLocator. It is used only when RunCad builds the
        /// locator.
        /// </summary>
        private double cadToleranceFeet;
        public double CadToleranceFeet
        {
            get
            {
                return cadToleranceFeet;
            }
            set
            {
                cadToleranceFeet = value;
            }
        }
        /// <summary>
        /// Defaults to true and is passed to CadTextLocator as is.
        /// </summary>
        private bool cadNearestOnly = true;
        public bool CadNearestOnly
        {
            get
            {
                return cadNearestOnly;
            }
            set
            {
                cadNearestOnly = value;
            }
        }
        private System.Collections.Generic.List<CadBoundary> cadBoundaries;
        public System.Collections.Generic.List<CadBoundary> CadBoundaries
        {
            get
            {
                return cadBoundaries;
            }
            set
            {
                cadBoundaries = value;
            }
        }
        /// <summary>
        /// CAD callback arguments are filled, skipped, missed and an error message that is null on
        /// success. Link counts are added into the first three.
        /// </summary>
        private System.Action<int, int, int, string> onCadComplete;
        public System.Action<int, int, int, string> OnCadComplete
        {
            get
            {
                return onCadComplete;
            }
            set
            {
                onCadComplete = value;
            }
        }
        private bool gridMode;
        public bool GridMode
        {
            get
            {
                return gridMode;
            }
            set
            {
                gridMode = value;
            }
        }
        private bool subColumnMode;
        public bool SubColumnMode
        {
            get
            {
                return subColumnMode;
            }
            set
            {
                subColumnMode = value;
            }
        }
        /// <summary>
        /// 150 mm expressed in feet (150 / 304.8 ≈ 0.492 ft). PrepareSequence passes it to
        /// SubColumnLocator.PrepareMixed with the reference elements.
        /// </summary>
        private double subColumnToleranceFt = 150.0 / 304.8;
        public double SubColumnToleranceFt
        {
            get
            {
                return subColumnToleranceFt;
            }
            set
            {
                subColumnToleranceFt = value;
            }
        }
        /// <summary>
        /// In sub-column mode, this picks lower-left point labelling instead of mixed main/sub
        /// labelling at the element center. It also changes the transaction name and StepText.
        /// </summary>
        private bool lowerLeftMode;
        public bool LowerLeftMode
        {
            get
            {
                return lowerLeftMode;
            }
            set
            {
                lowerLeftMode = value;
            }
        }
        /// <summary>
        /// Passed to LabelAt as its main-only argument. When it is false, a label that LabelAt
        /// flags is dropped and counted as missed, and a run whose reference count is zero stops
        /// before writing.
        /// </summary>
        private bool lowerLeftMainOnly;
        public bool LowerLeftMainOnly
        {
            get
            {
                return lowerLeftMainOnly;
            }
            set
            {
                lowerLeftMainOnly = value;
            }
        }
        /// <summary>
        /// 600 mm in feet (600 / 304.8 ≈ 1.969 ft). LowerLeftPoint passes it to
        /// LowerLeftColumnPoint.
        /// </summary>
        private double lowerLeftMarginFt = 600.0 / 304.8;
        public double LowerLeftMarginFt
        {
            get
            {
                return lowerLeftMarginFt;
            }
            set
            {
                lowerLeftMarginFt = value;
            }
        }
        /// <summary>
        /// MixedLabelAt returns null for a label whose kind, main or sub, is switched off.
        /// RunSubColumn refuses to start mixed labelling when both this and FillSubColumns are
        /// false.
        /// </summary>
        private bool fillMainColumns = true;
        public bool FillMainColumns
        {
            get
            {
                return fillMainColumns;
            }
            set
            {
                fillMainColumns = value;
            }
        }
        private bool fillSubColumns = true;
        public bool FillSubColumns
        {
            get
            {
                return fillSubColumns;
            }
            set
            {
                fillSubColumns = value;
            }
        }
        /// <summary>
        /// PrepareSequence takes its reference elements from the selected targets (SelectedRefs)
        /// when true, and from a column search over host and links (ScopeRefs) when false.
        /// </summary>
        private bool sequenceFromSelectionOnly = true;
        public bool SequenceFromSelectionOnly
        {
            get
            {
                return sequenceFromSelectionOnly;
            }
            set
            {
                sequenceFromSelectionOnly = value;
            }
        }
        /// <summary>
        /// SameLevel makes ScopeRefs keep only columns that are visible in the active view and
        /// whose vertical extent overlaps the selected targets' range. Any other value keeps every
        /// column of the primary design option.
        /// </summary>
        private ColumnRefScope refColumnScope;
        public ColumnRefScope RefColumnScope
        {
            get
            {
                return refColumnScope;
            }
            set
            {
                refColumnScope = value;
            }
        }
        private bool massMode;
        public bool MassMode
        {
            get
            {
                return massMode;
            }
            set
            {
                massMode = value;
            }
        }
        /// <summary>
        /// Passed to MassCalculator.Build together with the target parameter name.
        /// </summary>
        private System.Collections.Generic.HashSet<string> massOnly;
        public System.Collections.Generic.HashSet<string> MassOnly
        {
            get
            {
                return massOnly;
            }
            set
            {
                massOnly = value;
            }
        }
        /// <summary>
        /// 150 mm in feet. RunGrid copies it into the locator's CenterToleranceFt before it checks
        /// IsValid and before any label is requested.
        /// </summary>
        private double gridCenterToleranceFt = 150.0 / 304.8;
        public double GridCenterToleranceFt
        {
            get
            {
                return gridCenterToleranceFt;
            }
            set
            {
                gridCenterToleranceFt = value;
            }
        }
        private GridFillOptions gridOptions;
        public GridFillOptions GridOptions
        {
            get
            {
                return gridOptions;
            }
            set
            {
                gridOptions = value;
            }
        }
        /// <summary>
        /// Element ids given to both GridLocator.Build and SubColumnLocator.Build. The meaning of
        /// the ids depends on which locator reads them.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> gridIds;
        public System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> GridIds
        {
            get
            {
                return gridIds;
            }
            set
            {
                gridIds = value;
            }
        }
        /// <summary>
        /// AskFirst makes each mode call ConfirmOverwrite before writing. SkipFilled makes writes
        /// skip targets that already hold a value, or, in queue mode, a non-blank queued value.
        /// StepText and the resume signature also record this mode.
        /// </summary>
        private ExistingMode existingValueMode;
        public ExistingMode ExistingValueMode
        {
            get
            {
                return existingValueMode;
            }
            set
            {
                existingValueMode = value;
            }
        }
        /// <summary>
        /// Receives the filled and writable counts from ConfirmOverwrite. After this call the run
        /// returns without writing anything and without calling the completion callback.
        /// </summary>
        private System.Action<int, int> onNeedConfirm;
        public System.Action<int, int> OnNeedConfirm
        {
            get
            {
                return onNeedConfirm;
            }
            set
            {
                onNeedConfirm = value;
            }
        }
        /// <summary>
        /// Plain-mode callback: filled, skipped and an error message that is null on success. Link
        /// counts are already added to the first two.
        /// </summary>
        private System.Action<int, int, string> onComplete;
        public System.Action<int, int, string> OnComplete
        {
            get
            {
                return onComplete;
            }
            set
            {
                onComplete = value;
            }
        }
        /// <summary>
        /// Shared by the mass, sub-column and grid modes: filled, skipped, missed and an error
        /// message that is null on success.
        /// </summary>
        private System.Action<int, int, int, string> onGridComplete;
        public System.Action<int, int, int, string> OnGridComplete
        {
            get
            {
                return onGridComplete;
            }
            set
            {
                onGridComplete = value;
            }
        }
        /// <summary>
        /// Receives one line when a linked file starts opening and one line for each file written.
        /// </summary>
        private System.Action<string> onLinkProgress;
        public System.Action<string> OnLinkProgress
        {
            get
            {
                return onLinkProgress;
            }
            set
            {
                onLinkProgress = value;
            }
        }
        /// <summary>
        /// Receives BuildLinkSummary text from PublishLinkSummary, only when a note, an undo
        /// message or a link counter is non-zero.
        /// </summary>
        private System.Action<string> onLinkComplete;
        public System.Action<string> OnLinkComplete
        {
            get
            {
                return onLinkComplete;
            }
            set
            {
                onLinkComplete = value;
            }
        }
        /// <summary>
        /// Defaults to true and is passed to CentralLocal.Open for every linked file that is
        /// opened.
        /// </summary>
        private bool linkSyncMode = true;
        public bool LinkSyncMode
        {
            get
            {
                return linkSyncMode;
            }
            set
            {
                linkSyncMode = value;
            }
        }
        /// <summary>
        /// When true, grouped target elements are ungrouped before writing, and the failure
        /// preprocessors resolve group failures. When false, a grouped target is skipped and
        /// counted in groupSkipped, unless its parameter varies across groups.
        /// </summary>
        private bool ungroupGroups = false;
        public bool UngroupGroups
        {
            get
            {
                return ungroupGroups;
            }
            set
            {
                ungroupGroups = value;
            }
        }
        /// <summary>
        /// ProcessLinkFiles uses this only while the queue is flushing. Ordinary fill runs always
        /// use Keep.
        /// </summary>
        private QUANOVIO.Shared.HostCloseMode closeHost = QUANOVIO.Shared.HostCloseMode.Keep;
        public QUANOVIO.Shared.HostCloseMode CloseHost
        {
            get
            {
                return closeHost;
            }
            set
            {
                closeHost = value;
            }
        }
        /// <summary>
        /// LastGroupSkipped, LastGroupUngrouped and LastAlreadyQueued report the last Execute,
        /// which zeroes them at its start.
        /// </summary>
        public int LastGroupSkipped
        {
            get
            {
                return groupSkipped;
            }
        }
        public int LastGroupUngrouped
        {
            get
            {
                return groupUngrouped;
            }
        }
        /// <summary>
        /// Built from busyTracker. Execute replaces the tracker at the start of each run, so the
        /// text covers only elements tracked in the last run.
        /// </summary>
        public string LastOwnedText
        {
            get
            {
                return busyTracker.BuildSummary();
            }
        }
        public int LastAlreadyQueued
        {
            get
            {
                return alreadyQueued;
            }
        }
        /// <summary>
        /// When set, Execute gives queuedValues a dictionary. Host writes are then recorded there
        /// and linked targets are stored in LinkQueueStore instead of being written.
        /// </summary>
        private bool queueLinks;
        public bool QueueLinks
        {
            get
            {
                return queueLinks;
            }
            set
            {
                queueLinks = value;
            }
        }
        /// <summary>
        /// Works once: Execute clears it and runs FlushQueuedWork instead of any fill mode.
        /// </summary>
        private bool flushQueue;
        public bool FlushQueue
        {
            get
            {
                return flushQueue;
            }
            set
            {
                flushQueue = value;
            }
        }
        /// <summary>
        /// Limits a flush to these stored works, compared by Contains. Null means every work for
        /// the host. FlushQueuedWork reads it and sets it back to null.
        /// </summary>
        private System.Collections.Generic.List<LinkQueueStore.Work> flushWorks;
        public System.Collections.Generic.List<LinkQueueStore.Work> FlushWorks
        {
            get
            {
                return flushWorks;
            }
            set
            {
                flushWorks = value;
            }
        }
        /// <summary>
        /// Raised after this handler adds, removes or forgets LinkQueueStore entries. Exceptions
        /// thrown by the handler are swallowed wherever it is invoked.
        /// </summary>
        private System.Action onQueueChanged;
        public System.Action OnQueueChanged
        {
            get
            {
                return onQueueChanged;
            }
            set
            {
                onQueueChanged = value;
            }
        }
        private System.Action<string> onFlushComplete;
        public System.Action<string> OnFlushComplete
        {
            get
            {
                return onFlushComplete;
            }
            set
            {
                onFlushComplete = value;
            }
        }
        /// <summary>
        /// Element count of the work stored by the last QueueWork call. ApplyToLinks and
        /// FlushQueuedWork zero it before they do any work.
        /// </summary>
        public int LastQueuedElems
        {
            get
            {
                return queuedElems;
            }
        }

        /// <summary>
        /// Both paths, flush and fill, end in FinishHost. An exception from Run is sent to
        /// ReportFailure. A flush failure goes to OnFlushComplete. parameterHelper is cleared in
        /// finally on both paths.
        /// </summary>
        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            // A new ParameterHelper for each run. SetValue passes each parameter to it before
            // writing while trackChanges is true, and ProcessLinkFiles hands it to the progress
            // window.
            this.parameterHelper = new global::CheckBoxSelection.ParameterHelper();
            this.trackChanges = true;
            this.undoMessage = null;
            this.runNote = null;
            this.groupSkipped = 0;
            this.groupUngrouped = 0;
            this.alreadyQueued = 0;
            // A new tracker for each run, so BuildBusyMessage and LastOwnedText describe only the
            // elements checked out or tracked in this run.
            this.busyTracker = new global::App.Failures.WorksharingInfo.BusyTracker();
            this.queueDirty = false;
            this.hostApplied = false;
            this.hostAppliedCount = 0;
            this.queuedValues = null;
            // hostKey keys the host entries in LinkQueueStore. If DocKey.For throws, it stays null
            // and Peek calls on it are wrapped in try blocks.
            try
            { this.hostKey = QUANOVIO.Shared.DocKey.For(app.ActiveUIDocument.Document); }
            catch
            { this.hostKey = null; }
            // FlushQueue is cleared before flushing so the next raise fills normally. While
            // flushing, SetOrQueue skips its queue bookkeeping and ProcessLinkFiles honours
            // CloseHost.
            if (FlushQueue)
            {
                FlushQueue = false;
                this.flushing = true;
                try { FlushQueuedWork(app); }
                catch (System.Exception ex) {
                    try
                    { OnFlushComplete?.Invoke(QUANOVIO.Shared.Lang.T($"    : {ex.Message}", $"큐 실행 중 애드인 내부 오류가 발생했습니다: {ex.Message}")); }
                    catch { }
                }
                finally
                { this.parameterHelper = null; this.flushing = false; }
                // FinishHost runs after parameterHelper and flushing are reset, and then the
                // handler returns without reaching the fill path.
                FinishHost(app);
                return;
            }
            // Must happen before Run. SetOrQueue, HasValueOrQueued, CheckOutTargets and the plain
            // loop all branch on queuedValues being non-null.
            if (QueueLinks)
                queuedValues = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string>();
            try
            { this.Run(app); }
            catch (System.Exception ex)
            { ReportFailure(ex); }
            finally
            { this.parameterHelper = null; }
            FinishHost(app);
        }
        /// <summary>
        /// Hands a copy of the link skip notes, and whether an undo message exists, to
        /// ShutdownAfter.Finish. Any exception is swallowed so Execute returns normally.
        /// </summary>
        private void FinishHost(Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                QUANOVIO.Shared.ShutdownAfter.Finish(app, "Parameter Fill", linkSkips.ToList(), undoMessage != null);
            }
            catch { }
        }
        /// <summary>
        /// Sends an unexpected exception to the callback of the active mode with zero counts, using
        /// the same flag order as Run. A null exception gets a fallback text. Exceptions from the
        /// callback itself are swallowed.
        /// </summary>
        private void ReportFailure(System.Exception ex)
        {
            string msg = ex != null ? ex.Message : QUANOVIO.Shared.Lang.T("", "알 수 없는 오류");
            try
            {
                if (CadMode)
                    OnCadComplete?.Invoke(0, 0, 0, msg);
                else if (MassMode || SubColumnMode || GridMode)
                    OnGridComplete?.Invoke(0, 0, 0, msg);
                else
                    OnComplete?.Invoke(0, 0, msg);
            }
            catch { }
        }
        /// <summary>
        /// Sends the run to a mode method. The code below is the plain mode, which writes
        /// ValueToApply to every host target and then to the linked targets.
        /// </summary>
        private void Run(Autodesk.Revit.UI.UIApplication app)
        {
            if (CadMode)
            {
                RunCad(app);
                return;
            }
            if (MassMode)
            {
                RunMass(app);
                return;
            }
            if (SubColumnMode)
            {
                RunSubColumn(app);
                return;
            }
            if (GridMode)
            {
                RunGrid(app);
                return;
            }
            // A null value becomes empty, and SetValue writes empty as an empty string, an invalid
            // id or a cleared value, depending on the storage type.
            if (ValueToApply == null)
                ValueToApply = "";
            if (TargetParameter == null)
            {
                OnComplete?.Invoke(0, 0, QUANOVIO.Shared.Lang.T("   .", "대상 파라미터가 설정되지 않았습니다."));
                return;
            }
            Autodesk.Revit.DB.Document document = app.ActiveUIDocument.Document;
            int filled = 0;
            int skipped = 0;
            // ConfirmOverwrite returns true only after it raises OnNeedConfirm. The run then ends
            // before any transaction is created.
            if (ExistingValueMode == ExistingMode.AskFirst && ConfirmOverwrite(document))
                return;
            // Declared outside try so that catch can roll back a transaction still open and
            // finally can dispose it on every path.
            Autodesk.Revit.DB.Transaction transaction = null;
            try
            {
                transaction = new Autodesk.Revit.DB.Transaction(document, "Fill Parameter");
                // Failure handling is set and the targets are checked out before Start.
                // CheckOutTargets does nothing in queue mode because nothing is written there.
                AttachFailureHandling(transaction);
                CheckOutTargets(document);
                transaction.Start();
                // Each target ends as filled or skipped. A deleted element, a missing or read-only
                // parameter, a SkipFilled target that already holds a value, a matching queued
                // value, or a failed write all count as skipped.
                foreach (Autodesk.Revit.DB.ElementId elementId in TargetParameter.ElementsWithParam)
                {
                    Autodesk.Revit.DB.Element element = document.GetElement(elementId);
                    if (element == null)
                    {
                        skipped++;
                    }
                    else
                    {
                        Autodesk.Revit.DB.Parameter parameter = FindParameter(element, TargetParameter);
                        if (parameter == null || parameter.IsReadOnly)
                        {
                            skipped++;
                        }
                        else
                        {
                            // In queue mode, a value already queued for this host element is
                            // compared first. The same text, or any non-blank queued text under
                            // SkipFilled, counts as both alreadyQueued and skipped, so the same
                            // work is not queued twice.
                            if (queuedValues != null)
                            {
                                string queued = null;
                                // The empty path is the file key QueueWork uses for host values. A
                                // Peek failure leaves queued null, and the element falls through
                                // to the normal checks.
                                try
                                { queued = LinkQueueStore.Peek(hostKey, "", elementId, TargetParameter); }
                                catch { }
                                if (queued != null)
                                {
                                    if (string.Equals(queued, ValueToApply, System.StringComparison.Ordinal) || (ExistingValueMode == ExistingMode.SkipFilled && !string.IsNullOrWhiteSpace(queued)))
                                    {
                                        alreadyQueued++;
                                        skipped++;
                                        continue;
                                    }
                                }
                            }
                            if (ExistingValueMode == ExistingMode.SkipFilled && HasValueOrQueued(parameter))
                            {
                                skipped++;
                                continue;
                            }
                            // SetOrQueue either records the value in queuedValues and reports
                            // success, or writes it through SetValue.
                            if (SetOrQueue(parameter, ValueToApply))
                                filled++;
                            else
                                skipped++;
                        }
                    }
                }
                // A status other than Committed throws with a busy-element message built from
                // busyTracker. filled is zeroed first because none of the writes were kept.
                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    filled = 0;
                    throw new System.InvalidOperationException(global::App.Failures.WorksharingInfo.BuildBusyMessage(busyTracker));
                }
            }
            catch (System.Exception ex)
            {
                // Rolls back only a transaction that has started and not yet ended, then reports
                // the partial counts with the message. Linked models are not touched after a host
                // failure.
                if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    TxCheck.RollBackIfOpen(transaction);
                OnComplete?.Invoke(filled, skipped, ex.Message);
                return;
            }
            finally
            {
                if (transaction != null)
                    transaction.Dispose();
            }
            // Linked targets run only after the host commit. ApplyToLinks gets a null label
            // function, so every linked element receives ValueToApply.
            int linkFilled;
            int linkSkipped;
            ApplyToLinks(app, document, null, out linkFilled, out linkSkipped);
            PublishLinkSummary();
            OnComplete?.Invoke(filled + linkFilled, skipped + linkSkipped, null);
        }
        /// <summary>
        /// Same host-then-links shape as Run, with each element's value taken from
        /// CadTextLocator.FindText. An element with no text counts as missed, not skipped. Unlike
        /// the plain mode, host targets are not compared with queued values before writing.
        /// </summary>
        private void RunCad(Autodesk.Revit.UI.UIApplication app)
        {
            if (TargetParameter == null)
            {
                OnCadComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("    .", "대상 파라미터가 없어 CAD 채우기를 수행할 수 없습니다."));
                return;
            }
            if (CadTexts == null || CadTexts.Count == 0)
            {
                OnCadComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("가져온 DXF에서 표시할 수 있는 TEXT/MTEXT 항목을 찾지 못했습니다.", "가져온 DXF에서 표시할 수 있는 TEXT/MTEXT 항목을 찾지 못했습니다."));
                return;
            }
            Autodesk.Revit.DB.Document document = app.ActiveUIDocument.Document;
            // The locator is built once and reused in the link lambda below, so host and linked
            // elements are matched against the same texts and settings.
            CadTextLocator cadTextLocator = new CadTextLocator(CadTexts, CadToleranceFeet, CadNearestOnly, CadBoundaries, CadPriority);
            if (ExistingValueMode == ExistingMode.AskFirst && ConfirmOverwrite(document))
                return;
            int filled = 0;
            int skipped = 0;
            int missed = 0;
            Autodesk.Revit.DB.Transaction transaction = null;
            int linkFilled;
            int linkSkipped;
            int linkMissed;
            try
            {
                transaction = new Autodesk.Revit.DB.Transaction(document, "Fill CAD Texts");
                AttachFailureHandling(transaction);
                CheckOutTargets(document);
                transaction.Start();
                foreach (Autodesk.Revit.DB.ElementId elementId in TargetParameter.ElementsWithParam)
                {
                    Autodesk.Revit.DB.Element element = document.GetElement(elementId);
                    if (element == null)
                    {
                        skipped++;
                    }
                    else
                    {
                        // A null transform means the host element is located in host coordinates.
                        // Linked elements pass their instance transform through the lambda after
                        // the commit.
                        string text = cadTextLocator.FindText(element, null);
                        if (string.IsNullOrEmpty(text))
                        {
                            missed++;
                        }
                        else
                        {
                            Autodesk.Revit.DB.Parameter parameter = FindParameter(element, TargetParameter);
                            if (parameter == null || parameter.IsReadOnly)
                            {
                                skipped++;
                            }
                            else if (ExistingValueMode == ExistingMode.SkipFilled && HasValueOrQueued(parameter))
                            {
                                skipped++;
                            }
                            else if (SetOrQueue(parameter, text))
                            {
                                filled++;
                            }
                            else
                            {
                                skipped++;
                            }
                        }
                    }
                }
                // On a failed commit, the counts reported in catch keep skipped and missed but
                // show zero filled.
                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    filled = 0;
                    throw new System.InvalidOperationException(global::App.Failures.WorksharingInfo.BuildBusyMessage(busyTracker));
                }
            }
            catch (System.Exception ex)
            {
                if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    TxCheck.RollBackIfOpen(transaction);
                OnCadComplete?.Invoke(filled, skipped, missed, ex.Message);
                return;
            }
            finally
            {
                if (transaction != null)
                    transaction.Dispose();
            }
            // The miss count from ApplyToLinks is added to missed.
            linkMissed = ApplyToLinks(app, document, (c, m) => cadTextLocator.FindText(c, m), out linkFilled, out linkSkipped);
            PublishLinkSummary();
            OnCadComplete?.Invoke(filled + linkFilled, skipped + linkSkipped, missed + linkMissed, null);
        }
        /// <summary>
        /// Labels targets by their place among the selected level lines and columns.
        /// SubColumnLocator is built from GridIds, PrepareSequence feeds it the reference elements,
        /// and then each target gets its label either from its lower-left point or from its center
        /// point.
        /// </summary>
        private void RunSubColumn(Autodesk.Revit.UI.UIApplication app)
        {
            if (TargetParameter == null)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("    .", "대상 파라미터가 없어 채우기를 수행할 수 없습니다."));
                return;
            }
            Autodesk.Revit.DB.Document document = app.ActiveUIDocument.Document;
            var locator = QUANOVIO.ParameterFill.Services.SubColumnLocator.Build(document, GridIds);
            // An invalid locator ends the run with a message before confirmation or any write.
            if (!locator.IsValid)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("2.5m 시스템 창호(슬래브 레벨라인)가 선택되지 않았습니다. 슬래브에 일치하는 레벨라인만 선택하세요.", "레벨 라인이 지정되지 않았습니다."));
                return;
            }
            if (ExistingValueMode == ExistingMode.AskFirst && ConfirmOverwrite(document))
                return;
            // Only host targets that still exist are kept. A deleted id is dropped without being
            // counted, while the other modes count it as skipped.
            var refs = new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
            foreach (var id in TargetParameter.ElementsWithParam)
            {
                var e = document.GetElement(id);
                if (e != null)
                    refs.Add(e);
            }
            // Must run before labelling. PrepareMixed prepares the locator from the reference
            // elements, and the returned count decides whether lower-left mode can proceed.
            int refCount = PrepareSequence(document, locator);
            bool onlyMain = LowerLeftMainOnly;
            System.Func<Autodesk.Revit.DB.Element, string> labelFn;
            string stepText;
            if (LowerLeftMode)
            {
                // With no reference elements and labels not limited to main columns, the run stops
                // with a message and writes nothing.
                if (refCount == 0 && !onlyMain) { OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("      .  (   ).", "우하단 번호 채우기는 선택된 2.5m 시스템 창호의 상단 평면 배치 정밀도가 충분하지 않아 처리할 수 없었습니다. 한 번에 선택한 창호 개수를 줄이거나 전체 창호 한 번에 재시도하세요.")); return; }
                labelFn = e =>
                {
                    bool flagged;
                    // When labels are not limited to main columns, a flagged label becomes null
                    // and is counted as missed. With onlyMain set, a flagged label is still used.
                    // The & on two bools gives the same result as &&.
                    string label = locator.LabelAt(LowerLeftPoint(locator, e, null), onlyMain, out flagged);
                    return !onlyMain & flagged ? null : label;
                };
                stepText = onlyMain ? "우하단 층별 번호 채우기" : "우하단 번호 채우기";
            }
            else
            {
                // Mixed labelling needs at least one of the main or sub kinds enabled. Otherwise
                // every label would be dropped.
                if (!FillMainColumns && !FillSubColumns) { OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("      .", "채울 구간을 하나 이상 선택해 주세요.")); return; }
                // Mixed labels are read at the element's center. MixedLabelAt then drops labels of
                // a disabled kind.
                labelFn = e => MixedLabelAt(locator, QUANOVIO.ParameterFill.Services.SubColumnLocator.CenterPointOf(e, null));
                stepText = "2.5m 영역 번호 채우기";
            }
            int filled = 0, skipped = 0, missed = 0;
            Autodesk.Revit.DB.Transaction transaction = null;
            try
            {
                // The transaction carries stepText as its name, which the two branches above
                // chose.
                transaction = new Autodesk.Revit.DB.Transaction(document, stepText);
                AttachFailureHandling(transaction);
                CheckOutTargets(document);
                transaction.Start();
                foreach (var element in refs)
                {
                    string label = null;
                    // A throwing label function is treated as no label, so that element counts as
                    // missed instead of aborting the transaction.
                    try { label = labelFn(element); }
                    catch { }
                    if (string.IsNullOrEmpty(label)) { missed++; continue; }
                    var pr = FindParameter(element, TargetParameter);
                    if (pr == null || pr.IsReadOnly) { skipped++; continue; }
                    if (ExistingValueMode == ExistingMode.SkipFilled && HasValueOrQueued(pr)) { skipped++; continue; }
                    if (SetOrQueue(pr, label)) filled++;
                    else skipped++;
                }
                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    filled = 0;
                    throw new System.InvalidOperationException(global::App.Failures.WorksharingInfo.BuildBusyMessage(busyTracker));
                }
            }
            catch (System.Exception ex)
            {
                if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    TxCheck.RollBackIfOpen(transaction);
                OnGridComplete?.Invoke(filled, skipped, missed, ex.Message);
                return;
            }
            finally
            {
                if (transaction != null)
                    transaction.Dispose();
            }
            int extraOk, extraSkip, extraMiss;
            // Linked elements repeat the same branch choice using their instance transform m. They
            // are measured in host coordinates, like the references prepared earlier.
            extraMiss = ApplyToLinks(app, document, (c, m) =>
            {
                if (!LowerLeftMode)
                    return MixedLabelAt(locator, QUANOVIO.ParameterFill.Services.SubColumnLocator.CenterPointOf(c, m));
                bool flagged;
                string label = locator.LabelAt(LowerLeftPoint(locator, c, m), onlyMain, out flagged);
                return !onlyMain & flagged ? null : label;
            }, out extraOk, out extraSkip);
            PublishLinkSummary();
            OnGridComplete?.Invoke(filled + extraOk, skipped + extraSkip, missed + extraMiss, null);
        }
        /// <summary>
        /// Extra text about mass misses. RunMass rebuilds it each run with BuildMassSkipNote and
        /// may append a link error. The callback does not carry it, so the caller reads it from
        /// this property after OnGridComplete.
        /// </summary>
        private string massSkipNote;
        public string MassSkipNote
        {
            get
            {
                return massSkipNote;
            }
            private set
            {
                massSkipNote = value;
            }
        }
        /// <summary>
        /// Sorts one failed sample into its reason counter. A reason not listed here is counted
        /// only in missed.
        /// </summary>
        private void CountMassSkip(global::App.Failures.MassCalculator.SkipReason reason)
        {
            switch (reason)
            {
                case global::App.Failures.MassCalculator.SkipReason.NoGeometry:
                    massNoGeometry++;
                    break;
                case global::App.Failures.MassCalculator.SkipReason.NoMatch:
                    massNoMatch++;
                    break;
                case global::App.Failures.MassCalculator.SkipReason.NoLabels:
                    massNoLabels++;
                    break;
            }
        }
        /// <summary>
        /// Lists the no-match and no-label counts, for example "no matching mass (3)" and "no floor
        /// labels (1)" joined by a comma. A non-zero no-geometry count appends one more sentence.
        /// When there are no notes, the null note grows by concatenation into just that sentence.
        /// </summary>
        private void BuildMassSkipNote()
        {
            var notes = new System.Collections.Generic.List<string>();
            if (massNoMatch > 0)
                notes.Add(QUANOVIO.Shared.Lang.T($"no matching mass ({massNoMatch})", $"매스 매칭 실패 {massNoMatch}"));
            if (massNoLabels > 0)
                notes.Add(QUANOVIO.Shared.Lang.T($"no floor labels ({massNoLabels})", $"층 정보 없음 {massNoLabels}"));
            MassSkipNote = notes.Count == 0 ? null : " : " + string.Join(",", notes.ToArray()) + ")";
            if (massNoGeometry > 0)
                MassSkipNote += " " + QUANOVIO.Shared.Lang.T("       ", "볼륨 매칭/참조 검출 실패가 반복된 영구 스킵이 있습니다.");
        }
        /// <summary>
        /// Tries the column point with LowerLeftMarginFt first and falls back to the element's own
        /// lower-left point. An exception in either step is swallowed, and if both fail the result
        /// is null and is passed on to LabelAt.
        /// </summary>
        private Autodesk.Revit.DB.XYZ LowerLeftPoint(QUANOVIO.ParameterFill.Services.SubColumnLocator locator, Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.Transform xf)
        {
            Autodesk.Revit.DB.XYZ point = null;
            try
            { point = locator.LowerLeftColumnPoint(element, xf, LowerLeftMarginFt); }
            catch { }
            if (point != null)
                return point;
            try
            {
                return locator.LowerLeftOf(element, xf);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Asks LabelAt without the main-only restriction, then uses its main flag: a main-column
        /// label with FillMainColumns off, or a sub label with FillSubColumns off, returns null.
        /// The exact flag is read but not used.
        /// </summary>
        private string MixedLabelAt(QUANOVIO.ParameterFill.Services.SubColumnLocator locator, Autodesk.Revit.DB.XYZ point)
        {
            bool exact, main;
            string label = locator.LabelAt(point, false, out exact, out main);
            if (label == null)
                return null;
            if (main ? !FillMainColumns : !FillSubColumns)
                return null;
            return label;
        }
        /// <summary>
        /// Returns the number of reference pairs, host and linked together, that were handed to
        /// PrepareMixed. Zero is a valid result that RunSubColumn checks in lower-left mode.
        /// </summary>
        private int PrepareSequence(Autodesk.Revit.DB.Document host, QUANOVIO.ParameterFill.Services.SubColumnLocator locator)
        {
            var refs = SequenceFromSelectionOnly
                ? SelectedRefs(host)
                : ScopeRefs(host);
            locator.PrepareMixed(refs, SubColumnToleranceFt);
            return refs.Count;
        }
        /// <summary>
        /// Builds element/transform pairs from the target's host ids, with a null transform, and
        /// its linked references, with the instance's total transform. Missing or invalid elements
        /// are dropped. A null TargetParameter gives an empty list.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>> SelectedRefs(Autodesk.Revit.DB.Document host)
        {
            var refs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>>();
            if (TargetParameter == null)
                return refs;
            if (TargetParameter.ElementsWithParam != null)
                foreach (var id in TargetParameter.ElementsWithParam)
                {
                    var e = host.GetElement(id);
                    if (e != null && e.IsValidObject)
                        refs.Add(new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>(e, null));
                }
            if (TargetParameter.LinkedElements != null)
            {
                // Both caches are keyed by link instance, so each instance's document and
                // transform are looked up once. A failed lookup is cached as null and skips every
                // reference to that instance.
                var xfByInst = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Transform>();
                var docByInst = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Document>();
                foreach (var lr in TargetParameter.LinkedElements)
                {
                    if (lr == null || lr.LinkInstanceId == null || lr.ElementId == null)
                        continue;
                    Autodesk.Revit.DB.Document ld;
                    if (!docByInst.TryGetValue(lr.LinkInstanceId, out ld))
                    {
                        var inst = host.GetElement(lr.LinkInstanceId) as Autodesk.Revit.DB.RevitLinkInstance;
                        Autodesk.Revit.DB.Transform xf = null;
                        try { ld = inst?.GetLinkDocument(); }
                        catch { ld = null; }
                        try
                        {
                            if (inst != null)
                                xf = inst.GetTotalTransform();
                        }
                        catch { }
                        docByInst[lr.LinkInstanceId] = ld;
                        xfByInst[lr.LinkInstanceId] = xf;
                    }
                    if (ld == null)
                        continue;
                    var e = ld.GetElement(lr.ElementId);
                    if (e == null || !e.IsValidObject)
                        continue;
                    // xfByInst always holds the key here because it is written together with
                    // docByInst. A null transform is stored when GetTotalTransform throws.
                    refs.Add(new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>(e, xfByInst[lr.LinkInstanceId]));
                }
            }
            return refs;
        }
        /// <summary>
        /// Collects architectural and structural column instances in the host and in every linked
        /// document from LinkTree.Collect, keeping only the primary design option. Under SameLevel
        /// it also requires visibility in the active view and overlap with the selected targets'
        /// vertical range.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>> ScopeRefs(Autodesk.Revit.DB.Document host)
        {
            var columnFilter = new Autodesk.Revit.DB.ElementMulticategoryFilter(new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory>
            {
                Autodesk.Revit.DB.BuiltInCategory.OST_Columns,
                Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns
            });
            var refs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>>();

            global::App.Failures.ViewVisibilityFilter visibility = null;
            Autodesk.Revit.DB.View view = null;
            // The visibility filter is built only for SameLevel. If reading the active view or
            // building the filter throws, view filtering is dropped instead of failing the run.
            if (RefColumnScope == ColumnRefScope.SameLevel)
            {
                try { view = host.ActiveView; if (view != null) visibility = new global::App.Failures.ViewVisibilityFilter(host, view); }
                catch { view = null; visibility = null; }
            }
            // MinValue/MaxValue is the no-limit range. OverlapsZRange lets everything through when
            // it is given this exact pair.
            double rfZlo = double.MinValue, rfZhi = double.MaxValue;
            if (RefColumnScope == ColumnRefScope.SameLevel)
                ReferenceZRange(host, out rfZlo, out rfZhi);

            // Collecting by view id limits host columns to those in the active view.
            // IsElementVisible then filters them further.
            foreach (var element in (visibility != null && view != null
                    ? new Autodesk.Revit.DB.FilteredElementCollector(host, view.Id)
                    : new Autodesk.Revit.DB.FilteredElementCollector(host))
                .WherePasses(columnFilter)
                .WhereElementIsNotElementType()
                .ToElements())
            {
                if (!IsPrimaryDesign(element))
                    continue;
                if (visibility != null && !visibility.IsElementVisible(element))
                    continue;
                if (!OverlapsZRange(element, null, rfZlo, rfZhi))
                    continue;
                refs.Add(new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>(element, null));
            }
            // An error anywhere in the link walk ends the link part silently. Host columns and
            // links already gathered are kept.
            try
            {
                foreach (var ld in QUANOVIO.Shared.LinkTree.Collect(host, null))
                {
                    var inst = host.GetElement(ld.HostInstanceId) as Autodesk.Revit.DB.RevitLinkInstance;
                    // Under SameLevel, a hidden or missing link instance skips its whole linked
                    // document.
                    if (visibility != null && (inst == null || !visibility.IsLinkVisible(inst)))
                        continue;
                    var linkDoc = ld.Document;
                    var xf = ld.Transform;
                    var linkCol = new Autodesk.Revit.DB.FilteredElementCollector(linkDoc)
                        .WherePasses(columnFilter)
                        .WhereElementIsNotElementType();
                    global::App.Failures.ViewVisibilityFilter.VisibilityFilter linkFilter = null;
                    if (visibility != null)
                    {
                        // The filter built for this link's transform and document supplies an
                        // outline, which pre-filters the collector by bounding box. IsVisible then
                        // checks each element together with its category.
                        linkFilter = visibility.CreateVisibilityFilter(xf, linkDoc);
                        if (linkFilter.Outline != null)
                            linkCol = linkCol.WherePasses(new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(linkFilter.Outline));
                    }
                    foreach (var element in linkCol.ToElements())
                    {
                        if (!IsPrimaryDesign(element))
                            continue;
                        if (linkFilter != null)
                        {
                            Autodesk.Revit.DB.Category cat = null;
                            try { cat = element.Category; } catch { }
                            if (!linkFilter.IsVisible(element, cat)) continue;
                        }
                        if (!OverlapsZRange(element, xf, rfZlo, rfZhi))
                            continue;
                        refs.Add(new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform>(element, xf));
                    }
                }
            }
            catch { }
            return refs;
        }

        /// <summary>
        /// 선택된 대상 요소들의 수직 범위를 구합니다. 구한 요소가 없으면 제한 없음.
        /// </summary>
        private void ReferenceZRange(Autodesk.Revit.DB.Document host, out double lo, out double hi)
        {
            // Starts inverted so the first range sets both ends. If no selected element yields a
            // range, lo stays above hi and the no-limit check below applies.
            lo = double.MaxValue;
            hi = double.MinValue;
            foreach (var kv in SelectedRefs(host))
            {
                double z0, z1;
                if (!TryGetZRange(kv.Key, kv.Value, out z0, out z1))
                    continue;
                // Ranges merge by their extremes: targets at 0–10 ft and 12–20 ft give 0–20 ft,
                // gap included.
                if (z0 < lo) lo = z0;
                if (z1 > hi) hi = z1;
            }
            if (lo > hi) { lo = double.MinValue; hi = double.MaxValue; }
        }
        /// <summary>
        /// 요소의 (필요하면 변환을 거친) 수직 범위. 구하지 못하면 false.
        /// </summary>
        private static bool TryGetZRange(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.Transform tr,
            out double z0, out double z1)
        {
            z0 = 0; z1 = 0;
            Autodesk.Revit.DB.BoundingBoxXYZ bb = null;
            // The model-extent box, read without a view. An exception or a missing Min or Max
            // means no range.
            try { bb = element.get_BoundingBox(null); } catch { }
            if (bb == null || bb.Min == null || bb.Max == null)
                return false;
            // The box may carry its own transform, so each corner is moved by it and then by the
            // link transform before Z is read. A tilted box can therefore give a wider Z span than
            // Min.Z to Max.Z.
            var gtf = bb.Transform;
            double lo = double.MaxValue, hi = double.MinValue;
            // i, j and k each pick Min or Max on one axis, giving all eight corners of the box.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        var p = new Autodesk.Revit.DB.XYZ(i == 0 ? bb.Min.X : bb.Max.X,
                                                          j == 0 ? bb.Min.Y : bb.Max.Y,
                                                          k == 0 ? bb.Min.Z : bb.Max.Z);
                        if (gtf != null && !gtf.IsIdentity) p = gtf.OfPoint(p);
                        if (tr != null && !tr.IsIdentity) p = tr.OfPoint(p);
                        if (p.Z < lo) lo = p.Z;
                        if (p.Z > hi) hi = p.Z;
                    }
            z0 = lo; z1 = hi;
            return true;
        }
        /// <summary>
        /// 요소의 수직 범위가 기준 범위와 겹치면 true. 기준 범위가 없거나
        /// 요소의 범위를 구하지 못하면 통과시킨다.
        /// </summary>
        private static bool OverlapsZRange(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.Transform tr,
            double zlo, double zhi)
        {
            // Exact comparison against the sentinel pair that ReferenceZRange and ScopeRefs use
            // for no limit.
            if (zlo == double.MinValue && zhi == double.MaxValue)
                return true;
            double z0, z1;
            if (!TryGetZRange(element, tr, out z0, out z1))
                return true;
            // Overlap must exceed 0.01 ft on each side. An element at 10–20 ft against a reference
            // of 0–10 ft fails because 10 < 9.99 is false, so ranges that only touch do not count.
            return z1 > zlo + 0.01 && z0 < zhi - 0.01;
        }
        /// <summary>
        /// 주 설계 옵션(또는 옵션 없음)의 요소만 통과.
        /// </summary>
        private static bool IsPrimaryDesign(Autodesk.Revit.DB.Element element)
        {
            // An exception while reading the design option lets the element pass.
            try
            {
                var d = element.DesignOption;
                return d == null || d.IsPrimary;
            }
            catch { return true; }
        }
        /// <summary>
        /// Builds a MassCalculator for the target's name and MassOnly. It stops when no mass is
        /// found or none carries values, and otherwise samples a label for each host target, then
        /// each linked target.
        /// </summary>
        private void RunMass(Autodesk.Revit.UI.UIApplication app)
        {
            if (TargetParameter == null)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("    .", "대상 파라미터가 없어 채우기를 수행할 수 없습니다."));
                return;
            }
            Autodesk.Revit.DB.Document document = app.ActiveUIDocument.Document;
            // The reason counters and the note are reset here because BuildMassSkipNote reads them
            // only after the links are processed.
            massNoGeometry = massNoMatch = massNoLabels = 0;
            MassSkipNote = null;
            var analyzer = global::App.Failures.MassCalculator.Build(document, TargetParameter.Name, MassOnly);
            if (analyzer.MassCount == 0)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("      .  ", "매스 모드: 대상 파라미터 이름이 들어간 매스가 없습니다. 매스 이름 확인 필요"));
                return;
            }
            if (analyzer.MassWithValue == 0)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T($"    ({analyzer.MassCount}  '{TargetParameter.Name}')", $"매스에서 층 정보를 찾지 못함 (매스 {analyzer.MassCount}개, '{TargetParameter.Name}')"));
                return;
            }
            if (ExistingValueMode == ExistingMode.AskFirst && ConfirmOverwrite(document))
                return;
            int filled = 0, skipped = 0, missed = 0;
            Autodesk.Revit.DB.Transaction transaction = null;
            try
            {
                transaction = new Autodesk.Revit.DB.Transaction(document, "Fill Parameter From Mass");
                AttachFailureHandling(transaction);
                CheckOutTargets(document);
                transaction.Start();
                foreach (var id in TargetParameter.ElementsWithParam)
                {
                    var e = document.GetElement(id);
                    if (e == null) { skipped++; continue; }
                    string label = null;
                    try { label = analyzer.Sample(e, null); }
                    catch { }
                    if (string.IsNullOrEmpty(label))
                    {
                        missed++;
                        // LastWhy belongs to the last Sample call, so it must be read
                        // right after that call.
                        CountMassSkip(analyzer.LastWhy);
                        continue;
                    }
                    var p = FindParameter(e, TargetParameter);
                    if (p == null || p.IsReadOnly) { skipped++; continue; }
                    if (ExistingValueMode == ExistingMode.SkipFilled && HasValueOrQueued(p)) { skipped++; continue; }
                    if (SetOrQueue(p, label)) filled++;
                    else skipped++;
                }
                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    filled = 0;
                    throw new System.InvalidOperationException(global::App.Failures.WorksharingInfo.BuildBusyMessage(busyTracker));
                }
            }
            catch (System.Exception ex)
            {
                if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    TxCheck.RollBackIfOpen(transaction);
                OnGridComplete?.Invoke(filled, skipped, missed, ex.Message);
                return;
            }
            finally
            {
                if (transaction != null)
                    transaction.Dispose();
            }
            // Unlike the other modes, link failures are caught here, so host counts still reach
            // the callback and the error is appended to MassSkipNote.
            int linkFilled = 0, linkSkipped = 0, linkMissed = 0;
            string linkError = null;
            try
            {
                linkMissed = ApplyToLinks(app, document, (c, m) =>
                {
                    string label = null;
                    try { label = analyzer.Sample(c, m); }
                    catch { }
                    if (string.IsNullOrEmpty(label))
                        CountMassSkip(analyzer.LastWhy);
                    return label;
                }, out linkFilled, out linkSkipped);
            }
            catch (System.Exception ex2) { linkError = ex2.Message; }
            try { PublishLinkSummary(); }
            catch { }
            BuildMassSkipNote();
            if (linkError != null) MassSkipNote += QUANOVIO.Shared.Lang.T(" /    : " + linkError, " / 연결 문서 일괄 처리 중단: " + linkError);
            // No-geometry misses are subtracted from missed, and Math.Max keeps the result at zero
            // or above. For example, 5 host misses, 2 link misses and 3 no-geometry give 4.
            OnGridComplete?.Invoke(filled + linkFilled, skipped + linkSkipped, System.Math.Max(0, missed + linkMissed - massNoGeometry), null);
        }
        /// <summary>
        /// Labels each target from GridLocator.GetLabel with GridOptions, using the same
        /// transaction and link flow as RunCad.
        /// </summary>
        private void RunGrid(Autodesk.Revit.UI.UIApplication app)
        {
            if (TargetParameter == null)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("    .", "대상 파라미터가 없어 채우기를 수행할 수 없습니다."));
                return;
            }
            Autodesk.Revit.DB.Document document = app.ActiveUIDocument.Document;
            var locator = GridLocator.Build(document, GridIds);
            // The tolerance is set before IsValid is read and before any label is requested.
            locator.CenterToleranceFt = GridCenterToleranceFt;
            if (!locator.IsValid)
            {
                OnGridComplete?.Invoke(0, 0, 0, QUANOVIO.Shared.Lang.T("   (X , Y ) .       2  ,         .", "그리드 라인이 지정되지 않았습니다. 선택 시 X 제외, Y 제외를 사용하세요. 수평선과 수직선을 각각 2개 이상, 두 방향 모두 지정해야 라벨이 만들어집니다."));
                return;
            }
            if (ExistingValueMode == ExistingMode.AskFirst && ConfirmOverwrite(document))
                return;
            int filled = 0;
            int skipped = 0;
            int missed = 0;
            Autodesk.Revit.DB.Transaction transaction = null;
            int linkFilled;
            int linkSkipped;
            int linkMissed;
            try
            {
                transaction = new Autodesk.Revit.DB.Transaction(document, "Fill Column Grid");
                AttachFailureHandling(transaction);
                CheckOutTargets(document);
                transaction.Start();
                foreach (Autodesk.Revit.DB.ElementId elementId in TargetParameter.ElementsWithParam)
                {
                    Autodesk.Revit.DB.Element element = document.GetElement(elementId);
                    if (element == null)
                    {
                        skipped++;
                    }
                    else
                    {
                        string text = locator.GetLabel(element, GridOptions);
                        if (string.IsNullOrEmpty(text))
                        {
                            missed++;
                        }
                        else
                        {
                            Autodesk.Revit.DB.Parameter parameter = FindParameter(element, TargetParameter);
                            if (parameter == null || parameter.IsReadOnly)
                            {
                                skipped++;
                            }
                            else if (ExistingValueMode == ExistingMode.SkipFilled && HasValueOrQueued(parameter))
                            {
                                skipped++;
                            }
                            else if (SetOrQueue(parameter, text))
                            {
                                filled++;
                            }
                            else
                            {
                                skipped++;
                            }
                        }
                    }
                }
                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                {
                    filled = 0;
                    throw new System.InvalidOperationException(global::App.Failures.WorksharingInfo.BuildBusyMessage(busyTracker));
                }
            }
            catch (System.Exception ex)
            {
                if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    TxCheck.RollBackIfOpen(transaction);
                OnGridComplete?.Invoke(filled, skipped, missed, ex.Message);
                return;
            }
            finally
            {
                if (transaction != null)
                    transaction.Dispose();
            }
            // Linked elements pass the instance transform as GetLabel's third argument, so they
            // are labelled against host grids.
            linkMissed = ApplyToLinks(app, document, (c, m) => locator.GetLabel(c, GridOptions, m), out linkFilled, out linkSkipped);
            PublishLinkSummary();
            OnGridComplete?.Invoke(filled + linkFilled, skipped + linkSkipped, missed + linkMissed, null);
        }
        /// <summary>
        /// Builds the step name stored with queued work. The mode is chosen in Run's order, the
        /// plain mode includes the value itself, and a SkipFilled suffix is added when that mode is
        /// active.
        /// </summary>
        private string StepText()
        {
            string text;
            if (CadMode)
                text = QUANOVIO.Shared.Lang.T("cad 텍스트 채우기", "cad 텍스트 채우기");
            else if (MassMode)
                text = QUANOVIO.Shared.Lang.T("매스에서 층 채우기", "매스에서 층 채우기");
            else if (SubColumnMode)
                text = LowerLeftMode ? QUANOVIO.Shared.Lang.T("우하단 층별 번호 채우기", "우하단 층별 번호 채우기") : QUANOVIO.Shared.Lang.T("열 구간 번호 채우기", "열 구간 번호 채우기");
            else if (GridMode)
                text = QUANOVIO.Shared.Lang.T("열 그리드 채우기", "열 그리드 채우기");
            else
                text = string.IsNullOrEmpty(ValueToApply) ? QUANOVIO.Shared.Lang.T("Fill Parameter", "파라미터 채우기") : QUANOVIO.Shared.Lang.T("파라미터에 값 채우기: " + ValueToApply, "파라미터 채우기: " + ValueToApply);
            if (ExistingValueMode == ExistingMode.SkipFilled)
                text += QUANOVIO.Shared.Lang.T(" (      )", " (기존 값 보존)");
            return text;
        }
        /// <summary>
        /// labelFor labels a linked element from the element and its instance transform; null means
        /// ValueToApply. ok and skip receive the filled and skipped counts. The return value is the
        /// number of elements labelFor left without a label.
        /// </summary>
        private int ApplyToLinks(Autodesk.Revit.UI.UIApplication app, Autodesk.Revit.DB.Document host, System.Func<Autodesk.Revit.DB.Element, Autodesk.Revit.DB.Transform, string> labelFor, out int ok, out int skip)
        {
            // All link counters and notes start from zero here, so the summary describes only this
            // call.
            ok = 0; skip = 0;
            int missed = 0;
            linkFilesDone = 0; linkFilesFailed = 0; linkValuesSet = 0; linkFilesSkipped = 0; queuedFiles = 0; queuedElems = 0;
            linkSkips.Clear();
            linkApplied.Clear();
            // A host write earlier in this run that forgot a queued entry (see SetOrQueue) is
            // announced once here, before any link work.
            if (queueDirty)
            {
                queueDirty = false;
                try { OnQueueChanged?.Invoke(); }
                catch { }
            }
            var refs = TargetParameter?.LinkedElements;
            var plan = FindPlan(TargetParameter);
            var link = CopyLink;
            // Extra references are added only when the target has a plan and AllLinkedRefs is
            // non-empty. baseline holds instance|element keys of the existing refs, so an Add
            // returning false skips duplicates from both lists.
            if (plan != null && AllLinkedRefs != null && AllLinkedRefs.Count > 0)
            {
                var baseline = new System.Collections.Generic.HashSet<string>((refs ?? new System.Collections.Generic.List<QUANOVIO.ParameterFill.Models.LinkedElemRef>()).Where(r => r != null).Select(r => r.LinkInstanceId?.ToString() + "|" + r.ElementId?.ToString()), System.StringComparer.Ordinal);
                var owner = new QUANOVIO.Shared.LinkOwnerFinder(host);
                var extra = new System.Collections.Generic.List<QUANOVIO.ParameterFill.Models.LinkedElemRef>();
                foreach (var lr in AllLinkedRefs)
                {
                    if (lr == null || lr.LinkInstanceId == null || lr.ElementId == null) continue;
                    if (!baseline.Add(lr.LinkInstanceId?.ToString() + "|" + lr.ElementId?.ToString())) continue;
                    try
                    {
                        // The owning file path comes from the reference when it is set, otherwise
                        // from LinkOwnerFinder. Only references in copy-target files are
                        // considered further.
                        string locationForMatching = !string.IsNullOrWhiteSpace(lr.DocPath) ? lr.DocPath : owner.PathOf(lr.LinkInstanceId, lr.ElementId);
                        if (!link.IsTarget(locationForMatching)) continue;
                        var el = owner.Find(lr.LinkInstanceId, lr.ElementId)?.GetElement(lr.ElementId);
                        if (el?.Category == null) continue;
                        // The category id as a number is matched against the plan's category set.
                        // Any failure in this block drops just that reference.
                        int cat = (int)QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(el.Category.Id);
                        if (plan.Categories.Contains(cat))
                            extra.Add(lr);
                    }
                    catch { }
                }
                if (extra.Count > 0)
                    refs = (refs ?? new System.Collections.Generic.List<QUANOVIO.ParameterFill.Models.LinkedElemRef>()).Concat(extra).ToList();
            }
            // With no linked targets and no CopyLink, QueueWork may still store queued host
            // values. It returns at once when there are none, so nothing is stored outside queue
            // mode.
            if ((refs == null || refs.Count == 0) && link == null)
            {
                var noOwners = new System.Collections.Generic.SortedSet<string>(System.StringComparer.CurrentCulture);
                QueueWork(host, new System.Collections.Generic.Dictionary<string, LinkFileWork>(), noOwners, null);
                return 0;
            }
            refs = refs ?? new System.Collections.Generic.List<QUANOVIO.ParameterFill.Models.LinkedElemRef>();
            var docKey = QUANOVIO.Shared.DocKey.For(host);
            var owners = new System.Collections.Generic.SortedSet<string>(System.StringComparer.CurrentCulture);
            // byInst groups element ids by link instance. docById maps instance|element keys to
            // the owning file path wherever one is known, which can differ from the instance's
            // link type path.
            var byInst = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>>();
            var docById = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            var lOwner = new QUANOVIO.Shared.LinkOwnerFinder(host);
            foreach (var lr in refs)
            {
                if (lr == null || lr.LinkInstanceId == null || lr.ElementId == null) continue;
                System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids;
                if (!byInst.TryGetValue(lr.LinkInstanceId, out ids))
                    byInst[lr.LinkInstanceId] = ids = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
                ids.Add(lr.ElementId);
                string filePath = lr.DocPath;
                if (string.IsNullOrWhiteSpace(filePath)) filePath = lOwner.PathOf(lr.LinkInstanceId, lr.ElementId);
                if (!string.IsNullOrWhiteSpace(filePath))
                    docById[lr.LinkInstanceId?.ToString() + "|" + lr.ElementId?.ToString()] = filePath;
            }
            // One LinkFileWork per file path, compared case-insensitively, so references through
            // several instances of the same file merge into one write.
            var targetsByFile = new System.Collections.Generic.Dictionary<string, LinkFileWork>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var kv in byInst)
            {
                var inst = host.GetElement(kv.Key) as Autodesk.Revit.DB.RevitLinkInstance;
                // An id that is not a link instance fails its whole group with one note.
                if (inst == null) { linkFilesFailed++; linkSkips.Add(QUANOVIO.Shared.Lang.T("   ", "연결 단위로 수정 실패")); continue; }
                var ltype = host.GetElement(inst.GetTypeId()) as Autodesk.Revit.DB.RevitLinkType;
                string linkName = LinkDisplayName(inst);
                var ld = inst.GetLinkDocument();
                if (ld == null) { linkFilesFailed++; linkSkips.Add(QUANOVIO.Shared.Lang.T(linkName + ": 연결 문서를 열 수 없음", linkName + ": 연결 문서를 열 수 없음")); continue; }
                if (ltype == null) { linkFilesFailed++; linkSkips.Add(QUANOVIO.Shared.Lang.T(linkName + ": 연결 유형을 찾지 못함", linkName + ": 연결 유형을 찾지 못함")); continue; }
                // Path of the link type's external file, or null when it has none or it cannot be
                // read. It is the fallback file for elements without a recorded owner.
                string ltypeFile = LinkTypePath(ltype);
                Autodesk.Revit.DB.Transform tf = null;
                try
                {
                    tf = inst.GetTotalTransform();
                }
                catch { }
                int missingFiles = 0;
                foreach (var eid in kv.Value)
                {
                    string filePath;
                    if (!docById.TryGetValue(kv.Key?.ToString() + "|" + eid?.ToString(), out filePath)) filePath = null;
                    // Falls back to the link type's file when no owning path was recorded for this
                    // element.
                    if (string.IsNullOrWhiteSpace(filePath)) filePath = ltypeFile;
                    // An element whose file is not on disk is not counted as skipped. missingFiles
                    // turns into one failure note for the link instance after the loop.
                    if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) { missingFiles++; continue; }
                    // The owning document if LinkOwnerFinder finds one, otherwise the instance's
                    // link document.
                    var fDoc = lOwner.Find(kv.Key, eid) ?? ld;
                    string label;
                    // An empty label from labelFor is a miss, not a skip. A missing element is a
                    // skip.
                    if (labelFor != null)
                    {
                        var e = fDoc.GetElement(eid);
                        if (e == null) { skip++; continue; }
                        label = labelFor(e, tf);
                        if (string.IsNullOrEmpty(label)) { missed++; continue; }
                    }
                    else
                        label = ValueToApply;
                    // The element is read again here so the parameter checks also run when
                    // labelFor is null.
                    var linkedElement = fDoc.GetElement(eid);
                    if (linkedElement != null)
                    {
                        var param = FindParameter(linkedElement, TargetParameter);
                        // copyTarget means the parameter is missing but the file is a copy target.
                        // The value is kept so it can be written after CopyParamService adds the
                        // parameter, and no existing-value checks apply.
                        bool copyTarget = param == null && plan != null && link.IsTarget(filePath);
                        if (!copyTarget)
                        {
                            if (param == null || param.IsReadOnly) { skip++; continue; }
                            // A queued value stands in for the current value. Under SkipFilled any
                            // non-blank queued value skips, and an identical queued value always
                            // skips and counts as alreadyQueued.
                            string queued = LinkQueueStore.Peek(docKey, filePath, eid, TargetParameter);
                            if (queued != null)
                            {
                                if (ExistingValueMode == ExistingMode.SkipFilled && !string.IsNullOrWhiteSpace(queued)) { alreadyQueued++; skip++; continue; }
                                if (string.Equals(queued, label, System.StringComparison.Ordinal)) { alreadyQueued++; skip++; continue; }
                            }
                            else
                            {
                                // Without a queued value, the parameter itself is checked. A value
                                // already equal to the label is skipped, so a file whose elements
                                // all match gets no LinkFileWork from this loop.
                                if (ExistingValueMode == ExistingMode.SkipFilled && HasValue(param)) { skip++; continue; }
                                if (HasSameValue(param, label)) { skip++; continue; }
                            }
                        }
                        try
                        {
                            string categoryName = linkedElement.Category?.Name;
                            // Category names of accepted elements become the owners list that
                            // QueueWork shows with stored work.
                            if (!string.IsNullOrEmpty(categoryName)) owners.Add(categoryName);
                        }
                        catch { }
                    }
                    LinkFileWork tgt;
                    // The display name is the link's name when the file is the link type's own
                    // file, otherwise the file name. A later label for the same element id
                    // overwrites the earlier one.
                    if (!targetsByFile.TryGetValue(filePath, out tgt))
                        targetsByFile[filePath] = tgt = new LinkFileWork
                        {
                            path = filePath,
                            displayName = string.Equals(filePath, ltypeFile, System.StringComparison.OrdinalIgnoreCase) ? linkName : System.IO.Path.GetFileName(filePath)
                        };
                    // Each link type is added once per file, even when several instances share it.
                    // These are the types unloaded before opening and reloaded afterwards.
                    if (!tgt.linkTypes.Any(t => t.Id == ltype.Id))
                        tgt.linkTypes.Add(ltype);
                    tgt.valuesByElement[eid] = label;
                }
                // One note per instance sums up every element whose file was missing on disk.
                if (missingFiles > 0) { linkFilesFailed++; linkSkips.Add(QUANOVIO.Shared.Lang.T($"{linkName}:   ({missingFiles} )   .", $"{linkName}: 연결 문서 {missingFiles}개가 열리지 않아 보류.")); }
            }
            // Copy targets not already present are added with no values, so they are opened only
            // to receive the shared parameters. Files that IsAlreadyApplied reports as done are
            // left out.
            if (link != null)
                foreach (var item in link.Targets)
                {
                    if (string.IsNullOrWhiteSpace(item.FullPath) || !System.IO.File.Exists(item.FullPath)) continue;
                    if (targetsByFile.Keys.Any(k => SamePath(k, item.FullPath))) continue;
                    if (IsAlreadyApplied(host, item.FullPath, link)) continue;
                    var tgt = new LinkFileWork { path = item.FullPath, displayName = item.Name };
                    try
                    {
                        var lt = host.GetElement(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(item.LinkTypeId)) as Autodesk.Revit.DB.RevitLinkType;
                        if (lt != null) tgt.linkTypes.Add(lt);
                    }
                    catch { }
                    // Every other link type whose file path matches is also collected, so all of
                    // them are unloaded and reloaded around the write.
                    foreach (var lt in new Autodesk.Revit.DB.FilteredElementCollector(host).OfClass(typeof(Autodesk.Revit.DB.RevitLinkType)).Cast<Autodesk.Revit.DB.RevitLinkType>())
                    {
                        if (tgt.linkTypes.Any(x => x.Id == lt.Id)) continue;
                        if (SamePath(LinkTypePath(lt), item.FullPath))
                            tgt.linkTypes.Add(lt);
                    }
                    targetsByFile[item.FullPath] = tgt;
                }
            // Queue mode stores the work and opens nothing. It runs when there are file targets or
            // queued host values.
            if (QueueLinks)
            {
                if (targetsByFile.Count > 0 || (queuedValues != null && queuedValues.Count > 0))
                {
                    // When the loop above gathered no category, names are read from every
                    // reference so the stored work still gets a category label.
                    if (owners.Count == 0)
                        foreach (var r in refs)
                        {
                            if (r == null || r.LinkInstanceId == null || r.ElementId == null) continue;
                            try
                            {
                                var d = lOwner.Find(r.LinkInstanceId, r.ElementId) ?? (host.GetElement(r.LinkInstanceId) as Autodesk.Revit.DB.RevitLinkInstance)?.GetLinkDocument();
                                string categoryName = d?.GetElement(r.ElementId)?.Category?.Name;
                                if (!string.IsNullOrEmpty(categoryName)) owners.Add(categoryName);
                            }
                            catch { }
                        }
                    QueueWork(host, targetsByFile, owners, link);
                }
                // In queue mode no file is opened. Only the miss count is returned, and ok and skip
                // keep the counts made above.
                return missed;
            }
            bool queueChanged = false;
            // Each file gets one ParamWriteItem that shares its valuesByElement. Queue entries for
            // the same elements are forgotten because they are about to be written directly.
            foreach (var tgt in targetsByFile.Values)
            {
                tgt.plans.Add(new ParamWriteItem
                {
                    parameter = TargetParameter,
                    existingMode = ExistingValueMode,
                    valuesByElement = tgt.valuesByElement,
                    copyLink = link
                });
                foreach (var eid in tgt.valuesByElement.Keys)
                {
                    if (LinkQueueStore.Peek(docKey, tgt.path, eid, TargetParameter) != null)
                    {
                        LinkQueueStore.Forget(docKey, tgt.path, eid, TargetParameter);
                        queueChanged = true;
                    }
                }
            }
            if (queueChanged)
            {
                try { OnQueueChanged?.Invoke(); }
                catch { }
            }
            // The resume ledger keeps one signature per file. The signature covers element ids
            // with their values, the parameter name and the mode, so changing any of them makes
            // the file count as not done.
            var led = QUANOVIO.Shared.ResumeLedger.Load("PPAR_Resume", QUANOVIO.Shared.DocKey.For(host));
            var sig = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var tgt in targetsByFile.Values)
                sig[tgt.path] = QUANOVIO.Shared.ResumeLedger.Sig(
                    tgt.valuesByElement.Select(kv => QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(kv.Key).ToString() + "=" + kv.Value)
                        .Concat(new[] { "P=" + TargetParameter?.Name, "M=" + ExistingValueMode.ToString() }));
            // fin counts files whose current signature is already marked done. AskSkipDone gets
            // the done and remaining counts, for example 3 and 2 for 3 of 5 files.
            int fin = targetsByFile.Values.Count(tgt => led.IsDone(tgt.path, sig[tgt.path]));
            bool askFin = QUANOVIO.Shared.ResumeLedger.AskSkipDone(
                fin, targetsByFile.Count - fin, "Parameter Fill");
            // isFinished skips ledger-done files only when askFin is set. markDone marks the ledger
            // after a file succeeds.
            ProcessLinkFiles(app, host, targetsByFile.Values.ToList(),
                tgt => askFin && led.IsDone(tgt.path, sig[tgt.path]),
                tgt => led.Mark(tgt.path, sig[tgt.path]),
                ref ok, ref skip, null);
            return missed;
        }
        /// <summary>
        /// Stores one LinkQueueStore.Work for the host. It holds the queued host values under the
        /// empty path and one FileWork for each target file, and the file and element counts are
        /// recorded for the summary.
        /// </summary>
        private void QueueWork(Autodesk.Revit.DB.Document host, System.Collections.Generic.Dictionary<string, LinkFileWork> targets, System.Collections.Generic.SortedSet<string> owners, QUANOVIO.CopyParameter.Models.CopyParamLinkResult link)
        {
            // Returns without storing when there are neither queued host values nor targets.
            // Outside queue mode queuedValues is null, so calls from there store nothing unless
            // targets exist.
            bool anyQueued = queuedValues != null && queuedValues.Count > 0;
            if (!anyQueued && targets.Count == 0) { return; }
            if (anyQueued)
                foreach (var eid in queuedValues.Keys)
                    try
                    {
                        string c = host.GetElement(eid)?.Category?.Name;
                        if (!string.IsNullOrEmpty(c)) owners.Add(c);
                    }
                    catch { }
            // Categories lists up to two names and then the count of the rest. Four owners give
            // the first two in sorted order plus "+2", and none gives an empty string.
            var w = new LinkQueueStore.Work
            {
                Step = this.StepText(),
                Categories = owners.Count == 0 ? "" : owners.Count > 2 ? string.Join(", ", owners.Take(2)) + QUANOVIO.Shared.Lang.T($" +{owners.Count - 2}", $" 외 {owners.Count - 2}") : string.Join(", ", owners),
                Param = TargetParameter,
                Mode = ExistingValueMode,
                CopyLink = link
            };
            // Values are copied into new dictionaries, so later changes to queuedValues or
            // valuesByElement do not change the stored work.
            if (anyQueued)
                w.Files.Add(new LinkQueueStore.FileWork { Path = "", Name = QUANOVIO.Shared.Lang.T(" Revit ", "현재 Revit 모델"), Values = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string>(queuedValues) });
            foreach (var tgt in targets.Values)
                w.Files.Add(new LinkQueueStore.FileWork { Path = tgt.path, Name = tgt.displayName, TypeIds = tgt.linkTypes.Select(lt => lt.Id).ToList(), Values = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string>(tgt.valuesByElement) });
            LinkQueueStore.Add(QUANOVIO.Shared.DocKey.For(host), w);
            queuedFiles = w.Files.Count;
            queuedElems = w.Count;
            try { OnQueueChanged?.Invoke(); }
            catch { }
        }
        /// <summary>
        /// Writes flushed host values in one transaction. ok gains the distinct elements written
        /// and skip gains those processed but not written. On success, sessionDone gets the empty
        /// key that stands for the host.
        /// </summary>
        private void ApplyToHost(Autodesk.Revit.DB.Document host, LinkFileWork tgt, System.Collections.Generic.HashSet<string> sessionDone, ref int ok, ref int skip)
        {
            // Hash sets count an element once even when several plans set it, so the skip count is
            // processed minus written per element.
            System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> okIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
            System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> workedIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
            Autodesk.Revit.DB.Transaction transaction = null;
            try
            {
                transaction = new Autodesk.Revit.DB.Transaction(host, "Fill Parameter");
                AttachFailureHandling(transaction);
                // Every id is checked out first. A checkout failure is ignored, and SetValue's
                // busy check still guards each write.
                try
                { busyTracker.CheckOutElements(host, tgt.plans.SelectMany(x => x.valuesByElement.Keys).ToList()); }
                catch { }
                transaction.Start();
                foreach (var item in tgt.plans)
                {
                    foreach (var kv in item.valuesByElement)
                    {
                        workedIds.Add(kv.Key);
                        var e = host.GetElement(kv.Key);
                        if (e == null) continue;
                        var p = FindParameter(e, item.parameter);
                        if (p == null || p.IsReadOnly) continue;
                        if (item.existingMode == ExistingMode.SkipFilled && HasValue(p)) continue;
                        if (SetOrQueue(p, kv.Value))
                            okIds.Add(kv.Key);
                    }
                }
                if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                    throw new System.InvalidOperationException(global::App.Failures.WorksharingInfo.BuildBusyMessage(busyTracker));
                ok += okIds.Count;
                skip += (workedIds.Count - okIds.Count);
                hostApplied = true;
                hostAppliedCount = okIds.Count;
                sessionDone.Add("");
            }
            catch (System.Exception ex)
            {
                if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    TxCheck.RollBackIfOpen(transaction);
                // A failed host batch adds a note and leaves the empty key out of the returned
                // done set.
                linkSkips.Add(QUANOVIO.Shared.Lang.T(" Revit : " + ex.Message, "현재 Revit 건: " + ex.Message));
            }
            finally
            {
                if (transaction != null)
                    transaction.Dispose();
            }
        }
        /// <summary>
        /// 이미 열려 있는 연결 원본 문서에 값을 채웁니다 (저장은 하지 않음).
        /// </summary>
        private void ApplyToOpenDocument(Autodesk.Revit.DB.Document host, LinkFileWork tgt, ref int ok, ref int skip)
        {
            // Used when the file is already open in this session. It is written in place and
            // neither saved nor closed, and success counts the file as done like a saved one.
            if (host.IsReadOnly)
            {
                linkFilesFailed++;
                linkSkips.Add(QUANOVIO.Shared.Lang.T(tgt.displayName + ":   ", tgt.displayName + ": 문서가 읽기 전용이라 수정 실패"));
                return;
            }
            System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> okIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
            System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> workedIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
            // UngroupGroups picks a preprocessor that also resolves group failures and captures
            // the first error. Otherwise errors are only captured.
            Autodesk.Revit.DB.IFailuresPreprocessor processor = UngroupGroups
                ? new GroupFailurePreprocessor(true)
                : new ErrorCapturePreprocessor();
            Autodesk.Revit.DB.TransactionStatus st;
            try
            {
                try
                { busyTracker.CheckOutElements(host, tgt.plans.SelectMany(x => x.valuesByElement.Keys).ToList()); }
                catch { }
                using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(host, "Fill Parameter (Link)"))
                {
                    Autodesk.Revit.DB.FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
                    failureHandlingOptions.SetFailuresPreprocessor(processor);
                    // Failures are cleared after a rollback, so a rolled-back file leaves no
                    // pending failure in the open document.
                    failureHandlingOptions.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failureHandlingOptions);
                    transaction.Start();
                    foreach (var item in tgt.plans)
                    {
                        foreach (var kv in item.valuesByElement)
                        {
                            workedIds.Add(kv.Key);
                            var e = host.GetElement(kv.Key);
                            if (e == null) continue;
                            var p = FindParameter(e, item.parameter);
                            if (p == null || p.IsReadOnly) continue;
                            if (item.existingMode == ExistingMode.SkipFilled && HasValue(p)) continue;
                            if (SetOrQueue(p, kv.Value))
                                okIds.Add(kv.Key);
                        }
                    }
                    st = transaction.Commit();
                }
            }
            catch (System.Exception ex)
            {
                linkFilesFailed++;
                linkSkips.Add(QUANOVIO.Shared.Lang.T(tgt.displayName + ":   " + ex.Message, tgt.displayName + ": 연결 문서 처리 중단 - " + ex.Message));
                return;
            }
            // A status other than Committed takes its reason from the preprocessor's captured
            // error, or from TxCheck.Text when none was captured.
            if (st != Autodesk.Revit.DB.TransactionStatus.Committed)
            {
                string why = (processor as IFailureErrorSource)?.Error ?? TxCheck.Text;
                linkFilesFailed++;
                linkSkips.Add(QUANOVIO.Shared.Lang.T(tgt.displayName + ":  " + why, tgt.displayName + ": 저장 중단 " + why));
                return;
            }
            int valueCount = okIds.Count;
            ok += valueCount;
            skip += workedIds.Count - okIds.Count;
            linkFilesDone++;
            linkValuesSet += valueCount;
            // The applied list holds a document label built from the display name and appears
            // under "Applied" in the summary.
            linkApplied.Add(global::App.Failures.DocumentLocator.BuildDocumentLabel(tgt.displayName));
            OnLinkProgress?.Invoke(QUANOVIO.Shared.Lang.T($"✔ {tgt.displayName}: {valueCount} ", $"✔ {tgt.displayName}: {valueCount}개 채움"));
        }
        /// <summary>
        /// 연결 원본 파일들을 차례로 열어 값을 채우고 저장합니다. 처리를 마친 경로를 돌려줍니다.
        /// </summary>
        private System.Collections.Generic.HashSet<string> ProcessLinkFiles(Autodesk.Revit.UI.UIApplication app, Autodesk.Revit.DB.Document host, System.Collections.Generic.List<LinkFileWork> files, System.Func<LinkFileWork, bool> isFinished, System.Action<LinkFileWork> markDone, ref int ok, ref int skip, LinkFileWork hostWork = null)
        {
            // isFinished excludes files already finished, markDone runs after each file succeeds,
            // and ok and skip collect filled and skipped counts. hostWork is optional host work run
            // before any file. Returns the paths written in this call, with "" standing for the
            // host work.
            var done = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // pendingReloads starts empty, and trackChanges is turned off so SetValue stops
            // feeding parameterHelper and SetOrQueue stops forgetting host queue entries while
            // files are written.
            pendingReloads.Clear();
            trackChanges = false;
            using (QUANOVIO.Shared.OpenQuiet.Scope())
            {
                // The progress window exists only when there is file or host work. report and
                // showFiles do nothing without it.
                var runDialog = files.Count > 0 || hostWork != null
                    ? global::CheckBoxSelection.ProgressWindow.Create("Parameter Fill", true, parameterHelper, true) : null;
                try
                {
                    int k = 0;
                    // One extra step is counted for hostWork, which runs as step 1 before
                    // any file.
                    int total = files.Count + (hostWork != null ? 1 : 0);
                    System.Action<string> report = (t) =>
                    {
                        if (runDialog == null) return;
                        // Shows k of total with a bar index of k − 1. For example, the third of
                        // five files shows 3/5 at index 2.
                        runDialog.ReportProgress(t, k - 1, total, QUANOVIO.Shared.Lang.T($"{k}/{total}", $"{k}/{total}"));
                    };
                    if (hostWork != null)
                    {
                        k = 1;
                        report(QUANOVIO.Shared.Lang.T($"{hostWork.displayName}: {hostWork.Count:N0} items", $"{hostWork.displayName}: {hostWork.Count:N0}개 항목 채우는 중"));
                        ApplyToHost(host, hostWork, done, ref ok, ref skip);
                    }
                    System.Collections.Generic.HashSet<string> remaining;
                    bool resetRun;
                    // Files with a blank path, or already excluded by isFinished, never enter the
                    // split plan. remaining comes back as the paths still to do in this run, or
                    // null when every file is allowed.
                    var plan = QUANOVIO.Shared.SplitRun.Begin("Parameter Fill",
                        QUANOVIO.Shared.Lang.T("Parameter Fill       . Add-ins         .", "Parameter Fill에서 연결 문서 수정을 중단했습니다. 애드인 다시 실행하면 이어서 시작합니다."),
                        "ParameterFill", QUANOVIO.Shared.DocKey.For(host), host.Title,
                        files.Where(x => !string.IsNullOrWhiteSpace(x.path) && (isFinished == null || !isFinished(x)))
                         .Select(t => new System.Collections.Generic.KeyValuePair<string, string>(t.path, t.displayName))
                         .ToList(), out remaining, out resetRun);
                    if (resetRun)
                    {
                        remaining = new System.Collections.Generic.HashSet<string>();
                        runNote = QUANOVIO.Shared.Lang.T("이전에 작업해 둔 기록을 초기화하고 대상 전체를 처리했습니다.", "이전 기록을 초기화하고 대상 전체를 처리했습니다.");
                    }
                    // A null remaining admits every file. Otherwise only paths listed in remaining
                    // are admitted.
                    System.Func<LinkFileWork, bool> eligible = work => remaining == null || (work.path != null && remaining.Contains(work.path));
                    // A file counts as done when it was written in this call or when isFinished
                    // excludes it as already finished.
                    System.Func<LinkFileWork, bool> isDone = work => work.path != null && (done.Contains(work.path) || (isFinished != null && isFinished(work)));
                    var pending = files.Where(eligible).ToList();
                    // total is recounted from the admitted files, plus one for host work.
                    total = pending.Count + (hostWork != null ? 1 : 0);
                    System.Action showFiles = () =>
                    {
                        if (runDialog == null) return;
                        var items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                        if (hostWork != null)
                            items.Add(new System.Collections.Generic.KeyValuePair<string, string>("현재 Revit 모델", hostWork.displayName));
                        foreach (var work in files.Where(eligible))
                        {
                            if (string.IsNullOrWhiteSpace(work.path)) continue;
                            items.Add(new System.Collections.Generic.KeyValuePair<string, string>(work.path, work.displayName));
                        }
                        var skipped = files.Where(isDone).Select(t => t.path).ToList();
                        if (hostWork != null) skipped.Add("현재 Revit 모델");
                        runDialog.ShowFiles(items, skipped);
                    };
                    showFiles();
                    LinkFileWork currentFile = null;
                    int errorBase = 0, messageBase = 0;
                    // Sets the dialog state of the file last attempted. It uses 3 with the file's
                    // last note when linkFilesFailed rose since the attempt began, otherwise 2
                    // when the file was written or 0. The "name: " prefix is cut from the note.
                    System.Action finishAttempt = () =>
                    {
                        if (currentFile == null || runDialog == null)
                        {
                            currentFile = null;
                            return;
                        }
                        if (linkFilesFailed > errorBase)
                        {
                            string last = linkSkips.Count > messageBase ? linkSkips[linkSkips.Count - 1] : null;
                            string prefix = currentFile.displayName + ": ";
                            if (last != null && last.StartsWith(prefix))
                                last = last.Substring(prefix.Length);
                            runDialog.SetFileState(currentFile.path, 3, last);
                        }
                        else
                            runDialog.SetFileState(currentFile.path, done.Contains(currentFile.path) ? 2 : 0, null);
                        currentFile = null;
                    };
                    // CloseHost is honoured only while flushing. Ordinary runs always keep the
                    // host open.
                    var closeMode = flushing ? CloseHost : QUANOVIO.Shared.HostCloseMode.Keep;
                    QUANOVIO.Shared.HostSwap hostSwap = null;
                    linksStayLoaded = QUANOVIO.Shared.HostSwap.LinksStayLoaded;
                    if (closeMode != QUANOVIO.Shared.HostCloseMode.Keep && pending.Count > 0 && !linksStayLoaded)
                    {
                        // Shared-parameter scopes are built from the host document. They are
                        // created and cached here, before the host may be closed, and later
                        // GetSharedScope calls return the cached scope.
                        var copyLinks = files.SelectMany(t => t.plans.Select(x => x.copyLink))
                            .Where(c => c != null && files.Any(t => c.IsTarget(t.path)))
                            .Distinct()
                            .ToList();
                        foreach (var cl in copyLinks)
                            GetSharedScope(app, host, cl);
                        runDialog?.ReportProgress(QUANOVIO.Shared.Lang.T("Document is closing..", "문서를 닫는 중..."), -1, -1, null);
                        string swapSkip;
                        // When HostSwap.Begin returns a swap, links are treated as staying loaded,
                        // so QueueReload queues nothing. When it declines with a reason, that
                        // reason becomes a note.
                        hostSwap = QUANOVIO.Shared.HostSwap.Begin(app, host, closeMode, out swapSkip);
                        if (hostSwap != null)
                            linksStayLoaded = true;
                        else if (swapSkip != null)
                            linkSkips.Add(QUANOVIO.Shared.Lang.T("Host Management: ", "호스트 관리: ") + swapSkip);
                    }
                    try
                    {
                        QUANOVIO.Shared.SplitNext next = QUANOVIO.Shared.SplitNext.Continue;
                        for (; ; )
                        {
                            // The loop walks a copy of files because retried files are appended to
                            // it while it runs. The for condition reads list.Count on every pass,
                            // so appended entries are reached in the same batch.
                            var list = files.ToList();
                            // Records the files already retried once after a SkippedException, so
                            // each file is retried at most once per batch.
                            var gaveUp = new System.Collections.Generic.HashSet<object>();
                            for (int idx = 0; idx < list.Count; idx++)
                            {
                                var t = list[idx];
                                finishAttempt();
                                // WaitWhilePaused blocks while the dialog is paused. A false
                                // result ends this batch.
                                if (runDialog != null && !runDialog.WaitWhilePaused()) break;
                                if (!eligible(t)) continue;
                                // k counts every admitted file, including those skipped by
                                // isFinished.
                                k++;
                                // Files skipped by isFinished still advance k, so the counter stays
                                // in step with total.
                                if (isFinished != null && isFinished(t))
                                {
                                    linkFilesSkipped++;
                                    continue;
                                }
                                if (!string.IsNullOrWhiteSpace(t.path))
                                {
                                    currentFile = t;
                                    errorBase = linkFilesFailed;
                                    messageBase = linkSkips.Count;
                                    runDialog?.SetFileState(t.path, 1, null);
                                }
                                report(QUANOVIO.Shared.Lang.T(t.displayName + " ", t.displayName + " 처리"));
                                // A file already open in this session is written in place through
                                // ApplyToOpenDocument instead of being opened again.
                                var openDoc = global::App.Failures.DocumentLocator.FindOpenDocument(app, t.path);
                                if (openDoc != null)
                                {
                                    int failedBefore = linkFilesFailed;
                                    ApplyToOpenDocument(openDoc, t, ref ok, ref skip);
                                    // Success means ApplyToOpenDocument counted no new failure.
                                    // Only then are the ledger, the plan and done updated.
                                    if (linkFilesFailed == failedBefore)
                                    {
                                        markDone?.Invoke(t);
                                        plan?.MarkDone(t.path);
                                        done.Add(t.path);
                                    }
                                }
                                else
                                {
                                    OnLinkProgress?.Invoke(QUANOVIO.Shared.Lang.T($"Opening {t.displayName} ({t.Count} items)", $"연결 문서 {t.displayName} 여는 중 ({t.Count}개 항목)"));
                                    Autodesk.Revit.DB.Document linkDoc = null;
                                    QUANOVIO.Shared.CentralLocal localCopy = null;
                                    try
                                    {
                                        // Unless links stay loaded, the selection is cleared and
                                        // the file's link types are unloaded before opening.
                                        // QueueReload later reloads them.
                                        if (!linksStayLoaded)
                                        {
                                            global::App.Failures.SelectionHelper.ClearSelection(app);
                                            foreach (var linkType in t.linkTypes)
                                                try { linkType.Unload(null); } catch { }
                                        }
                                        Autodesk.Revit.DB.ModelPathUtils.ConvertUserVisiblePathToModelPath(t.path);
                                        var options = new Autodesk.Revit.DB.OpenOptions();
                                        // All worksets are opened so that elements on any workset
                                        // can be written.
                                        options.SetOpenWorksetsConfiguration(new Autodesk.Revit.DB.WorksetConfiguration(Autodesk.Revit.DB.WorksetConfigurationOption.OpenAllWorksets));
                                        localCopy = QUANOVIO.Shared.CentralLocal.Open(app.Application, t.path, options, LinkSyncMode, true);
                                        linkDoc = localCopy.Doc;
                                        // A null document counts as a failure, and its link types
                                        // are still queued for reload.
                                        if (linkDoc == null)
                                        {
                                            this.QueueReload(t);
                                            linkFilesFailed++;
                                            linkSkips.Add(QUANOVIO.Shared.Lang.T(t.displayName + ": 열 수 없음", t.displayName + ": 열 수 없음"));
                                            continue;
                                        }
                                        // Shared parameters from each copy link that targets this
                                        // file are added before the values, so copy-target
                                        // elements gain the parameter they lacked. A missing scope
                                        // file or failed copies become notes but do not stop the
                                        // writes.
                                        foreach (var lnk in t.plans.Select(x => x.copyLink).Where(c => c != null && c.IsTarget(t.path)).Distinct())
                                        {
                                            var scope = GetSharedScope(app, host, lnk);
                                            if (scope?.File == null)
                                            {
                                                linkSkips.Add(t.displayName + ": " + scope?.Error);
                                            }
                                            else
                                            {
                                                report(QUANOVIO.Shared.Lang.T(t.displayName + ": adding shared parameters", t.displayName + ": 공유 파라미터 추가 중"));
                                                var result = QUANOVIO.CopyParameter.Services.CopyParamService.ApplyTo(linkDoc, scope.File, lnk.Plans, lnk.Mode);
                                                if (result.Failed > 0)
                                                    linkSkips.Add(QUANOVIO.Shared.Lang.T(t.displayName + ": " + string.Join(", ", result.Notes.Take(3).ToArray()), t.displayName + ": " + string.Join(", ", result.Notes.Take(3).ToArray())));
                                            }
                                        }
                                        report(QUANOVIO.Shared.Lang.T($"{t.displayName}: {t.Count:N0} items", $"{t.displayName}: {t.Count:N0}개 항목 채우는 중"));
                                        var okIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
                                        var workedIds = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
                                        Autodesk.Revit.DB.IFailuresPreprocessor processor = UngroupGroups
                                            ? new GroupFailurePreprocessor(true)
                                            : new ErrorCapturePreprocessor();
                                        Autodesk.Revit.DB.TransactionStatus status;
                                        using (var transaction = new Autodesk.Revit.DB.Transaction(linkDoc, "Fill Parameter (Link)"))
                                        {
                                            var fho = transaction.GetFailureHandlingOptions();
                                            fho.SetFailuresPreprocessor(processor);
                                            fho.SetClearAfterRollback(true);
                                            transaction.SetFailureHandlingOptions(fho);
                                            // The checkout happens after failure handling is set
                                            // and before Start. A checkout failure is ignored.
                                            try
                                            { busyTracker.CheckOutElements(linkDoc, t.plans.SelectMany(x => x.valuesByElement.Keys).ToList()); }
                                            catch { }
                                            transaction.Start();
                                            foreach (var item in t.plans)
                                            {
                                                foreach (var kv in item.valuesByElement)
                                                {
                                                    workedIds.Add(kv.Key);
                                                    var e = linkDoc.GetElement(kv.Key);
                                                    if (e == null) continue;
                                                    var pr = FindParameter(e, item.parameter);
                                                    if (pr == null || pr.IsReadOnly) continue;
                                                    if (item.existingMode == ExistingMode.SkipFilled && HasValue(pr)) continue;
                                                    if (SetOrQueue(pr, kv.Value))
                                                        okIds.Add(kv.Key);
                                                }
                                            }
                                            status = transaction.Commit();
                                        }
                                        // A transaction that did not commit leaves the file
                                        // unsaved. The file is closed, its link types are queued
                                        // for reload and it counts as failed. markDone and
                                        // plan.MarkDone are not called, so the file stays pending
                                        // for a later run.
                                        if (status != Autodesk.Revit.DB.TransactionStatus.Committed)
                                        {
                                            string why = (processor as IFailureErrorSource)?.Error ?? status.ToString();
                                            localCopy.Close();
                                            linkDoc = null;
                                            this.QueueReload(t);
                                            linkFilesFailed++;
                                            linkSkips.Add(QUANOVIO.Shared.Lang.T(t.displayName + ":  " + why, t.displayName + ": 저장 중단 " + why));
                                            continue;
                                        }
                                        // The counts are taken now but added to ok and skip only
                                        // after the save succeeds.
                                        int tOk = okIds.Count;
                                        int tSkip = workedIds.Count - okIds.Count;
                                        report(QUANOVIO.Shared.Lang.T(t.displayName + ": saving", t.displayName + ": 저장 중"));
                                        try
                                        {
                                            // Called before SaveBack while linkDoc is still open.
                                            // If either call throws, the file is closed, counted as
                                            // failed and nothing is marked done.
                                            runDialog?.Undo.A(linkDoc, t.path, t.displayName);
                                            localCopy.SaveBack("Fill Parameter: feed back to source");
                                        }
                                        catch (System.Exception ex2)
                                        {
                                            localCopy.Close();
                                            linkDoc = null;
                                            this.QueueReload(t);
                                            linkFilesFailed++;
                                            linkSkips.Add(QUANOVIO.Shared.Lang.T(t.displayName + ": save failed - " + ex2.Message, t.displayName + ": 저장 실패 - " + ex2.Message));
                                            continue;
                                        }
                                        // After a successful save the copy is closed and the link
                                        // types are queued for reload before the counters are
                                        // updated.
                                        localCopy.Close();
                                        linkDoc = null;
                                        this.QueueReload(t);
                                        ok += tOk;
                                        skip += tSkip;
                                        linkFilesDone++;
                                        linkValuesSet += tOk;
                                        // markDone marks the resume ledger and plan.MarkDone marks
                                        // the split plan, both only after the save. A stop before
                                        // this point leaves the file pending.
                                        markDone?.Invoke(t);
                                        plan?.MarkDone(t.path);
                                        done.Add(t.path);
                                        OnLinkProgress?.Invoke(QUANOVIO.Shared.Lang.T($"✔ {t.displayName}: {tOk} ", $"✔ {t.displayName}: {tOk}개 채움"));
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // localCopy owns linkDoc when it is set. If only linkDoc
                                        // exists, it is closed without saving.
                                        if (localCopy != null) localCopy.Close();
                                        else if (linkDoc != null)
                                            try { linkDoc.Close(false); } catch { }
                                        this.QueueReload(t);
                                        // A SkippedException is retried once: the file is appended
                                        // to list, k is stepped back so the retry reuses its
                                        // number, and no failure is counted.
                                        if (ex is QUANOVIO.Shared.OpenQuiet.SkippedException && gaveUp.Add(t))
                                        {
                                            list.Add(t);
                                            k--;
                                            continue;
                                        }
                                        linkFilesFailed++;
                                        linkSkips.Add(QUANOVIO.Shared.Lang.T(t.displayName + ":   " + ex.Message, t.displayName + ": 연결 문서 처리 중단 - " + ex.Message));
                                    }
                                }
                            }
                            // Settles the dialog state of the last file attempted in the batch.
                            finishAttempt();
                            // Without a split plan the loop runs one batch. Otherwise AfterBatch,
                            // told whether the user cancelled, decides whether another batch
                            // follows.
                            if (plan == null) break;
                            next = QUANOVIO.Shared.SplitRun.AfterBatch(plan, runDialog != null && runDialog.IsCancelled);
                            if (next != QUANOVIO.Shared.SplitNext.Continue) break;
                            // The next batch starts from the plan's remaining set, with k and
                            // total recounted and the file list shown again.
                            remaining = QUANOVIO.Shared.SplitRun.RemainingSet(plan);
                            k = 0;
                            total = files.Count(eligible);
                            showFiles();
                        }
                        // Later means documents were left for another run, and the note gives
                        // their count.
                        if (next == QUANOVIO.Shared.SplitNext.Later)
                            runNote = QUANOVIO.Shared.Lang.T($"Deferred: {plan.Remaining} documents (daily limit).", $"{plan.Remaining}개 문서는 일일 사용량 한도에 걸려 이번 실행에서 제외했습니다. 자유사용 → 인쇄·단일로드 → 다른 고비용 기능 순으로 점검 후 다시 실행해 주세요.");
                    }
                    finally
                    {
                        // After a cancel, undoMessage comes from runDialog.Undo.A. The host is
                        // passed only while it is still open, that is, when no host swap began.
                        if (runDialog != null && runDialog.IsCancelled)
                            undoMessage = runDialog.Undo.A(hostSwap != null ? null : host);
                        // Each unloaded link type is reloaded with its own progress step, even
                        // after a cancel or an exception.
                        int qi = 0, qt = pendingReloads.Count;
                        foreach (var lt in pendingReloads)
                        {
                            qi++;
                            runDialog?.ReportProgress(QUANOVIO.Shared.Lang.T("연결 모델 다시 불러오는 중", "연결 모델 다시 불러오는 중"), qi - 1, qt, QUANOVIO.Shared.Lang.T($"{qi}/{qt}", $"{qi}/{qt}"));
                            ReloadLinkType(lt);
                        }
                        pendingReloads.Clear();
                        // Cleanup runs in finally: shared scopes are disposed, the split run is
                        // ended, and the host swap is ended with any message turned into a note.
                        this.DisposeSharedScopes();
                        QUANOVIO.Shared.SplitRun.EndActive();
                        var swapMsg = QUANOVIO.Shared.HostSwap.End(app, ref hostSwap);
                        if (swapMsg != null)
                            linkSkips.Add(swapMsg);
                        linksStayLoaded = false;
                    }
                }
                finally
                {
                    if (runDialog != null) runDialog.Dispose();
                }
            }
            return done;
        }
        /// <summary>
        /// Rebuilds LinkFileWork objects from the stored works for this host, either all of them or
        /// those in FlushWorks, merging entries by file path. Entries with an empty path become
        /// host work. It then runs ProcessLinkFiles without a ledger, drops finished work from the
        /// store and reports.
        /// </summary>
        private void FlushQueuedWork(Autodesk.Revit.UI.UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            var host = QUANOVIO.Shared.DocKey.For(doc);
            var sel = FlushWorks;
            FlushWorks = null;
            var jobs = LinkQueueStore.For(host).Where(w => sel == null || sel.Contains(w)).ToList();
            // With no matching stored work, only a message is sent and nothing is opened.
            if (jobs.Count == 0) { OnFlushComplete?.Invoke(QUANOVIO.Shared.Lang.T("실행할 껍데기 파라미터 대기열이 없습니다.", "실행할 대기열 작업이 없습니다.")); return; }
            var targets = new System.Collections.Generic.Dictionary<string, LinkFileWork>(System.StringComparer.OrdinalIgnoreCase);
            LinkFileWork hostWork = null;
            foreach (var w in jobs)
                foreach (var f in w.Files)
                {
                    if (f.Path == "")
                    {
                        // Host plans carry no copyLink, while file plans keep the work's CopyLink
                        // so shared parameters are added on flush too.
                        if (hostWork == null) hostWork = new LinkFileWork { path = f.Path, displayName = f.Name };
                        hostWork.plans.Add(new ParamWriteItem { parameter = w.Param, existingMode = w.Mode, valuesByElement = f.Values });
                    }
                    else
                    {
                        LinkFileWork fileWork;
                        if (!targets.TryGetValue(f.Path, out fileWork))
                            targets[f.Path] = fileWork = new LinkFileWork { path = f.Path, displayName = f.Name };
                        // Stored type ids are resolved again in the current document. Ids that are
                        // no longer link types are ignored.
                        foreach (var id in f.TypeIds)
                        {
                            var lt = doc.GetElement(id) as Autodesk.Revit.DB.RevitLinkType;
                            if (lt != null && !fileWork.linkTypes.Any(t => t.Id == lt.Id))
                                fileWork.linkTypes.Add(lt);
                        }
                        fileWork.plans.Add(new ParamWriteItem { parameter = w.Param, existingMode = w.Mode, valuesByElement = f.Values, copyLink = w.CopyLink });
                    }
                }
            linkFilesDone = 0; linkFilesFailed = 0; linkValuesSet = 0; linkFilesSkipped = 0; queuedFiles = 0; queuedElems = 0;
            linkSkips.Clear();
            linkApplied.Clear();
            int filled = 0, skipped = 0;
            // done holds the paths written, plus the empty key when the host batch committed.
            // DropDone receives it with the selected works.
            var done = ProcessLinkFiles(app, doc, targets.Values.ToList(), null, null, ref filled, ref skipped, hostWork);
            LinkQueueStore.DropDone(host, done, jobs);
            try { OnQueueChanged?.Invoke(); }
            catch { }
            var msg = new System.Text.StringBuilder(BuildLinkSummary());
            // fin counts selected works still in the store after DropDone, and a non-zero count
            // adds a note.
            int fin = jobs.Count(w => LinkQueueStore.For(host).Contains(w));
            if (fin > 0) msg.Append(QUANOVIO.Shared.Lang.T($" {fin}     Refresh .", $"아직 연결 문서가 {fin}개 남았습니다. '잠긴 연결 다시 읽기'를 다시 실행하세요."));
            OnFlushComplete?.Invoke(msg.ToString());
        }
        /// <summary>
        /// Caches one scope per copy-link result, including a null from a failure, so each scope is
        /// built at most once per run. CaptureGroups runs on the host before the scope is built.
        /// </summary>
        private QUANOVIO.CopyParameter.Services.CopyParamService.SharedFileScope GetSharedScope(Autodesk.Revit.UI.UIApplication app, Autodesk.Revit.DB.Document host, QUANOVIO.CopyParameter.Models.CopyParamLinkResult link)
        {
            QUANOVIO.CopyParameter.Services.CopyParamService.SharedFileScope scope;
            if (sharedScopes.TryGetValue(link, out scope))
                return scope;
            try
            {
                QUANOVIO.CopyParameter.Services.CopyParamService.CaptureGroups(host, link.Plans);
                scope = new QUANOVIO.CopyParameter.Services.CopyParamService.SharedFileScope(app.Application, host, link.Plans);
            }
            catch
            { scope = null; }
            sharedScopes[link] = scope;
            return scope;
        }
        /// <summary>
        /// Compares full paths case-insensitively. A path that GetFullPath cannot normalise is
        /// compared as given, and blank paths never match.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try { a = System.IO.Path.GetFullPath(a); }
            catch { }
            try { b = System.IO.Path.GetFullPath(b); }
            catch { }
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Finds a loaded link whose document path matches and asks CopyParamService whether the
        /// plans are already in it. No match, or any exception, gives false.
        /// </summary>
        private static bool IsAlreadyApplied(Autodesk.Revit.DB.Document host, string path, QUANOVIO.CopyParameter.Models.CopyParamLinkResult link)
        {
            try
            {
                foreach (var inst in new Autodesk.Revit.DB.FilteredElementCollector(host).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)).Cast<Autodesk.Revit.DB.RevitLinkInstance>())
                {
                    var ld = inst.GetLinkDocument();
                    if (ld != null && SamePath(ld.PathName, path))
                        return QUANOVIO.CopyParameter.Services.CopyParamService.AlreadyApplied(ld, link.Plans, link.Mode);
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Each scope is disposed on its own, so one failure does not stop the rest. The cache is
        /// then emptied for the next run.
        /// </summary>
        private void DisposeSharedScopes()
        {
            foreach (var s in sharedScopes.Values)
            {
                try
                { s?.Dispose(); }
                catch
                { }
            }
            sharedScopes.Clear();
        }
        /// <summary>
        /// Adds the file's link types to pendingReloads once each. Nothing is queued while links
        /// stay loaded, since they were never unloaded.
        /// </summary>
        private void QueueReload(LinkFileWork work)
        {
            if (work == null || this.linksStayLoaded) return;
            foreach (var ltype in work.linkTypes)
            {
                if (ltype == null) continue;
                if (!pendingReloads.Any(x => x.Id == ltype.Id))
                    pendingReloads.Add(ltype);
            }
        }
        /// <summary>
        /// The callback is skipped when no note, undo message or link counter is set.
        /// </summary>
        private void PublishLinkSummary()
        {
            if (runNote == null && undoMessage == null && linkFilesDone == 0 && linkFilesFailed == 0 && linkFilesSkipped == 0 && queuedFiles == 0) return;
            OnLinkComplete?.Invoke(BuildLinkSummary());
        }
        /// <summary>
        /// Builds the lines in this order: undo note, run note, deferred count, host count, link
        /// count, ledger-skipped count, then the grouped applied and skipped lists with a 20-entry
        /// limit. The link count line also appears when nothing was queued or applied to the host.
        /// </summary>
        private string BuildLinkSummary()
        {
            var sb = new System.Text.StringBuilder();
            if (undoMessage != null) sb.AppendLine("♻ " + undoMessage);
            if (runNote != null) sb.AppendLine(runNote);
            if (queuedFiles > 0)
                sb.AppendLine(QUANOVIO.Shared.Lang.T($"+ Deferred  {queuedFiles} file / {queuedElems:N0} items - see Overview", $"+ 이연(파일 잠김): {queuedElems:N0}건 / {queuedFiles}개 파일 - 개요 참고"));
            if (hostApplied)
                sb.AppendLine(QUANOVIO.Shared.Lang.T($" 현재 Revit 모델 {hostAppliedCount:N0}건 정리 완료", $"✅ 현재 Revit 모델  {hostAppliedCount:N0}개 채움"));
            if (linkFilesDone > 0 || linkFilesFailed > 0 || (queuedFiles == 0 && !hostApplied))
                sb.AppendLine(QUANOVIO.Shared.Lang.T($" {linkFilesDone}개 파일  {linkValuesSet:N0}개 항목 정리 완료", $"✅ {linkFilesDone}개 연결 문서  {linkValuesSet:N0}개 채움"));
            if (linkFilesSkipped > 0) sb.AppendLine(QUANOVIO.Shared.Lang.T($"⏸ 항목 {linkFilesSkipped}건 거리 조건으로 건너뜀", $"⏸ 항목 {linkFilesSkipped}개 거리 조건으로 건너뜀"));
            if (linkApplied.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(QUANOVIO.Shared.Lang.T("Applied:", "처리된 항목:"));
                sb.AppendLine(QUANOVIO.Shared.ReasonGroup.Text(linkApplied, "   ", 20));
            }
            if (linkSkips.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(QUANOVIO.Shared.Lang.T("Skipped:", "건너뛴 항목:"));
                sb.AppendLine(QUANOVIO.Shared.ReasonGroup.Text(linkSkips, "   ", 20));
            }
            return sb.ToString().TrimEnd();
        }
        /// <summary>
        /// Uses the loaded document's title without its extension, otherwise the instance name,
        /// otherwise a fixed fallback. An exception also gives the fallback.
        /// </summary>
        private static string LinkDisplayName(Autodesk.Revit.DB.RevitLinkInstance instance)
        {
            try
            {
                var doc = instance.GetLinkDocument();
                return doc != null ? System.IO.Path.GetFileNameWithoutExtension(doc.Title) : instance.Name ?? "연결 모델";
            }
            catch
            {
                return "연결 모델";
            }
        }
        /// <summary>
        /// Absolute path of the link type's external file in user-visible form. It returns null
        /// when there is no reference, the path is blank, or reading it throws.
        /// </summary>
        private static string LinkTypePath(Autodesk.Revit.DB.RevitLinkType linkType)
        {
            try
            {
                var ext = linkType.GetExternalFileReference();
                if (ext == null) return null;
                var modelPath = ext.GetAbsolutePath();
                if (modelPath == null) return null;
                string path = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch { return null; }
        }
        /// <summary>
        /// A load failure is swallowed so the remaining reloads still run.
        /// </summary>
        private static void ReloadLinkType(Autodesk.Revit.DB.RevitLinkType linkType)
        {
            if (linkType == null) return;
            try
            {
                linkType.Load();
            }
            catch { }
        }
        private bool ConfirmOverwrite(Autodesk.Revit.DB.Document doc)
        {
            // filled counts writable targets that already hold a value, and writable counts all
            // writable targets, host and links together.
            int filled = 0, writable = 0;
            // Host targets: a missing element or a missing or read-only parameter is not counted
            // at all.
            foreach (var eid in TargetParameter.ElementsWithParam)
            {
                var e = doc.GetElement(eid);
                if (e == null) continue;
                var p = FindParameter(e, TargetParameter);
                if (p == null || p.IsReadOnly) continue;
                writable++;
                if (HasValueOrQueued(p)) filled++;
            }
            var linkDocs = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.Document>();
            // Linked targets: each instance's document is looked up once, and a queued value under
            // the link's path takes the place of the current value.
            foreach (var lr in TargetParameter.LinkedElements)
            {
                if (lr == null || lr.LinkInstanceId == null || lr.ElementId == null) continue;
                Autodesk.Revit.DB.Document ld;
                if (!linkDocs.TryGetValue(lr.LinkInstanceId, out ld))
                {
                    var inst = doc.GetElement(lr.LinkInstanceId) as Autodesk.Revit.DB.RevitLinkInstance;
                    ld = inst != null ? inst.GetLinkDocument() : null;
                    linkDocs[lr.LinkInstanceId] = ld;
                }
                if (ld == null) continue;
                var e = ld.GetElement(lr.ElementId);
                if (e == null) continue;
                var p = FindParameter(e, TargetParameter);
                if (p == null || p.IsReadOnly) continue;
                writable++;
                string queuedValue = null;
                try { queuedValue = LinkQueueStore.Peek(QUANOVIO.Shared.DocKey.For(doc), ld.PathName, lr.ElementId, TargetParameter); }
                catch { }
                if (queuedValue != null ? !string.IsNullOrWhiteSpace(queuedValue) : HasValue(p)) filled++;
            }
            // No filled target means there is nothing to overwrite, so the run proceeds without
            // asking.
            if (filled == 0) return false;
            OnNeedConfirm?.Invoke(filled, writable);
            return true;
        }
        /// <summary>
        /// Only string and integer storage are compared. Strings compare ordinally with null as
        /// empty. Integers parse the label first, so "12" equals 12 but "12.0" does not. Other
        /// storage types never match.
        /// </summary>
        private static bool HasSameValue(Autodesk.Revit.DB.Parameter parameter, string value)
        {
            try
            {
                if (parameter == null || !parameter.HasValue) return false;
                if (parameter.StorageType == Autodesk.Revit.DB.StorageType.String)
                    return string.Equals(parameter.AsString() ?? "", value ?? "", System.StringComparison.Ordinal);
                if (parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer)
                {
                    int number;
                    return int.TryParse(value, out number) && (number == parameter.AsInteger());
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// In queue mode a queued host value decides: non-blank means filled. Without one, the
        /// current value decides.
        /// </summary>
        private bool HasValueOrQueued(Autodesk.Revit.DB.Parameter parameter)
        {
            if (queuedValues != null)
            {
                string queued = null;
                try { queued = LinkQueueStore.Peek(hostKey, "", parameter.Element.Id, TargetParameter); }
                catch { }
                if (queued != null) return !string.IsNullOrWhiteSpace(queued);
            }
            return HasValue(parameter);
        }
        /// <summary>
        /// Blank strings, integer 0, doubles within 1e-9 of zero and invalid ids count as empty.
        /// Any other storage type, or an exception, also counts as empty.
        /// </summary>
        private static bool HasValue(Autodesk.Revit.DB.Parameter parameter)
        {
            try
            {
                if (parameter == null || !parameter.HasValue) return false;
                switch (parameter.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.String:
                        return !string.IsNullOrWhiteSpace(parameter.AsString());
                    case Autodesk.Revit.DB.StorageType.Integer:
                        return parameter.AsInteger() != 0;
                    case Autodesk.Revit.DB.StorageType.Double:
                        return System.Math.Abs(parameter.AsDouble()) > 1e-9;
                    case Autodesk.Revit.DB.StorageType.ElementId:
                        var id = parameter.AsElementId();
                        return id != null && id != Autodesk.Revit.DB.ElementId.InvalidElementId;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Tries a name match first: non-built-in parameters of the same storage type, with the
        /// first writable one preferred over the first read-only one. Then it tries the shared
        /// GUID, then the built-in id, then a name lookup. A shared parameter with a GUID returns
        /// the GUID result even when that is null.
        /// </summary>
        private Autodesk.Revit.DB.Parameter FindParameter(Autodesk.Revit.DB.Element element, QUANOVIO.ParameterFill.Models.ParameterInfo info)
        {
            if (info.MatchByName)
            {
                try
                {
                    Autodesk.Revit.DB.Parameter firstReadOnly = null, firstWritable = null;
                    foreach (Autodesk.Revit.DB.Parameter pm in element.GetParameters(info.Name))
                    {
                        if (pm == null || pm.StorageType != info.StorageType) continue;
                        var imd = pm.Definition as Autodesk.Revit.DB.InternalDefinition;
                        if (imd != null && imd.BuiltInParameter != Autodesk.Revit.DB.BuiltInParameter.INVALID)
                            continue;
                        if (!pm.IsReadOnly)
                        { if (firstWritable == null) firstWritable = pm; }
                        else if (firstReadOnly == null) firstReadOnly = pm;
                    }
                    if (firstWritable != null) return firstWritable;
                    if (firstReadOnly != null) return firstReadOnly;
                }
                catch { }
            }
            if (info.IsShared)
            {
                if (info.SharedParamGuid.HasValue)
                    return element.get_Parameter(info.SharedParamGuid.Value);
            }
            if (info.BuiltInParam != Autodesk.Revit.DB.BuiltInParameter.INVALID)
                return element.get_Parameter(info.BuiltInParam);
            return element.LookupParameter(info.Name);
        }
        /// <summary>
        /// 그룹 안의 요소라면 (허용된 경우) 그룹을 풀어 값을 쓸 수 있게 합니다. 쓸 수 있으면 true.
        /// </summary>
        private bool EnsureOutsideGroup(Autodesk.Revit.DB.Parameter parameter)
        {
            Autodesk.Revit.DB.Element elem = null;
            try { elem = parameter.Element; }
            catch { }
            // Element types and elements outside groups can be written as they are.
            if (elem == null || elem is Autodesk.Revit.DB.ElementType)
                return true;
            if (!IsInGroup(elem))
                return true;
            // A parameter that varies across groups can be set inside a group, so no ungrouping is
            // needed.
            try { if (((parameter.Definition as Autodesk.Revit.DB.InternalDefinition)?.VariesAcrossGroups ?? false)) return true; }
            catch { }
            if (!UngroupGroups) { this.groupSkipped++; return false; }
            var mDoc = elem.Document;
            var id = elem.Id;
            // Runs up to 16 rounds. Each round climbs up to 16 levels to the outermost group and
            // ungroups it, so nested groups come apart from the outside in. A missing group or a
            // throwing UngroupMembers ends the loop.
            for (int cycle = 0; cycle < 16; cycle++)
            {
                var cur = mDoc.GetElement(id);
                if (cur == null || !IsInGroup(cur)) break;
                var g = mDoc.GetElement(cur.GroupId) as Autodesk.Revit.DB.Group;
                for (int hop = 0; hop < 16 && g != null && IsInGroup(g); hop++)
                    g = mDoc.GetElement(g.GroupId) as Autodesk.Revit.DB.Group;
                if (g == null) break;
                try { g.UngroupMembers(); this.groupUngrouped++; }
                catch { break; }
            }
            var e2 = mDoc.GetElement(id);
            // The element is read again because ungrouping can replace it. If it is gone or still
            // grouped, the write is refused and counted.
            if (e2 == null || IsInGroup(e2)) { this.groupSkipped++; return false; }
            return true;
        }
        private static bool IsInGroup(Autodesk.Revit.DB.Element element)
        {
            try { return element.GroupId != null && element.GroupId != Autodesk.Revit.DB.ElementId.InvalidElementId; }
            catch { return false; }
        }
        /// <summary>
        /// Does nothing in queue mode, since nothing is written then. A checkout failure is
        /// ignored.
        /// </summary>
        private void CheckOutTargets(Autodesk.Revit.DB.Document doc)
        {
            if (queuedValues != null || TargetParameter == null) return;
            try
            { busyTracker.CheckOutElements(doc, TargetParameter.ElementsWithParam); }
            catch { }
        }
        /// <summary>
        /// Without UngroupGroups, JoinFailures.Attach sets the handling. With it, a
        /// GroupFailurePreprocessor without error capture resolves group failures and clears them
        /// after a rollback.
        /// </summary>
        private void AttachFailureHandling(Autodesk.Revit.DB.Transaction transaction)
        {
            if (transaction == null) return;
            if (!UngroupGroups)
            {
                QUANOVIO.Shared.JoinFailures.Attach(transaction);
                return;
            }
            try
            {
                var fho = transaction.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new GroupFailurePreprocessor(false));
                fho.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(fho);
            }
            catch { }
        }
        /// <summary>
        /// Queue mode records the value by element id, where the last value wins, and reports
        /// success without writing. After a direct write outside a flush with tracking on, a
        /// matching host queue entry is forgotten and queueDirty is set for ApplyToLinks to
        /// announce.
        /// </summary>
        private bool SetOrQueue(Autodesk.Revit.DB.Parameter parameter, string value)
        {
            if (queuedValues != null)
            {
                try { queuedValues[parameter.Element.Id] = value; return true; }
                catch { return false; }
            }
            bool done = SetValue(parameter, value);
            if (done && trackChanges && !flushing)
                try
                {
                    var id = parameter.Element.Id;
                    if (LinkQueueStore.Peek(hostKey, "", id, TargetParameter) != null)
                    {
                        LinkQueueStore.Forget(hostKey, "", id, TargetParameter);
                        queueDirty = true;
                    }
                }
                catch { }
            return done;
        }
        /// <summary>
        /// The steps run in this order: busy check, group check, recording to parameterHelper, then
        /// a write by storage type. When TryTrackElement returns true, the write fails without the
        /// element being touched.
        /// </summary>
        private bool SetValue(Autodesk.Revit.DB.Parameter parameter, string value)
        {
            try
            {
                if (busyTracker.TryTrackElement(parameter.Element)) return false;
            }
            catch { }
            if (!EnsureOutsideGroup(parameter)) return false;
            if (trackChanges) parameterHelper?.ApplyParameter(parameter);
            try
            {
                // Empty text clears the value. Strings become empty and ids become invalid. Other
                // types call ClearValue found by reflection, only when it exists and
                // IsUserModifiable is not false.
                if (string.IsNullOrEmpty(value))
                {
                    switch (parameter.StorageType)
                    {
                        case Autodesk.Revit.DB.StorageType.String:
                            return parameter.Set("");
                        case Autodesk.Revit.DB.StorageType.ElementId:
                            return parameter.Set(Autodesk.Revit.DB.ElementId.InvalidElementId);
                        default:
                            try
                            {
                                var mi = parameter.GetType().GetMethod("ClearValue", System.Type.EmptyTypes);
                                if (mi == null) return false;
                                var pi = parameter.GetType().GetProperty("IsUserModifiable");
                                if (pi != null && !(bool)pi.GetValue(parameter, null)) return false;
                                mi.Invoke(parameter, null);
                                return true;
                            }
                            catch { return false; }
                    }
                }
                switch (parameter.StorageType)
                {
                    case Autodesk.Revit.DB.StorageType.String:
                        return parameter.Set(value);
                    case Autodesk.Revit.DB.StorageType.Integer:
                        int number;
                        // "3" sets 3, while "3.5" or text fails and the write reports false.
                        if (int.TryParse(value, out number))
                        {
                            return parameter.Set(number);
                        }
                        return false;
                    case Autodesk.Revit.DB.StorageType.Double:
                        return this.SetDouble(parameter, value);
                    case Autodesk.Revit.DB.StorageType.ElementId:
                        return this.SetElementId(parameter, value);
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Parses with invariant culture and any number style, so "1,200.5" gives 1200.5. The value
        /// is converted from the parameter's unit to internal units, so 300 in millimetres becomes
        /// about 0.984 ft. Without a unit, or when conversion fails, the raw number is set.
        /// </summary>
        private bool SetDouble(Autodesk.Revit.DB.Parameter parameter, string value)
        {
            double number;
            if (!double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out number)) return false;
            try
            {
                var u = parameter.GetUnitTypeId();
                if (u != null && !u.Empty())
                    try { return parameter.Set(Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(number, u)); }
                    catch { return parameter.Set(number); }
                return parameter.Set(number);
            }
            catch { try { return parameter.Set(number); } catch { return false; } }
        }
        /// <summary>
        /// Parses a 64-bit integer id. Non-numeric text fails without touching the parameter.
        /// </summary>
        private bool SetElementId(Autodesk.Revit.DB.Parameter parameter, string value)
        {
            long number;
            if (!long.TryParse(value, out number)) return false;
            return parameter.Set(new Autodesk.Revit.DB.ElementId(number));
        }
        public string GetName()
        {
            return "Parameter Fill";
        }
        /// <summary>
        /// Non-null only during Execute, which creates it at the start and clears it at the end.
        /// </summary>
        private global::CheckBoxSelection.ParameterHelper parameterHelper = null;
        /// <summary>
        /// Replaced at the start of each Execute. It holds the checkouts and busy elements used by
        /// BuildBusyMessage and LastOwnedText.
        /// </summary>
        private global::App.Failures.WorksharingInfo.BusyTracker busyTracker = new global::App.Failures.WorksharingInfo.BusyTracker();
        /// <summary>
        /// True while link types are not unloaded during ProcessLinkFiles. QueueReload reads it,
        /// and the end of ProcessLinkFiles resets it.
        /// </summary>
        private bool linksStayLoaded;
        /// <summary>
        /// Set true by Execute and false by ProcessLinkFiles. It controls parameterHelper recording
        /// and host queue cleanup in SetOrQueue.
        /// </summary>
        private bool trackChanges;
        /// <summary>
        /// Set after a cancel from the progress window's undo. FinishHost receives whether it
        /// exists, and the summary shows it first.
        /// </summary>
        private string undoMessage;
        private string runNote;
        /// <summary>
        /// Failure and skip notes for the summary's skipped list. FinishHost receives a copy of
        /// them.
        /// </summary>
        private readonly System.Collections.Generic.List<string> linkSkips = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> linkApplied = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Scopes built by GetSharedScope, keyed by copy-link result and disposed at the end of
        /// ProcessLinkFiles.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<QUANOVIO.CopyParameter.Models.CopyParamLinkResult, QUANOVIO.CopyParameter.Services.CopyParamService.SharedFileScope> sharedScopes = new System.Collections.Generic.Dictionary<QUANOVIO.CopyParameter.Models.CopyParamLinkResult, QUANOVIO.CopyParameter.Services.CopyParamService.SharedFileScope>();
        /// <summary>
        /// Link types unloaded during ProcessLinkFiles, reloaded and cleared in its finally block.
        /// </summary>
        private readonly System.Collections.Generic.List<Autodesk.Revit.DB.RevitLinkType> pendingReloads = new System.Collections.Generic.List<Autodesk.Revit.DB.RevitLinkType>();
        private int massNoGeometry, massNoMatch, massNoLabels;
        private int groupSkipped, groupUngrouped;
        private int alreadyQueued;
        /// <summary>
        /// Link and queue counters feeding BuildLinkSummary and PublishLinkSummary. ApplyToLinks
        /// and FlushQueuedWork reset them, and hostApplied and hostAppliedCount are set by
        /// ApplyToHost.
        /// </summary>
        private int linkFilesDone, linkFilesFailed, linkValuesSet, linkFilesSkipped, queuedFiles, queuedElems; private bool queueDirty, hostApplied; private int hostAppliedCount;
        /// <summary>
        /// True only while FlushQueuedWork runs. It enables CloseHost and stops SetOrQueue's queue
        /// cleanup.
        /// </summary>
        private bool flushing;
        // null = values are written directly; otherwise they are collected here for the queue.
        private System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string> queuedValues;
        /// <summary>
        /// Queue key of the active document, computed at the start of each Execute. It is null if
        /// DocKey.For threw.
        /// </summary>
        private string hostKey;

        /// <summary>
        /// One linked file, or the host under the empty path, together with its link types for
        /// unload and reload and the plans that are written. valuesByElement collects values while
        /// targets are built, and the writers read plans.
        /// </summary>
        private class LinkFileWork
        {
            public string path;
            public string displayName;
            public int Count
            {
                get
                {
                    // Counts distinct elements over all plans, so two plans that both set one
                    // element count it once.
                    return plans.SelectMany(x => x.valuesByElement.Keys).Distinct().Count();
                }
            }
            public readonly System.Collections.Generic.List<Autodesk.Revit.DB.RevitLinkType> linkTypes = new System.Collections.Generic.List<Autodesk.Revit.DB.RevitLinkType>();
            public readonly System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string> valuesByElement = new System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string>();
            public readonly System.Collections.Generic.List<ParamWriteItem> plans = new System.Collections.Generic.List<ParamWriteItem>();
        }
        /// <summary>
        /// One parameter's values for one file, with the existing-value mode and an optional copy
        /// link whose shared parameters are added before writing.
        /// </summary>
        private class ParamWriteItem
        {
            public QUANOVIO.ParameterFill.Models.ParameterInfo parameter;
            public ExistingMode existingMode;
            public System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, string> valuesByElement;
            public QUANOVIO.CopyParameter.Models.CopyParamLinkResult copyLink;
        }
        /// <summary>
        /// Deletes warnings, lets JoinFailures undo joins, and records the text of the first other
        /// failure. A recorded error rolls back, a resolved join commits, and otherwise processing
        /// continues by default.
        /// </summary>
        private sealed class ErrorCapturePreprocessor : Autodesk.Revit.DB.IFailuresPreprocessor, IFailureErrorSource
        {
            private string error;
            public string Error
            {
                get
                {
                    return error;
                }
                private set
                {
                    error = value;
                }
            }
            public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor accessor)
            {
                bool resolved = false;
                foreach (var msg in accessor.GetFailureMessages().ToList())
                {
                    if (msg.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                        accessor.DeleteWarning(msg);
                    else if (QUANOVIO.Shared.JoinFailures.TryUnjoin(accessor, msg))
                        resolved = true;
                    else if (Error == null)
                    {
                        try { Error = msg.GetDescriptionText(); }
                        catch { Error = "Unknown failure"; }
                    }
                }
                if (Error != null)
                    return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithRollBack;
                if (!resolved)
                    return Autodesk.Revit.DB.FailureProcessingResult.Continue;
                return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithCommit;
            }
        }
        private sealed class GroupFailurePreprocessor : Autodesk.Revit.DB.IFailuresPreprocessor, IFailureErrorSource
        {
            private readonly bool captureErrors;
            private string error;
            /// <summary>
            /// Static cache filled once by reflection and shared by every instance.
            /// </summary>
            private static System.Collections.Generic.HashSet<System.Guid> groupFailureIds;
            public GroupFailurePreprocessor(bool captureErrors = false)
            {
                this.captureErrors = captureErrors;
            }
            public string Error
            {
                get
                {
                    return error;
                }
                private set
                {
                    error = value;
                }
            }
            private static System.Collections.Generic.HashSet<System.Guid> GroupFailureIds()
            {
                if (groupFailureIds != null)
                    return groupFailureIds;
                var ids = new System.Collections.Generic.HashSet<System.Guid>();
                try
                {
                    // Collects the GUID of each public static GroupFailures property whose value
                    // is a FailureDefinitionId. A property that cannot be read is skipped.
                    foreach (var prop in typeof(Autodesk.Revit.DB.BuiltInFailures.GroupFailures).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                    {
                        try
                        {
                            var id = prop.GetValue(null, null) as Autodesk.Revit.DB.FailureDefinitionId;
                            if (id != null)
                                ids.Add(id.Guid);
                        }
                        catch { }
                    }
                }
                catch { }
                return groupFailureIds = ids;
            }
            /// <summary>
            /// Works like ErrorCapturePreprocessor but also resolves group failures that have
            /// resolutions. Errors are recorded only when captureErrors is set, so with false an
            /// unhandled error continues with default processing.
            /// </summary>
            public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor accessor)
            {
                bool resolved = false;
                foreach (var msg in accessor.GetFailureMessages().ToList())
                {
                    try
                    {
                        if (msg.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                        {
                            accessor.DeleteWarning(msg);
                            continue;
                        }
                        if (QUANOVIO.Shared.JoinFailures.TryUnjoin(accessor, msg))
                        {
                            resolved = true;
                            continue;
                        }
                        if (msg.HasResolutions() && GroupFailureIds().Contains(msg.GetFailureDefinitionId().Guid))
                        {
                            accessor.ResolveFailure(msg);
                            resolved = true;
                        }
                        else if (captureErrors && Error == null)
                        {
                            try { Error = msg.GetDescriptionText(); }
                            catch { Error = "Unknown failure"; }
                        }
                    }
                    catch { }
                }
                if (Error != null)
                    return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithRollBack;
                if (!resolved)
                    return Autodesk.Revit.DB.FailureProcessingResult.Continue;
                return Autodesk.Revit.DB.FailureProcessingResult.ProceedWithCommit;
            }
        }
        /// <summary>
        /// Lets ApplyToOpenDocument and ProcessLinkFiles read the captured error from either
        /// preprocessor after a commit that did not succeed.
        /// </summary>
        private interface IFailureErrorSource
        {
            string Error { get; }
        }
    }
}
