/*
 * Runs as a Revit external event handler that turns a batch of model files into detached copies
 * saved in an output folder, with optional link removal, purging and a deeper reopen-and-purge
 * pass. Execute wraps ProcessAll in quiet-open scopes. ProcessAll walks a queue built from
 * FilesToProcess, and for each file calls OpenDocument (which may work on a temp copy),
 * RemoveLinks, RemoveCadLinkInstances, PurgeRvt, SaveAs and DeepPurgeSavedFile, then closes the
 * document and deletes the temp copy in a finally block. Progress leaves through OnFileProgress,
 * OnLog and the optional ProgressWindow, and OnCompleted fires when the run ends. Abort keeps a
 * count of identical consecutive errors that lives across files and across runs until ResetAbort
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using QUANOVIO.AutoDetach.Models;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.AutoDetach.Handlers;

/// <summary>
/// Callers set the public properties before raising the event, because every option is read while
/// files are processed. Aborted survives between runs, since ProcessAll resets only Cancelled.
/// </summary>
public class DetachFilesHandler : IExternalEventHandler
{
    /// <summary>
    /// ProcessAll copies this list into its own queue, so changing it during a run does not change
    /// that run. A null or empty list logs a message and completes at once.
    /// </summary>
    public List<string> FilesToProcess { get; set; } = new();

    /// <summary>
    /// Used to build each output path, and checked for reachability before every file along with
    /// the source folder.
    /// </summary>
    public string OutputFolder { get; set; }

    /// <summary>
    /// Chooses DetachAndDiscardWorksets when true and DetachAndPreserveWorksets when false for
    /// every detaching open.
    /// </summary>
    public bool DiscardWorksets { get; set; } = true;

    /// <summary>
    /// When set, the source is opened from a temp copy whose link references are marked not to
    /// load, worksets are closed on the first open attempt, and RevitLinkType elements are deleted
    /// after opening.
    /// </summary>
    public bool RemoveRevitLinks { get; set; }

    public bool RemoveCadLinks { get; set; }

    /// <summary>
    /// Passed as OpenOptions.Audit to the detaching opens and the plain fallback open, but not to
    /// the deep-purge reopen.
    /// </summary>
    public bool AuditOnOpen { get; set; }

    /// <summary>
    /// Also makes the first open attempt close all worksets, and is required for DeepPurge to take
    /// effect.
    /// </summary>
    public bool PurgeAfterDetach { get; set; }

    /// <summary>
    /// Applies only when the output path already exists. Overwrite depends on
    /// SaveAsOptions.OverwriteExistingFile being true.
    /// </summary>
    public FileCollisionAction CollisionAction { get; set; } = FileCollisionAction.Overwrite;

    /// <summary>
    /// Takes effect only together with PurgeAfterDetach, and only when the document was closed
    /// after saving.
    /// </summary>
    public bool DeepPurge { get; set; }

    /// <summary>
    /// Turns on OpenQuiet.ForceScope for the whole run and makes OpenDocument work on a temp copy.
    /// </summary>
    public bool ForceDetach { get; set; }

    /// <summary>
    /// Optional; every use checks for null, so the handler also runs with no window attached.
    /// </summary>
    internal ProgressWindow Popup { get; set; }

    /// <summary>
    /// Offset added to this run's counter so the displayed numbers continue across runs: with a
    /// base of 5, the third dequeued entry shows 5 + 2 + 1 = 8 of PopupTotal.
    /// </summary>
    public int PopupDoneBase { get; set; }

    public int PopupTotal { get; set; }

    /// <summary>
    /// Set when the popup's pause wait returns false for a file; that file is marked skipped and
    /// the check runs again for the next one. Cleared at the start of each ProcessAll.
    /// </summary>
    public bool Cancelled { get; private set; }

    /// <summary>
    /// Receives the source path, new status and message. It is invoked outside SetFileStatus's try
    /// block, so exceptions it throws reach the caller.
    /// </summary>
    public Action<string, FileStatus, string> OnFileProgress { get; set; }

    public Action<string> OnLog { get; set; }

    /// <summary>
    /// Fired at the end of ProcessAll, on an empty file list, or from Execute's catch after an
    /// exception escapes ProcessAll.
    /// </summary>
    public Action OnCompleted { get; set; }

    /// <summary>
    /// Once set, every remaining file in this run and in later runs is marked skipped until
    /// ResetAbort is called.
    /// </summary>
    public bool Aborted { get; private set; }

    public string AbortReason { get; private set; }

    /// <summary>
    /// Clears the abort flag together with the error streak, so the next run starts counting from
    /// zero.
    /// </summary>
    public void ResetAbort()
    {
        Aborted = false;
        AbortReason = null;
        lastErrorCount = 0;
        lastErrorMessage = null;
    }

    /// <summary>
    /// Number of identical consecutive error messages that stops the batch.
    /// </summary>
    private const int AbortThreshold = 3;
    /// <summary>
    /// Streak length and message for Abort. A successfully saved file sets the count back to zero,
    /// which breaks a streak.
    /// </summary>
    private int lastErrorCount;
    private string lastErrorMessage;
    /// <summary>
    /// Set by the last-resort branch of OpenWithOptions and cleared before each file is opened.
    /// ProcessAll reads both to refuse saving a workshared result.
    /// </summary>
    private bool usedPlainOpenFallback;
    private string plainOpenFailure;

    /// <summary>
    /// Revit calls this to name the external event handler.
    /// </summary>
    public string GetName() => Strings.aRR();

    /// <summary>
    /// Revit invokes this when the external event is raised. Any exception from ProcessAll is
    /// logged and OnCompleted is still fired, so listeners are not left waiting; failures inside
    /// those callbacks are swallowed.
    /// </summary>
    public void Execute(UIApplication uiApp)
    {
        try
        {
            // A using statement with a null resource simply disposes nothing, so the force scope
            // exists only when ForceDetach is set, while the outer scope always covers the whole
            // run.
            using (OpenQuiet.Scope())
            using (ForceDetach ? OpenQuiet.ForceScope() : null)
            {
                ProcessAll(uiApp);
            }
        }
        catch (Exception ex)
        {
            // Guarded separately so a failing log or completion callback cannot throw out of
            // Execute.
            try
            {
                Log(Lang.T(Strings.aRr() + ex.Message, Strings.aRS() + ex.Message));
                OnCompleted?.Invoke();
            }
            catch { }
        }
    }

    private void ProcessAll(UIApplication uiApp)
    {
        if (FilesToProcess == null || FilesToProcess.Count == 0)
        {
            Log(Lang.T(Strings.aRs(), Strings.aRT()));
            OnCompleted?.Invoke();
            return;
        }

        Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;

        int successCount = 0;
        int failCount = 0;

        // Clears temp folders of dead sessions before this run creates its own.
        SweepTempLeftovers();

        string msg = Lang.T(
            Strings.aRt() + FilesToProcess.Count + Strings.aRU(),
            Strings.aRu() + FilesToProcess.Count + Strings.aRV());
        Log(msg);

        Cancelled = false;
        var popupDone = 0;
        // The loop reads queue.Count on every pass, so paths appended by the SkippedException
        // handler are processed at the end. The case-insensitive set lets each path be requeued
        // only once.
        var queue = FilesToProcess.ToList();
        var requeued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int idx = 0; idx < queue.Count; idx++)
        {
            string sourcePath = queue[idx];

            // Pause/cancel check between files
            if (Popup != null && !Popup.WaitWhilePaused())
            {
                // The file is only skipped here; the pause check is repeated for every later
                // entry.
                Cancelled = true;
                SetFileStatus(sourcePath, FileStatus.Skipped, Lang.T(Strings.ank(), Strings.anL()));
                continue;
            }

            Popup?.ReportProgress(Path.GetFileName(sourcePath), PopupDoneBase + popupDone, PopupTotal, null);
            Popup?.SetProgressText(Lang.T(
                Strings.aAf() + (PopupDoneBase + popupDone + 1) + Strings.aGN() + PopupTotal,
                Strings.aGp() + (PopupDoneBase + popupDone + 1) + Strings.aGN() + PopupTotal));
            // Counts every dequeued entry except pause-cancelled ones, so a requeued file advances
            // the displayed counter twice.
            popupDone++;

            // Checked after progress is reported, so aborted files still move the popup counter
            // forward.
            if (Aborted)
            {
                SetFileStatus(sourcePath, FileStatus.Skipped, Lang.T(Strings.aqg(), Strings.aqH()));
                continue;
            }

            string sourceName = Path.GetFileName(sourcePath);
            string outputPath = OutputNaming.BuildOutputPath(OutputFolder, sourcePath, Strings.aQn(), false);

            // Network path guard: if the destination or source folder is unreachable, fail fast instead of hanging on a UNC I/O timeout.
            if (!NetPath.Reachable(OutputFolder, 3000) || !NetPath.Reachable(Path.GetDirectoryName(sourcePath), 3000))
            {
                // An unreachable folder counts as a failure and feeds Abort; three unreachable
                // files in a row with the same message stop the batch.
                string netMsg = Lang.T(Strings.aRv(), Strings.aRW());
                SetFileStatus(sourcePath, FileStatus.Error, netMsg);
                Log(Strings.aRw() + netMsg);
                failCount++;
                Abort(netMsg);
                continue;
            }

            // Collision handling
            if (File.Exists(outputPath))
            {
                // A skipped collision is neither success nor failure and does not touch the error
                // streak.
                if (CollisionAction == FileCollisionAction.Skip)
                {
                    SetFileStatus(sourcePath, FileStatus.Skipped, Lang.T(Strings.anb(), Strings.aRX()));
                    Log(Lang.T(
                        Strings.aRx() + sourceName + Strings.aRY(),
                        Strings.aRx() + sourceName + Strings.aRy()));
                    continue;
                }
                else if (CollisionAction == FileCollisionAction.Rename)
                {
                    // Replaces the target with a free name, so SaveAs writes a new file instead of
                    // overwriting.
                    outputPath = PathHelper.GetAvailableFilePath(outputPath);
                }
                // FileCollisionAction.Overwrite - just proceed, file will be replaced
            }

            SetFileStatus(sourcePath, FileStatus.Processing, Lang.T(Strings.aRZ(), Strings.aRz()));
            Log(Strings.arA() + sourceName + Strings.S());

            // Per-file state reset on every pass. The finally block uses copyPath and selfClosed
            // to decide cleanup.
            string copyPath = null;
            usedPlainOpenFallback = false;
            plainOpenFailure = null;
            Document doc = null;
            bool selfClosed = false;

            try
            {
                // The result is ignored here; only the second call, made after saving, has its
                // entries reported in the Done status.
                OpenQuiet.TakeSkips();
                doc = OpenDocument(app, sourcePath, sourceName, out copyPath);
                // A null document counts as a failure, and the continue still runs the finally
                // block, which deletes any temp copy.
                if (doc == null)
                {
                    SetFileStatus(sourcePath, FileStatus.Error, Lang.T(Strings.anf(), Strings.ara()));
                    Log(Lang.T(Strings.arB(), Strings.arb()));
                    failCount++;
                    Abort(Lang.T(Strings.arC(), Strings.arc()));
                    continue;
                }

                // OpenDocument already retries a linked result on a temp copy; if the document is
                // still linked it is refused, and the finally block leaves it open.
                if (doc.IsLinked)
                {
                    SetFileStatus(sourcePath, FileStatus.Error, Lang.T(Strings.arD(), Strings.ard()));
                    Log(Lang.T(Strings.arE(), Strings.are()));
                    failCount++;
                    Abort(Lang.T(Strings.arF(), Strings.arf()));
                    continue;
                }

                // The last-resort open did not detach; a workshared document opened that way
                // is not saved and the file is reported as failed.
                if (usedPlainOpenFallback && doc.IsWorkshared)
                {
                    // Closed without saving. selfClosed stops the finally block from closing it a
                    // second time.
                    try { doc.Close(false); selfClosed = true; } catch { }
                    string timeoutMsg = string.IsNullOrWhiteSpace(plainOpenFailure)
                        ? Lang.T(Strings.arH(), Strings.arh())
                        : Lang.T(Strings.arG() + plainOpenFailure, Strings.arg() + plainOpenFailure);
                    SetFileStatus(sourcePath, FileStatus.Error, timeoutMsg);
                    Log(Strings.aRw() + timeoutMsg);
                    failCount++;
                    Abort(timeoutMsg);
                    continue;
                }

                // Remove linked files
                int remainingRevitLinks = RemoveRevitLinks ? RemoveLinks(doc, sourceName) : 0;
                // Each remover returns how many link elements it could not delete; an option left
                // off counts as zero.
                int remainingCadLinks = RemoveCadLinks ? RemoveCadLinkInstances(doc, sourceName) : 0;

                // Purge after detach if requested
                if (PurgeAfterDetach)
                {
                    Log(Lang.T(Strings.agQ(), Strings.agq()));
                    PurgeRvt(doc);
                }

                // Prepare output path
                string outputName = Path.GetFileName(outputPath);

                // OverwriteExistingFile is what lets the Overwrite collision mode replace an
                // existing file.
                var saveOptions = new SaveAsOptions
                {
                    OverwriteExistingFile = true,
                    MaximumBackups = 1
                };

                // A document whose worksets were preserved must be saved as a new central;
                // ClearTransmitted false keeps the transmitted flag.
                if (doc.IsWorkshared)
                {
                    var worksharingOptions = new WorksharingSaveAsOptions
                    {
                        SaveAsCentral = true,
                        ClearTransmitted = false
                    };
                    saveOptions.SetWorksharingOptions(worksharingOptions);
                }

                Log(Lang.T(Strings.arI() + outputName, Strings.ari() + outputName));
                // Checked before SaveAs: a new file is recorded as created in the popup's undo
                // list, while an overwritten file only gets a note with its name.
                bool createdNew = !File.Exists(outputPath);
                doc.SaveAs(outputPath, saveOptions);
                if (createdNew)
                    Popup?.Undo.RecordCreated(outputPath);
                else
                    Popup?.Undo.RecordSkip(Path.GetFileName(outputPath) + Lang.T(Strings.arJ(), Strings.arj()));
                Log(Lang.T(Strings.arK() + outputName, Strings.ark() + outputName));

                // If closing throws, selfClosed stays false, the deep purge is skipped and the
                // finally block tries to close again.
                try { doc.Close(false); selfClosed = true; } catch { }

                // Deep purge: reopen the saved file and purge it again
                if (PurgeAfterDetach && DeepPurge && selfClosed)
                {
                    // Works on the saved output file, not on the temp copy.
                    Log(Lang.T(Strings.arL(), Strings.arl()));
                    DeepPurgeSavedFile(app, outputPath);
                }

                // Build info message
                if (remainingRevitLinks > 0 || remainingCadLinks > 0)
                {
                    // The file still counts as a success and resets the streak, but its status
                    // lists the leftover counts. This branch continues before the second TakeSkips
                    // call, so skip entries are not reported for it.
                    var linkParts = new List<string>();
                    if (remainingRevitLinks > 0) linkParts.Add(Lang.T(Strings.arM() + remainingRevitLinks + Strings.Tb(), remainingRevitLinks + Strings.aHg()));
                    if (remainingCadLinks > 0) linkParts.Add(Lang.T(Strings.arm() + remainingCadLinks + Strings.Tb(), remainingCadLinks + Strings.arN()));
                    string linksWord = string.Join(Strings.Bz(), linkParts);
                    SetFileStatus(sourcePath, FileStatus.Done, Lang.T(Strings.arn() + linksWord + Strings.arO(), Strings.aro() + linksWord + Strings.arP()));
                    Log(Lang.T(Strings.arp() + linksWord + Strings.arQ(), Strings.arq() + linksWord + Strings.arR()));
                    successCount++;

                    // A saved file resets the consecutive-error count.
                    lastErrorCount = 0;
                    continue;
                }

                // Second call of the pass; a non-empty result is appended to the Done message.
                var skipped = OpenQuiet.TakeSkips();
                SetFileStatus(sourcePath, FileStatus.Done,
                    skipped.Count == 0 ? Lang.T(Strings.ars(), Strings.arT()) :
                    Lang.T(Strings.arr(), Strings.arS()) + string.Join(Strings.eP(), skipped));

                successCount++;
                // A saved file resets the consecutive-error count.
                lastErrorCount = 0;
            }
            catch (OpenQuiet.SkippedException skipEx)
            {
                // A blank exception message falls back to the type name, so status and Abort
                // always receive some text.
                var reason = skipEx.Message;
                if (string.IsNullOrWhiteSpace(reason)) reason = skipEx.GetType().Name;
                // The first skip of a path puts it back at the end of the queue as Waiting; a
                // second skip of the same path marks it skipped, counts a failure and feeds Abort.
                if (requeued.Add(sourcePath))
                {
                    SetFileStatus(sourcePath, FileStatus.Waiting, Lang.T(Strings.art(), Strings.arU()));
                    Log(Strings.aru() + reason);
                    queue.Add(sourcePath);
                    continue;
                }
                SetFileStatus(sourcePath, FileStatus.Skipped, reason);
                Log(Lang.T(Strings.arV() + reason, Strings.arv() + reason));
                failCount++;
                Abort(reason);
            }
            catch (Exception ex)
            {
                // Any other failure is reported as an error, counted, and passed to Abort; the
                // finally block still closes the document and removes the copy.
                var innerMsg = ex.Message;
                if (string.IsNullOrWhiteSpace(innerMsg))
                    innerMsg = ex.GetType().Name;
                SetFileStatus(sourcePath, FileStatus.Error, innerMsg);
                Log(Lang.T(Strings.arV() + innerMsg, Strings.arv() + innerMsg));
                failCount++;
                Abort(innerMsg);
            }
            finally
            {
                // Closes documents that are still open and not linked, without saving; close
                // failures are ignored so the temp copy still gets removed.
                if (doc != null && !selfClosed)
                {
                    try
                    {
                        if (!doc.IsLinked)
                            doc.Close(false);
                    }
                    catch { }
                }

                if (copyPath != null)
                    CleanupTempFile(copyPath);
            }
        }

        // Files skipped by collision, pause or abort are counted as neither success nor failure.
        string result = Lang.T(
            Strings.arW() + successCount + Strings.arw() + failCount + Strings.arX(),
            Strings.arx() + successCount + Strings.arY() + failCount + Strings.ary());
        Log(result);

        OnCompleted?.Invoke();
    }

    /// <summary>
    ///     Aborts the batch after 3 identical consecutive errors. Resets when error changes.
    /// </summary>
    private void Abort(string errorMessage)
    {
        // Ordinal comparison of whole messages: errors A, A, A give counts 1, 2, 3 and abort on
        // the third, while A, A, B resets the count to 1 at B.
        if (string.Equals(errorMessage, lastErrorMessage, StringComparison.Ordinal))
            lastErrorCount++;
        else
            lastErrorCount = 1;

        lastErrorMessage = errorMessage;

        // Below the threshold the error is only recorded.
        if (lastErrorCount < AbortThreshold) return;

        // From here ProcessAll marks every remaining file as skipped.
        Aborted = true;
        AbortReason = errorMessage;

        string msg = Lang.T(
            Strings.arZ() + lastErrorCount + Strings.arz(),
            Strings.HH() + lastErrorCount + Strings.aSA());
        Log(msg);
        Log(Lang.T(Strings.aSa() + errorMessage, Strings.aSB() + errorMessage));
    }

    /// <summary>
    ///     Opens the document, working on a temporary copy when the file is already open, on a path that should be
    ///     copied, or when links are to be removed.
    /// </summary>
    private Document OpenDocument(Autodesk.Revit.ApplicationServices.Application app, string sourcePath, string sourceName, out string copiedSourcePath)
    {
        // Stays null when the original path is opened; ProcessAll only deletes a temp file when
        // this is set.
        copiedSourcePath = null;

        Document activeDoc = null;
        // Matches documents already open in this session by full path, ignoring case, including
        // linked ones.
        foreach (Document d in app.Documents)
        {
            if (string.Equals(d.PathName, sourcePath, StringComparison.OrdinalIgnoreCase))
            { activeDoc = d; break; }
        }
        if (activeDoc != null)
        {
            Log(activeDoc.IsLinked ? Lang.T(Strings.aSc(), Strings.aSD()) : Lang.T(Strings.aSb(), Strings.aSC()));
            // An already open source is always opened from a copy. A copy failure here propagates
            // to ProcessAll's error handling.
            copiedSourcePath = CopySourceToTemp(sourcePath, sourceName);
        }
        else if (NetPath.ShouldCopy(sourcePath))
        {
            // NetPath.ShouldCopy decides from the path alone whether to open a copy.
            Log(Lang.T(Strings.aSd(), Strings.aSE()));
            copiedSourcePath = CopySourceToTemp(sourcePath, sourceName);
        }

        bool willModifyLinks = RemoveRevitLinks || RemoveCadLinks;
        // A forced detach or any link removal needs a copy; if copying fails it is logged and the
        // original path is opened instead.
        if (copiedSourcePath == null && (ForceDetach || willModifyLinks))
        {
            try { copiedSourcePath = CopySourceToTemp(sourcePath, sourceName); }
            catch (Exception ex)
            {
                Log(Strings.gn() + ex.Message + Strings.bA());
            }
        }

        // The transmission data of the copy is edited, never that of the source file.
        if (willModifyLinks && copiedSourcePath != null)
            RemoveCopiedSourceLinksFromCopy(copiedSourcePath);

        string openPath = copiedSourcePath ?? sourcePath;

        Document doc = null;
        try
        {
            doc = OpenWithOptions(app, ModelPathUtils.ConvertUserVisiblePathToModelPath(openPath));
        }
        catch (Exception firstEx)
        {
            // An open that already failed on a copy is not retried; the exception goes to
            // ProcessAll.
            if (copiedSourcePath != null)
            {
                throw;
            }

            Log(Lang.T(Strings.aSe() + firstEx.Message + Strings.aSF(), Strings.aSf() + firstEx.Message + Strings.aSG()));

            // First failure on the original path: copy the file and open the copy. A second
            // failure propagates.
            copiedSourcePath = CopySourceToTemp(sourcePath, sourceName);
            if (RemoveRevitLinks || RemoveCadLinks)
                RemoveCopiedSourceLinksFromCopy(copiedSourcePath);
            doc = OpenWithOptions(app, ModelPathUtils.ConvertUserVisiblePathToModelPath(copiedSourcePath));
        }

        // Opened from the original path but linked — retry on a temporary copy.
        if (doc != null && doc.IsLinked && copiedSourcePath == null)
        {
            // Only reached when the original path was used; a copy already in use is not retried.
            Log(Lang.T(Strings.aSg(), Strings.aSH()));
            copiedSourcePath = CopySourceToTemp(sourcePath, sourceName);
            if (RemoveRevitLinks || RemoveCadLinks)
                RemoveCopiedSourceLinksFromCopy(copiedSourcePath);
            doc = OpenWithOptions(app, ModelPathUtils.ConvertUserVisiblePathToModelPath(copiedSourcePath));
        }

        // May still return a linked document or null; ProcessAll checks both.
        return doc;
    }

    /// <summary>
    ///     Marks the copy's Revit and/or CAD link references as not to be loaded in its TransmissionData, so the
    ///     links stay unloaded when the copy is opened.
    /// </summary>
    private void RemoveCopiedSourceLinksFromCopy(string copyPath)
    {
        // Every failure is swallowed, and the copy then opens with its link references as last
        // saved.
        try
        {
            ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(copyPath);
            TransmissionData transData = TransmissionData.ReadTransmissionData(modelPath);
            // No transmission data means there is nothing to change.
            if (transData == null) return;

            int changed = 0;
            foreach (ElementId refId in transData.GetAllExternalFileReferenceIds())
            {
                ExternalFileReference extRef = transData.GetLastSavedReferenceData(refId);
                if (extRef == null) continue;

                ExternalFileReferenceType refType = extRef.ExternalFileReferenceType;
                if ((refType == ExternalFileReferenceType.RevitLink && RemoveRevitLinks)
                    || (refType == ExternalFileReferenceType.CADLink && RemoveCadLinks))
                {
                    // Keeps the reference's path and path type and only clears its load flag, so
                    // the link exists but is not loaded on open.
                    transData.SetDesiredReferenceData(refId, extRef.GetPath(), extRef.PathType, false);
                    changed++;
                }
            }

            // The file is rewritten only when at least one reference was changed.
            if (changed == 0) return;

            // Sets the transmitted flag before the data is written back to the copy.
            transData.IsTransmitted = true;
            TransmissionData.WriteTransmissionData(modelPath, transData);
        }
        catch { }
    }

    /// <summary>
    /// One shared folder under the user temp path, used by every session; each copy gets its own
    /// subfolder inside it.
    /// </summary>
    private static string TempRoot => Path.Combine(Path.GetTempPath(), Strings.aSh());

    /// <summary>
    ///     Copies the source into its own folder under TempRoot, marks that folder with the current process id and
    ///     copies the source's sibling links folder next to it.
    /// </summary>
    private string CopySourceToTemp(string sourcePath, string sourceName)
    {
        // A new GUID folder per copy keeps parallel runs and repeated files apart.
        string guidDir = Path.Combine(TempRoot, Guid.NewGuid().ToString(Strings.Rp()));
        Directory.CreateDirectory(guidDir);
        try
        {
            // The process id marker lets SweepTempLeftovers tell live folders from dead ones; if
            // writing it fails, the folder falls under the 12-hour age rule instead.
            File.WriteAllText(Path.Combine(guidDir, Strings.aSI()), Process.GetCurrentProcess().Id.ToString());
        }
        catch { }

        // The copy keeps the source file name, so the sibling folder name derived from it matches
        // the source's.
        string copyPath = Path.Combine(guidDir, sourceName);
        File.Copy(sourcePath, copyPath, true);
        CopySiblingLinksFolder(sourcePath, copyPath);
        return copyPath;
    }

    /// <summary>
    ///     Copies the source's sibling links folder next to the copy, unless it is larger than 3 GB.
    /// </summary>
    private void CopySiblingLinksFolder(string sourcePath, string copyPath)
    {
        try
        {
            string sourceFolder = Path.GetDirectoryName(sourcePath);
            // A path with no directory part has no sibling folder to copy.
            if (string.IsNullOrEmpty(sourceFolder)) return;

            // The sibling folder is the source file's name without extension plus a fixed suffix,
            // located beside the source.
            string targetFolder = Path.Combine(sourceFolder, Path.GetFileNameWithoutExtension(sourcePath) + Strings.aSi());

            if (!Directory.Exists(targetFolder)) return;

            string[] files = Directory.GetFiles(targetFolder, Strings.CB(), SearchOption.AllDirectories);
            long totalBytes = 0;
            foreach (string f in files)
            {
                // Files whose size cannot be read count as zero bytes.
                try { totalBytes += new FileInfo(f).Length; } catch { }
            }
            // The limit is 3 × 1024³ = 3,221,225,472 bytes, computed in long to avoid int
            // overflow. The logged size is in whole MiB: 4,000,000,000 bytes shows as 3814.
            if (totalBytes > 3L * 1024 * 1024 * 1024)
            {
                Log(Lang.T(Strings.aSJ() + totalBytes / (1024 * 1024) + Strings.aSj(),
                           Strings.aSK() + totalBytes / (1024 * 1024) + Strings.aSk()));
                return;
            }

            // Mirrors the sibling folder beside the copy under the same naming rule.
            string filteredFolder = Path.Combine(Path.GetDirectoryName(copyPath),
                Path.GetFileNameWithoutExtension(copyPath) + Strings.aSi());
            foreach (string src in files)
            {
                // Removes the folder prefix and leading separators, so a file at the folder root
                // plus a subfolder path like sub\a.dwg becomes sub\a.dwg under the mirror.
                string rel = src.Substring(targetFolder.Length).TrimStart('\\', '/');
                string dst = Path.Combine(filteredFolder, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst, overwrite: true);
            }
            Log(Lang.T(Strings.aSL() + files.Length + Strings.aSl(),
                       Strings.aSM() + files.Length + Strings.ann()));
        }
        catch (Exception ex)
        {
            // Any failure is logged and the open goes ahead with whatever was already copied.
            Log(Lang.T(Strings.aSm() + ex.Message + Strings.bA(),
                       Strings.aSN() + ex.Message + Strings.bA()));
        }
    }

    private void CleanupTempFile(string tempPath)
    {
        try
        {
            // Only sweep the per-file guid subdir - never the shared TempRoot, since other
            // Revit sessions and parallel detach runs may be using it.
            string dir = Path.GetDirectoryName(tempPath);
            // Deletes the whole per-copy folder, including the marker and mirrored links, but only
            // when it lies under TempRoot and is not TempRoot itself. Any other location only has
            // the file removed.
            if (!string.IsNullOrEmpty(dir) &&
                dir.StartsWith(TempRoot, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(dir.TrimEnd('\\'), TempRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(dir, true);
                return;
            }

            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch (Exception ex)
        {
            Log(Lang.T(Strings.aSn() + ex.Message + Strings.bA(),
                          Strings.aSO() + ex.Message + Strings.bA()));
        }
    }

    /// <summary>
    /// Returns true when the folder should be kept.
    /// </summary>
    private static bool IsTempSessionAlive(string guidDir)
    {
        try
        {
            string marker = Path.Combine(guidDir, Strings.aSI());
            if (!File.Exists(marker))
            {
                // Pre-marker session. Keep dirs <12h old so we don't race a concurrent run that
                // hasn't written its marker yet but is already copying files.
                TimeSpan age = DateTime.Now - Directory.GetLastWriteTime(guidDir);
                // Judged by the folder's last write time; a folder older than 12 hours with no
                // marker is treated as dead.
                return age.TotalHours < 12;
            }

            string text = File.ReadAllText(marker).Trim();
            // An unreadable marker counts as dead.
            if (!int.TryParse(text, out int pid)) return false;
            // Folders marked with this process id are treated as leftovers of earlier runs in this
            // session, because the sweep runs before the current run creates any folders.
            if (pid == Process.GetCurrentProcess().Id) return false;

            try
            {
                // GetProcessById throws when no such process exists, which the catch turns into
                // dead.
                Process p = Process.GetProcessById(pid);
                return !p.HasExited;
            }
            catch { return false; }
        }
        catch
        {
            // Unexpected errors keep the folder rather than risk deleting one in use.
            return true;
        }
    }

    private static void SweepTempLeftovers()
    {
        try
        {
            if (!Directory.Exists(TempRoot)) return;

            // Loose files directly in TempRoot are removed regardless of age; only subfolders go
            // through the liveness check.
            foreach (string file in Directory.GetFiles(TempRoot))
            {
                try { File.Delete(file); } catch { }
            }

            foreach (string dir in Directory.GetDirectories(TempRoot))
            {
                try
                {
                    if (!IsTempSessionAlive(dir))
                        Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Tries three opens in order: the preferred workset setting, then all worksets open, then a
    /// plain open without detaching.
    /// </summary>
    private Document OpenWithOptions(Autodesk.Revit.ApplicationServices.Application app, ModelPath modelPath)
    {
        var detachOption = DiscardWorksets
            ? DetachFromCentralOption.DetachAndDiscardWorksets
            : DetachFromCentralOption.DetachAndPreserveWorksets;

        // Link removal or purging starts with all worksets closed; otherwise all worksets are
        // opened.
        var hasLinksOrPurge = RemoveRevitLinks || RemoveCadLinks || PurgeAfterDetach;

        try
        {
            var worksetConfig = hasLinksOrPurge
                ? WorksetConfigurationOption.CloseAllWorksets
                : WorksetConfigurationOption.OpenAllWorksets;

            return OpenWithOptions(app, modelPath, detachOption, worksetConfig);
        }
        catch (Exception firstAttempt)
        {
            Log(Lang.T(Strings.aSo() + firstAttempt.Message, Strings.aSP() + firstAttempt.Message));

            // If CloseAll fails, retry with OpenAllWorksets
            if (hasLinksOrPurge)
            {
                try
                {
                    Log(Lang.T(Strings.aSp(), Strings.aSQ()));
                    return OpenWithOptions(app, modelPath, detachOption, WorksetConfigurationOption.OpenAllWorksets);
                }
                catch (Exception retryEx)
                {
                    // Replaces the first error so that plainOpenFailure carries the most recent
                    // message.
                    firstAttempt = retryEx;
                    Log(Lang.T(Strings.aSq() + retryEx.Message, Strings.aSR() + retryEx.Message));
                }
            }

            // Last resort: open without detaching; the caller refuses to save a workshared result.
            Log(Lang.T(Strings.aSr(), Strings.aSS()));
            // These flags tell ProcessAll that the document was not detached; a workshared result
            // is closed unsaved, while a non-workshared one is saved as usual.
            plainOpenFailure = firstAttempt.Message;
            usedPlainOpenFallback = true;
            return OpenQuiet.Open(app, modelPath, new OpenOptions { Audit = AuditOnOpen });
        }
    }

    /// <summary>
    /// Builds OpenOptions from the detach and workset choices plus AuditOnOpen, logs the
    /// combination, and opens through OpenQuiet.
    /// </summary>
    private Document OpenWithOptions(
        Autodesk.Revit.ApplicationServices.Application app,
        ModelPath modelPath,
        DetachFromCentralOption detachOption,
        WorksetConfigurationOption worksetConfig)
    {
        var openOpts = new OpenOptions
        {
            DetachFromCentralOption = detachOption,
            Audit = AuditOnOpen,
        };

        var wsConfig = new WorksetConfiguration(worksetConfig);
        openOpts.SetOpenWorksetsConfiguration(wsConfig);

        // The log line names the workset choice and the workset configuration, each in both
        // languages.
        string detachLabel = Lang.T(Strings.aSs() + (DiscardWorksets ? Strings.aSt() : Strings.aST()) + Strings.Bz()
                      + (worksetConfig == WorksetConfigurationOption.CloseAllWorksets ? Strings.aSu() : Strings.aSU()) + Strings.bA(),
                          Strings.aSV() + (DiscardWorksets ? Strings.aSW() : Strings.aSv()) + Strings.Bz()
                      + (worksetConfig == WorksetConfigurationOption.CloseAllWorksets ? Strings.aSX() : Strings.aSw()) + Strings.bA());
        Log(detachLabel);

        return OpenQuiet.Open(app, modelPath, openOpts);
    }

    /// <summary>
    ///     Removes Revit links using transactions for safe deletion. Returns the number of link types still present.
    /// </summary>
    private int RemoveLinks(Document doc, string sourceName)
    {
        // Counts RevitLinkType elements; a collector failure counts as zero and skips removal.
        int beforeCount = GetRevitLinks(doc, typeof(RevitLinkType)).Count;

        if (beforeCount == 0)
        {
            Log(Lang.T(Strings.aSx(), Strings.aSY()));
            return 0;
        }

        // The batch result is ignored; a fresh count decides whether the per-element pass runs.
        TryDeleteInNewTransaction(doc, Strings.aSy(), GetRevitLinks(doc, typeof(RevitLinkType)));

        // Any still present are deleted one by one.
        var remaining = GetRevitLinks(doc, typeof(RevitLinkType));
        if (remaining.Count > 0)
        {
            Log(Lang.T(Strings.aSZ() + remaining.Count + Strings.aSz(),
                          Strings.gT() + remaining.Count + Strings.asA()));
            // The ids are collected again, because the batch may have removed some of them.
            DeleteIndividually(doc, Strings.asa(), GetRevitLinks(doc, typeof(RevitLinkType)));
            remaining = GetRevitLinks(doc, typeof(RevitLinkType));
        }

        string statusMsg;
        if (remaining.Count > 0)
        {
            // Reports the removed count as before minus remaining: 4 before and 1 left reports 3
            // removed and 1 left.
            statusMsg = Lang.T(Strings.asB() + (beforeCount - remaining.Count) + Strings.asb() + remaining.Count + Strings.asC(),
                               Strings.agY() + (beforeCount - remaining.Count) + Strings.asc() + remaining.Count + Strings.asD());
        }
        else
        {
            statusMsg = Lang.T(Strings.aHF() + beforeCount + Strings.asd(), Strings.gT() + beforeCount + Strings.asE());
        }
        Log(statusMsg);

        // ProcessAll uses this to switch the Done message to the leftover-links wording.
        return remaining.Count;
    }

    /// <summary>
    /// Works for any element class despite its name; any collector failure returns an empty list.
    /// </summary>
    private static List<ElementId> GetRevitLinks(Document doc, Type linkType)
    {
        try
        {
            return new FilteredElementCollector(doc)
                .OfClass(linkType)
                .ToElementIds()
                .ToList();
        }
        catch
        {
            return new List<ElementId>();
        }
    }

    /// <summary>
    ///     Batch delete in one transaction.
    /// </summary>
    private bool TryDeleteInNewTransaction(Document doc, string transactionName, ICollection<ElementId> ids)
    {
        // An empty id list counts as success and opens no transaction.
        if (ids == null || ids.Count == 0) return true;

        using (var tx = new Transaction(doc, transactionName))
        {
            var failOpts = tx.GetFailureHandlingOptions();
            // The failure preprocessor handles warnings raised during commit, and
            // clear-after-rollback discards pending failures if the transaction rolls back.
            failOpts.SetFailuresPreprocessor(new FailureHandler());
            failOpts.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failOpts);

            tx.Start();

            try
            {
                doc.Delete(ids.ToList());

                // explicit commit check - Revit can silently return RolledBack
                TransactionStatus txStatus = tx.Commit();
                if (txStatus != TransactionStatus.Committed)
                {
                    Log(Lang.T(Strings.ase() + txStatus + Strings.asF(),
                                  Strings.asf() + txStatus + Strings.asG()));
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back only if the transaction is still open, so a commit that already ended
                // is not touched again.
                if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                Log(Lang.T(Strings.asg() + ex.Message, Strings.asH() + ex.Message));
                return false;
            }
        }
    }

    /// <summary>
    ///     Deletes each element in its own transaction. Unpins pinned elements and unloads link types first.
    /// </summary>
    private int DeleteIndividually(Document doc, string transactionName, List<ElementId> ids)
    {
        // Each element gets its own transaction, so one failed deletion does not undo the others.
        int deleted = 0;
        foreach (ElementId id in ids)
        {
            using (var tx = new Transaction(doc, transactionName))
            {
                var failOpts = tx.GetFailureHandlingOptions();
                failOpts.SetFailuresPreprocessor(new FailureHandler());
                failOpts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failOpts);

                tx.Start();

                try
                {
                    Element element = doc.GetElement(id);
                    // An id can vanish when an element deleted earlier took it along; it is
                    // skipped after rolling back the empty transaction.
                    if (element == null)
                    {
                        TxCheck.RollBackIfOpen(tx);
                        continue;
                    }

                    // Unpin if pinned
                    try
                    {
                        // Pin and unload failures are ignored; the delete is attempted anyway.
                        if (element.Pinned) element.Pinned = false;
                    }
                    catch { }

                    // Unload link types before deletion
                    if (element is RevitLinkType linkType)
                    {
                        try { linkType.Unload(null); } catch { }
                    }

                    doc.Delete(id);
                    // Only committed transactions count toward the returned number.
                    if (tx.Commit() == TransactionStatus.Committed)
                        deleted++;
                }
                catch (Exception ex)
                {
                    if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                    Log(Lang.T(Strings.ash() + ex.Message, Strings.asI() + ex.Message));
                }
            }
        }
        return deleted;
    }

    /// <summary>Counts CADLinkType and ImportInstance elements.</summary>
    private static int CountNestedLinks(Document doc)
    {
        // CAD link types and import instances are counted together.
        return GetRevitLinks(doc, typeof(CADLinkType)).Count
             + GetRevitLinks(doc, typeof(ImportInstance)).Count;
    }

    /// <summary>
    /// Deletes types before instances, each in a batch, then retries what remains one element at a
    /// time in the same order. Returns the combined leftover count.
    /// </summary>
    private int RemoveCadLinkInstances(Document doc, string sourceName)
    {
        int before = CountNestedLinks(doc);
        if (before == 0)
        {
            Log(Lang.T(Strings.asi(), Strings.asJ()));
            return 0;
        }

        TryDeleteInNewTransaction(doc, Strings.asj(), GetRevitLinks(doc, typeof(CADLinkType)));
        TryDeleteInNewTransaction(doc, Strings.asK(), GetRevitLinks(doc, typeof(ImportInstance)));

        var remaining = CountNestedLinks(doc);
        if (remaining > 0)
        {
            Log(Lang.T(Strings.ask() + remaining + Strings.asL(),
                          Strings.gT() + remaining + Strings.asl()));
            DeleteIndividually(doc, Strings.asM(), GetRevitLinks(doc, typeof(CADLinkType)));
            DeleteIndividually(doc, Strings.asm(), GetRevitLinks(doc, typeof(ImportInstance)));
            remaining = CountNestedLinks(doc);
        }

        // Same arithmetic as RemoveLinks: 5 before and 2 left reports 3 removed and 2 left.
        string statusMsg = remaining > 0
            ? Lang.T(Strings.asN() + (before - remaining) + Strings.asb() + remaining + Strings.asn(),
                        Strings.agY() + (before - remaining) + Strings.asO() + remaining + Strings.aso())
            : Lang.T(Strings.asP() + before + Strings.asd(), Strings.gT() + before + Strings.asp());
        Log(statusMsg);

        return remaining;
    }

    /// <summary>
    ///     Reopens the saved file without detaching, purges it again and saves it in place.
    /// </summary>
    private void DeepPurgeSavedFile(Autodesk.Revit.ApplicationServices.Application app, string tempPath)
    {
        // Receives the saved output path, despite the parameter name.
        Document doc = null;
        try
        {
            var inMpath = ModelPathUtils.ConvertUserVisiblePathToModelPath(tempPath);
            // Opens without detaching and without the audit flag, so the saved file keeps its form
            // and is saved back in place.
            var openOpts = new OpenOptions
            {
                DetachFromCentralOption = DetachFromCentralOption.DoNotDetach,
            };

            doc = OpenQuiet.Open(app, inMpath, openOpts);
            if (doc == null)
            {
                Log(Lang.T(Strings.asQ(), Strings.asq()));
                return;
            }

            PurgeRvt(doc);
            doc.Save();
            Log(Lang.T(Strings.asR(), Strings.asr()));
        }
        catch (Exception ex)
        {
            Log(Lang.T(Strings.asS() + ex.Message, Strings.ass() + ex.Message));
        }
        finally
        {
            // Runs even when opening or purging failed, so leftover files are always cleaned.
            try { doc?.Close(false); } catch { }
            CleanupOriginalLinksFolder(tempPath);
        }
    }

    /// <summary>
    ///     Deletes leftover files beside the saved file whose names match the cleanup pattern.
    /// </summary>
    private void CleanupOriginalLinksFolder(string tempPath)
    {
        try
        {
            string folder = Path.GetDirectoryName(tempPath);
            string stem = Path.GetFileNameWithoutExtension(tempPath);
            string ext = Path.GetExtension(tempPath);

            // The folder must exist for the scan.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

            // The stem and extension are escaped so characters in the file name cannot change the
            // pattern; the remaining pieces come from resources.
            var pattern = new System.Text.RegularExpressions.Regex(
                Strings.asT() + System.Text.RegularExpressions.Regex.Escape(stem) + Strings.ast() + System.Text.RegularExpressions.Regex.Escape(ext) + Strings.asU(),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            int removed = 0;
            // The file glob narrows the candidates, and the regex then decides which of them are
            // deleted.
            foreach (string f in Directory.GetFiles(folder, stem + Strings.asu() + ext))
            {
                string name = Path.GetFileName(f);
                if (pattern.IsMatch(name))
                {
                    // A file that cannot be deleted is skipped and not counted.
                    try { File.Delete(f); removed++; }
                    catch { }
                }
            }

            if (removed > 0)
            {
                Log(Lang.T(Strings.asV() + removed + Strings.asv(),
                              Strings.asW() + removed + Strings.asw()));
            }
        }
        catch { }
    }

    /// <summary>
    ///     Repeatedly runs the matching Performance Adviser rules and deletes the elements they report.
    /// </summary>
    private void PurgeRvt(Document doc)
    {
        // Uses Performance Adviser rules whose names contain either of two resource substrings; a
        // rule whose name cannot be read is excluded.
        var adviser = PerformanceAdviser.GetPerformanceAdviser();
        var deleteableRuleIds = adviser.GetAllRuleIds()
            .Where(id =>
            {
                try
                {
                    string name = adviser.GetRuleName(id) ?? string.Empty;
                    return name.IndexOf(Strings.aHj(), StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf(Strings.cDg(), StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch
                {
                    return false;
                }
            })
            .ToList();

        if (deleteableRuleIds.Count == 0)
        {
            Log(Lang.T(Strings.asX(), Strings.asx()));
            return;
        }

        int totalDeleted = 0;
        // Caps the passes at ten, because each deletion can expose more elements for the rules to
        // report.
        const int maxIterations = 10;

        for (int i = 0; i < maxIterations; i++)
        {
            var idsToDelete = new HashSet<ElementId>();

            try
            {
                // The set removes duplicates when several rules report the same element.
                foreach (var msg in adviser.ExecuteRules(doc, deleteableRuleIds))
                {
                    foreach (var id in msg.GetFailingElements())
                        idsToDelete.Add(id);
                }
            }
            catch (Exception ex)
            {
                Log(Lang.T(Strings.asY() + ex.Message, Strings.asy() + ex.Message));
                break;
            }

            // An empty pass is retried only until three passes have run: empty at the first pass
            // continues, but the third pass, or any later one, stops.
            if (idsToDelete.Count == 0)
            {
                if (i + 1 >= 3) break;
                continue;
            }

            string purgeMsg = Lang.T(
                Strings.asZ() + (i + 1) + Strings.oZ() + idsToDelete.Count + Strings.asz(),
                Strings.aTA() + (i + 1) + Strings.oZ() + idsToDelete.Count + Strings.aTa());
            Log(purgeMsg);

            int count = idsToDelete.Count;

            // One transaction per pass; CommitOrThrow turns a failed commit into an exception that
            // rolls back and ends purging.
            using (var tx = new Transaction(doc, Strings.aTB()))
            {
                var failOpts = tx.GetFailureHandlingOptions();
                failOpts.SetFailuresPreprocessor(new FailureHandler());
                failOpts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(failOpts);
                tx.Start();

                try
                {
                    doc.Delete(idsToDelete.ToList());
                    TxCheck.CommitOrThrow(tx);
                    // Adds the number of ids submitted, not the elements removed alongside them.
                    totalDeleted += count;
                }
                catch (Exception ex)
                {
                    if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                    Log(Lang.T(Strings.aTb() + ex.Message, Strings.aTC() + ex.Message));
                    break;
                }
            }
        }

        string result = Lang.T(
            Strings.aTc() + totalDeleted + Strings.aHf(),
            Strings.aTD() + totalDeleted + Strings.aTd());
        Log(result);
    }

    /// <summary>
    /// Notifies OnFileProgress first, then maps the status to a popup state: Processing 1, Done 2,
    /// Error and Skipped 3, anything else such as Waiting 0.
    /// </summary>
    private void SetFileStatus(string filePath, FileStatus status, string message)
    {
        OnFileProgress?.Invoke(filePath, status, message);
        try
        {
            int ps = status switch
            {
                FileStatus.Processing => 1,
                FileStatus.Done => 2,
                FileStatus.Error => 3,
                FileStatus.Skipped => 3,
                _ => 0
            };
            // The message reaches the popup only for state 3; popup errors are swallowed.
            Popup?.SetFileState(filePath, ps, ps == 3 ? message : null);
        }
        catch { }
    }

    private void Log(string message)
    {
        // Every message goes to OnLog; only messages starting with a fixed resource prefix also
        // appear as popup detail, trimmed.
        OnLog?.Invoke(message);
        if (Popup != null && !string.IsNullOrWhiteSpace(message) && message.StartsWith(Strings.gT()))
            Popup.ReportDetail(message.Trim());
    }
}
