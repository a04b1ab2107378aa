/*
 * Drives a 3D viewer window for a Revit document and its links. It builds a MeshModel from cached
 * or freshly collected geometry, opens or reuses a single viewer window, and maps between viewer
 * items and Revit elements in both directions. The two scene builders set CurrentScene and
 * sceneDocuments together, appending documents in the same order as the bands passed to
 * MeshModel.Build. sceneKey records which document or link set the window shows, and the selection
 * and filter entry points return early when the active document's key differs. A DocumentChanged
 * handler hooked by Initialize compares edits against a bounds snapshot, drops the per-document
 * freshness mark that lets the host cache be trusted, and collects changed ids for the tracked
 * filter records. Work that needs a Revit API context is queued by Post and drained by
 * ExternalEventQueue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace App.Geometry
{

internal static class SceneManager
    {
    /// <summary>
    /// Captured by the first Initialize call. Post marshals onto it, so Post does nothing until
    /// Initialize has run.
    /// </summary>
    private static System.Windows.Threading.Dispatcher dispatcher;
    /// <summary>
    /// Created once. Its non-null value makes later Initialize calls skip setup and the
    /// DocumentChanged subscription.
    /// </summary>
    private static Autodesk.Revit.UI.ExternalEvent externalEvent;
    private static SceneManager.ExternalEventQueue eventQueue;
    /// <summary>
    /// Element id mapped to six bounding box values (min xyz, then max xyz) taken after a build,
    /// with null for elements without a box. HasGeometryChanged uses it only when snapshotDocKey
    /// names the edited document.
    /// </summary>
    private static Dictionary<long, double[]> boundsSnapshot;
    /// <summary>
    /// Records keyed by the group ids passed to ApplyFilters. They are pruned there, read by
    /// GetChangedMatches and cleared when the window closes.
    /// </summary>
    private static readonly Dictionary<long, ComponentRecord> trackedRecords = new Dictionary<long, ComponentRecord>();
    /// <summary>
    /// Ids of elements added or modified in the scene document since the last GetChangedMatches
    /// call. OnDocumentChanged fills it only while a window is open and records are tracked.
    /// </summary>
    private static readonly HashSet<long> pendingChanges = new HashSet<long>();
    internal static bool HasPendingChanges => pendingChanges.Count > 0;
    /// <summary>
    /// Keys of documents whose cached geometry is known to match the model. A member makes
    /// IsCacheFresh trust the cache and makes TryReuseWindow skip the rebuild. Its lock also guards
    /// freshModes, boundsSnapshot and snapshotDocKey.
    /// </summary>
    private static readonly HashSet<string> freshDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Light setting that each freshDocs key was last marked with; guarded by the freshDocs lock.
    private static readonly Dictionary<string, bool> freshModes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Document key that boundsSnapshot was taken from, written under the freshDocs lock together
    /// with the snapshot.
    /// </summary>
    private static string snapshotDocKey;
    /// <summary>
    /// Documents in the band order of CurrentScene. An entry may be null in a link scene when that
    /// file was not open in Revit.
    /// </summary>
    private static List<Document> sceneDocuments = new List<Document>();
    private static BackgroundSettingsPanel activeWindow;
    /// <summary>
    /// Identifies what the open window shows: a DocKey for a document scene, or a BuildLinkKey
    /// result for a link scene. It is compared with the active document's key before selecting,
    /// filtering or rebuilding.
    /// </summary>
    private static string sceneKey;
    /// <summary>
    /// Revit main window handle. Post wakes it with WM_NULL, and it is the owner of the floating
    /// pick toolbar.
    /// </summary>
    private static nint mainWindowHandle;
    /// <summary>
    /// Null until the light setting is first read or set. Afterwards it caches the value, so the
    /// file is not read again.
    /// </summary>
    private static bool? lightSetting;
    /// <summary>
    /// Newest non-null UIApplication seen by Initialize. TryReuseWindow needs it to rebuild a stale
    /// scene.
    /// </summary>
    private static UIApplication uiApplication;

    /// <summary>
    /// Win32 calls used to restore, focus and wake the Revit and viewer windows.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// Persisted light-mode flag. The getter reads LightFile lazily, and the flag is true only when
    /// the trimmed file text equals Resources.Strings.W(). A missing or unreadable file gives
    /// false, and that false is cached too.
    /// </summary>
    public static bool Light
        {
        get
        {
            if (!lightSetting.HasValue)
                {
                try
                {
                    lightSetting = File.Exists(LightFile)
                        && File.ReadAllText(LightFile).Trim() == Resources.Strings.W();
                }
                catch
                {
                    lightSetting = false;
                }
            }
            return lightSetting.Value;
        }
        set
        {
            // The cached value changes even when writing fails, so the new setting holds for the
            // rest of the process either way.
            lightSetting = value;
            try
            {
                // Creates the cache folder first, because WriteAllText fails when the folder does
                // not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(LightFile));
                File.WriteAllText(LightFile, value ? Resources.Strings.W() : Resources.Strings.v());
            }
            catch
            { }
        }
    }
    /// <summary>
    /// Kept in GeometryCache.CacheDir beside the geometry cache files.
    /// </summary>
    private static string LightFile => Path.Combine(
        GeometryCache.CacheDir, Resources.Strings.ClK());

    public static bool HasRevit => true;
    /// <summary>
    /// Keeps the newest non-null UIApplication on every call, but does the remaining setup only
    /// once. That setup captures the current thread's dispatcher, the main window handle, the queue
    /// and external event, and the DocumentChanged hook. With a null uiapp on the first call, the
    /// handle and hook steps fail inside their try blocks. The external event still gets created,
    /// so later calls do not retry them.
    /// </summary>
    public static void Initialize(UIApplication uiapp)
        {
        if (uiapp != null)
            uiApplication = uiapp;
        if (externalEvent != null) return;
        dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        try { mainWindowHandle = uiapp.MainWindowHandle; } catch { }
        eventQueue = new SceneManager.ExternalEventQueue();
        externalEvent = QUANOVIO.Shared.SafeEvent.Create(eventQueue);
        try { uiapp.Application.DocumentChanged += OnDocumentChanged; } catch { }
    }
    /// <summary>
    /// First drops the edited document's freshness mark when its geometry may have changed, even
    /// when no viewer is open. Then, only while a window is open with tracked records and the edit
    /// is in the scene document, it queues modified and added ids for GetChangedMatches. Deleted
    /// ids are not queued. Every failure is swallowed, so the Revit event handler never throws.
    /// </summary>
    private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
        try
        {
            try
            {
                var doc = e.GetDocument();
                if (doc != null && HasGeometryChanged(doc, e))
                {
                    lock (freshDocs)
                    {
                        freshDocs.Remove(QUANOVIO.Shared.DocKey.For(doc));
                    }
                }
            }
            catch
            { }
            // Exits cheaply before the id lists are read when nothing is tracking changes.
            if (Window == null || trackedRecords.Count == 0)
                return;
            var document = e.GetDocument();
            if (document == null
                || QUANOVIO.Shared.DocKey.For(document) != sceneKey)
                return;
            foreach (var id in e.GetModifiedElementIds())
                pendingChanges.Add(QUANOVIO.IssueRecord
                    .Utils.ElementIdHelper.GetValue(id));
            foreach (var id in e.GetAddedElementIds())
                pendingChanges.Add(QUANOVIO.IssueRecord
                    .Utils.ElementIdHelper.GetValue(id));
        }
        catch { }
    }
    /// <summary>
    /// Returns the model-space box (null view) as {minX, minY, minZ, maxX, maxY, maxZ}. Returns
    /// null for a null element, an element without a box, or any API error.
    /// </summary>
    private static double[] GetBounds(Element element)
        {
        try
        {
            var bb = element?.get_BoundingBox(null);
            if (bb == null) return null;
            return new[] { bb.Min.X, bb.Min.Y, bb.Min.Z,
                bb.Max.X, bb.Max.Y, bb.Max.Z };
        }
        catch { return null; }
    }
    /// <summary>
    /// Decides whether an edit can alter exported geometry and leans towards true. Without a
    /// snapshot for this document, any deletion or any modified exportable element counts as a
    /// change, and an exception also returns true. Added elements count when they are exportable,
    /// not views, and have a box. Modified elements are compared with their snapshot bounds.
    /// </summary>
    private static bool HasGeometryChanged(Document doc, DocumentChangedEventArgs e)
        {
        try
        {
            Dictionary<long, double[]> snap;
            lock (freshDocs)
            {
                snap = string.Equals(snapshotDocKey,
                    QUANOVIO.Shared.DocKey.For(doc),
                    StringComparison.OrdinalIgnoreCase) ? boundsSnapshot : null;
            }
            // A deletion counts only when the element was in the snapshot, or when no snapshot
            // exists to check against.
            foreach (var id in e.GetDeletedElementIds())
            {
                if (snap == null) return true;
                if (snap.ContainsKey(QUANOVIO.IssueRecord
                    .Utils.ElementIdHelper.GetValue(id))) return true;
            }
            // Keeps only elements the geometry export would include. Views and non-exportable
            // elements yield null and are ignored below.
            Func<ElementId, Element> one = (ElementId id) =>
            {
                try
                {
                    var el = doc.GetElement(id);
                    return (el == null || el is View || !GeometryCache.IsExportable(el))
                        ? null : el;
                }
                catch { return null; }
            };
            foreach (var id in e.GetAddedElementIds())
            {
                var el = one(id);
                if (el != null && GetBounds(el) != null) return true;
            }
            foreach (var id in e.GetModifiedElementIds())
            {
                var el = one(id);
                if (el == null) continue;
                // Without a snapshot, any modified exportable element is treated as a change.
                if (snap == null) return true;
                var current = GetBounds(el);
                double[] recorded;
                if (!snap.TryGetValue(QUANOVIO.IssueRecord
                    .Utils.ElementIdHelper.GetValue(id), out recorded))
                {
                    if (current != null) return true;
                    continue;
                }
                // Both boxless means nothing measurable moved.
                if (recorded == null && current == null) continue;
                if (recorded == null || current == null) return true;
                // Each of the six values is checked against the tolerance. For example, a recorded
                // minX of 10.0 against a current 10.002 differs by 0.002 and is ignored. A current
                // 10.004 differs by 0.004, exceeds 0.0032808398950131233 and returns true.
                for (int i = 0; i < 6; i++)
                    if (Math.Abs(recorded[i] - current[i])
                        > 0.0032808398950131233) return true;
            }
            return false;
        }
        catch { return true; }
    }
    /// <summary>
    /// Trusts a cache file when the document carries a freshness mark. Without the mark, it trusts
    /// the file only when the document has no unsaved edits and the source file was not written
    /// after the cache file. Any exception treats the cache as stale.
    /// </summary>
    private static bool IsCacheFresh(Document document, string sourcePath,
        string exportFile)
        {
        try
        {
            lock (freshDocs)
            {
                if (freshDocs.Contains(QUANOVIO.Shared.DocKey.For(document)))
                    return true;
            }
            if (document.IsModified) return false;
            // An empty or missing source path skips the timestamp test, so an unmodified document
            // then counts as fresh.
            if (!string.IsNullOrEmpty(sourcePath)
                && File.Exists(sourcePath)
                && File.GetLastWriteTimeUtc(sourcePath)
                    > File.GetLastWriteTimeUtc(exportFile)) return false;
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Returns true when the open viewer can serve expectedDoc. A window showing another document
    /// is closed and false is returned, so the caller builds a new one. For the same document, the
    /// scene is rebuilt into the existing window only when the freshness mark is gone. A cancelled
    /// or failed rebuild keeps the old scene on screen.
    /// </summary>
    public static bool TryReuseWindow(Document expectedDoc)
        {
        var w = activeWindow;
        if (w == null || !w.IsAlive) return false;
        if (sceneKey != QUANOVIO.Shared.DocKey.For(expectedDoc)) { w.CloseWindow(); activeWindow = null; return false; }
        bool fresh;
        lock (freshDocs) { fresh = freshDocs.Contains(QUANOVIO.Shared.DocKey.For(expectedDoc)); }
        if (!fresh && uiApplication != null)
        {
            try
            {
                var scene = BuildScene(uiApplication, expectedDoc, false, Light);
                if (scene != null) w.LoadScene(scene);
            }
            catch { }
        }
        w.RestoreWindow();
        BringToFront();
        return true;
    }
    /// <summary>
    /// Restores a minimised viewer before focusing it. Does nothing when there is no live window or
    /// it has no native handle yet.
    /// </summary>
    public static void BringToFront()
        {
        try
        {
            BackgroundSettingsPanel w = Window;
            nint hwnd = w == null ? IntPtr.Zero : w.nativeHandle;
            if (hwnd == IntPtr.Zero) return;
            if (IsIconic(hwnd)) ShowWindow(hwnd, 9); // SW_RESTORE
            SetForegroundWindow(hwnd);
        }
        catch { }
    }
    /// <summary>
    /// Launches a new viewer for a document scene and sets sceneKey first. The per-scene file in
    /// CacheDir is named from an FNV-1a hash of sceneKey, formatted with aei(), so the same key
    /// always maps to the same path. hash is a uint because the start value exceeds the int range.
    /// </summary>
    public static void OpenWindow(Document doc, MeshModel scene)
        {
        sceneKey = QUANOVIO.Shared.DocKey.For(doc);
        var hash = 2166136261;
        foreach (var ch in sceneKey ?? Resources.Strings.p()) { hash ^= (uint)ch; hash *= 16777619; }
        var cache = Path.Combine(GeometryCache.CacheDir,
            Resources.Strings.Clk() + hash.ToString(Resources.Strings.aei()) + Resources.Strings.RQ());
        activeWindow = BackgroundSettingsPanel.Launch(doc.Title, scene, KindLookup.Load(), cache);
        BringToFront();
    }
    /// <summary>
    /// Null once the window has died, so callers can write Window?. without checking IsAlive.
    /// </summary>
    public static BackgroundSettingsPanel Window
        => activeWindow != null && activeWindow.IsAlive ? activeWindow : null;
    /// <summary>
    /// Lists name/value pairs for one viewer item: instance parameters first, then its type's
    /// parameters under a localized prefix. Returns an empty list when the scene is not
    /// CurrentScene, because sceneDocuments only lines up with the current scene. It is also empty
    /// when the index, part, document or element cannot be resolved.
    /// </summary>
    public static List<KeyValuePair<string, string>> GetElementParameters(
        MeshModel scene, int sceneIndex)
        {
        var dd = new List<KeyValuePair<string, string>>();
        try
        {
            if (scene != CurrentScene || sceneIndex < 0
                || sceneIndex >= scene.Bounds.Count) return dd;
            var ic = scene.Bounds[sceneIndex];
            if (ic.PartIndex >= sceneDocuments.Count) return dd;
            var doc = sceneDocuments[ic.PartIndex];
            // FirstKey is the element id inside the document of that item's part.
            var el = doc?.GetElement(QUANOVIO.IssueRecord
                .Utils.ElementIdHelper.Create(ic.FirstKey));
            if (el == null) return dd;
            CollectParameters(el, Resources.Strings.p(), ref dd);
            var ty = doc.GetElement(el.GetTypeId());
            if (ty != null)
                CollectParameters(ty,
                    QUANOVIO.Shared.Lang.T(
                        Resources.Strings.ClL(),
                        Resources.Strings.Cll()), ref dd);
        }
        catch { }
        return dd;
    }
    /// <summary>
    /// The last scene built by either builder, replaced together with sceneDocuments.
    /// </summary>
    public static MeshModel CurrentScene { get; private set; }
    /// <summary>
    /// Shows doc in the viewer, reusing or refreshing an open window when possible. Returns false
    /// when BuildScene returns null (cancelled or failed). Also returns false, after a message to
    /// the user, when the scene has no items.
    /// </summary>
    public static bool ShowForDocument(UIApplication uiapp, Document doc)
        {
        Initialize(uiapp);
        if (TryReuseWindow(doc)) return true;
        var scene = BuildScene(uiapp, doc, false, Light);
        if (scene == null) return false;
        if (scene.Bounds.Count == 0)
        {
            global::QUANOVIO.Shared.Msg.Show(
                QUANOVIO.Shared.Lang.T(
                    Resources.Strings.ClM(),
                    Resources.Strings.Clm()),
                Resources.Strings.FL());
            return false;
        }
        OpenWindow(doc, scene);
        return true;
    }
    /// <summary>
    /// Opens the viewer for the active document and then highlights the picks. Nothing happens
    /// without an active document or when the viewer could not be shown.
    /// </summary>
    public static void ShowResources(UIApplication uiapp,
        List<ResourceInfo> blockingPicks)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null) return;
        if (!ShowForDocument(uiapp, doc)) return;
        Window?.ApplyMatches(blockingPicks);
    }
    /// <summary>
    /// Returns null after showing the matching items. Otherwise it returns a localized message
    /// saying why nothing is shown.
    /// </summary>
    public static string FindElement(UIApplication uiapp,
        string expectedFile, long uniqueId)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.abS(),
                Resources.Strings.abs());
        if (!ShowForDocument(uiapp, doc))
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClN(),
                Resources.Strings.Cln());
        return FindInScene(CurrentScene, expectedFile, uniqueId,
            QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClO(),
                Resources.Strings.Clo()));
    }
    /// <summary>
    /// An item matches when its element id equals uniqueId and its part's source file equals
    /// expectedFile. The file can match either as a full lower-cased path or by file name without
    /// extension. For example, expected C:\A\B.rvt matches a part from D:\X\b.rvt by name "b". A
    /// path that fails to parse leaves that canonical form null, which switches that comparison
    /// off.
    /// </summary>
    private static string FindInScene(MeshModel scene, string expectedFile,
        long uniqueId, string noMatchSuffix)
        {
        if (scene == null)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClN(),
                Resources.Strings.Cln());
        string exactCanon = null, nameCanon = null;
        try { exactCanon = Path.GetFullPath(expectedFile).ToLowerInvariant(); } catch { }
        try { nameCanon = Path.GetFileNameWithoutExtension(expectedFile).ToLowerInvariant(); } catch { }
        var matches = new List<int>();
        for (int i = 0; i < scene.Bounds.Count; i++)
        {
            var ic = scene.Bounds[i];
            if (ic.FirstKey != uniqueId) continue;
            var band = scene.Sources[ic.PartIndex];
            string fcanon = null, fname = null;
            try { fcanon = Path.GetFullPath(band.Code ?? Resources.Strings.p()).ToLowerInvariant(); } catch { }
            // Falls back to the part title when the part has no source path.
            try { fname = Path.GetFileNameWithoutExtension(band.Code ?? band.Title ?? Resources.Strings.p()).ToLowerInvariant(); } catch { }
            if ((exactCanon != null && fcanon == exactCanon)
                || (nameCanon != null && fname == nameCanon))
                matches.Add(i);
        }
        // The localized message names the file and the id, and appends the caller's suffix.
        if (matches.Count == 0)
        {
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClP()
                + Path.GetFileName(expectedFile)
                + Resources.Strings.om()
                + uniqueId
                + Resources.Strings.Clp()
                + noMatchSuffix
                + Resources.Strings.aiV(),
                Resources.Strings.ClQ()
                + Path.GetFileName(expectedFile)
                + Resources.Strings.om()
                + uniqueId
                + Resources.Strings.Clq()
                + noMatchSuffix
                + Resources.Strings.aiV());
        }
        // Focus moves to the viewer only when something matched.
        BringToFront();
        Window?.ShowItems(matches);
        return null;
    }
    /// <summary>
    /// Builds a key for a set of link files that ignores order, duplicates and path spelling. Paths
    /// are made absolute and lower-cased, then deduplicated and sorted ordinally. An FNV-1a hash
    /// runs over their joined text, and the unique count is appended. For example, [b.rvt, A.RVT,
    /// a.rvt] and [a.rvt, b.rvt] in one folder give the same hash and a count of 2.
    /// </summary>
    private static string BuildLinkKey(IEnumerable<string> linkFiles)
        {
        var unique = linkFiles
            .Where(f => !string.IsNullOrEmpty(f))
            .Select(NormalizePath)
            .Distinct()
            .OrderBy(
                x => x,
                StringComparer.Ordinal)
            .ToList();
        var hash = 2166136261;
        var hashText = string.Join(Resources.Strings.gS(), unique);
        for (int i = 0; i < hashText.Length; i++)
        {
            char ch = hashText[i];
            hash ^= ch;
            hash *= 16777619;
        }
        int count = unique.Count;
        return Resources.Strings.ClR()
            + hash.ToString(Resources.Strings.aei())
            + Resources.Strings.cE()
            + count.ToString();
    }
    /// <summary>
    /// Lower-cases the path even when GetFullPath rejects it, so every input still yields a
    /// comparable string.
    /// </summary>
    private static string NormalizePath(string path)
        {
        try { return Path.GetFullPath(path).ToLowerInvariant(); }
        catch { return path.ToLowerInvariant(); }
    }
    /// <summary>
    /// Shows a viewer for link files on disk rather than for the active document. A set equal to
    /// the open window's (same BuildLinkKey) only restores that window. Returns false with a
    /// message when no listed file exists or nothing exportable was built. Returns false without a
    /// message when building was cancelled.
    /// </summary>
    public static bool ShowForLinks(UIApplication uiapp, List<string> linkFiles)
        {
        Initialize(uiapp);
        // Drops empty or missing paths and case-insensitive duplicates before the key is computed.
        linkFiles = linkFiles
            .Where(f => !string.IsNullOrEmpty(f) && File.Exists(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (linkFiles.Count == 0)
        {
            global::QUANOVIO.Shared.Msg.Show(QUANOVIO.Shared.Lang.T(
                Resources.Strings.Clr(), Resources.Strings.ClS()), Resources.Strings.FL());
            return false;
        }
        var key = BuildLinkKey(linkFiles);
        if (activeWindow != null && activeWindow.IsAlive && sceneKey == key)
        {
            activeWindow.RestoreWindow(); BringToFront(); return true;
        }
        // Any other window is closed before building, so a failed build leaves no viewer open.
        if (activeWindow != null && activeWindow.IsAlive) { activeWindow.CloseWindow(); activeWindow = null; }
        var scene = BuildLinkScene(uiapp, linkFiles);
        if (scene == null) return false;
        if (scene.Bounds.Count == 0)
        {
            QUANOVIO.Shared.Msg.Show(QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClM(), Resources.Strings.Clm()), Resources.Strings.FL());
            return false;
        }
        // sceneKey becomes the link key only after a non-empty scene exists. The active-document
        // checks elsewhere compare against this key.
        sceneKey = key;
        var hash = 2166136261; // FNV-1a
        foreach (var ch in key) { hash ^= (uint)ch; hash *= 16777619; }
        var cache = Path.Combine(GeometryCache.CacheDir,
            Resources.Strings.Clk() + hash.ToString(Resources.Strings.aei()) + Resources.Strings.RQ());
        // A single file uses its name without extension as the title. Several files use a
        // localized title with the count.
        string sceneTitle = linkFiles.Count == 1
            ? System.IO.Path.GetFileNameWithoutExtension(linkFiles[0])
            : QUANOVIO.Shared.Lang.T(Resources.Strings.Cls()
                + linkFiles.Count
                + Resources.Strings.Tb(), Resources.Strings.ClT()
                + linkFiles.Count
                + Resources.Strings.aQT());
        activeWindow = BackgroundSettingsPanel.Launch(sceneTitle, scene, KindLookup.Load(), cache);
        BringToFront();
        return true;
    }
    /// <summary>
    /// Handles each link file in order. It reuses the file's cache unless the open copy has unsaved
    /// edits; otherwise it collects from the open document. As a last resort it collects from a
    /// temporary copy opened quietly. A file that fails to copy or open is reported and skipped. A
    /// pause cancel or a failed collection returns null for the whole scene. Bands and documents
    /// are appended in step, and the document is null when the file was not open.
    /// </summary>
    private static MeshModel BuildLinkScene(UIApplication app,
        List<string> linkFiles)
        {
        string ver = app.Application.VersionNumber;
        bool light = Light;
        var bands = new List<KeyValuePair<PartInfo,
            KeyValuePair<MeshFile, double[]>>>();
        var docs = new List<Document>();
        // Both scopes are disposed on every exit, including the early returns inside the loop.
        using (var prog = QUANOVIO.Shared.OpenQuiet.Scope())
        using (var pw = global::CheckBoxSelection.ProgressWindow.Create(
            Resources.Strings.FL(), true, null, false))
        {
            for (int i = 0; i < linkFiles.Count; i++)
            {
                // WaitWhilePaused returning false ends the build with null.
                if (!pw.WaitWhilePaused()) return null;
                var link = linkFiles[i];
                var linkName = System.IO.Path.GetFileName(link);
                var pfx = Resources.Strings.r()
                    + (i + 1)
                    + Resources.Strings.aGN()
                    + linkFiles.Count
                    + Resources.Strings.XQ()
                    + linkName;
                var doc = global::App.Failures.DocumentLocator.FindOpenDocument(app, link);
                // Uses the same non-host cache path that BuildScene uses for links, so either
                // builder can reuse what the other wrote.
                var cachePath = GeometryCache.BuildCachePath(link, ver, false,
                    light);
                MeshFile glb = null;
                var docModified = false;
                try { docModified = doc != null && doc.IsModified; }
                catch { } // defensive: doc possibly invalidated
                // A link cache is used without a timestamp test. It is skipped only when the open
                // document has unsaved edits; a file that is not open counts as unmodified.
                if (!docModified && System.IO.File.Exists(cachePath))
                {
                    glb = MeshFile.rmj(cachePath);
                }
                if (glb == null && doc != null)
                {
                    glb = GeometryCache.CollectGeometry(doc, pw,
                        pfx + QUANOVIO.Shared.Lang.T(
                            Resources.Strings.Clt(),
                            Resources.Strings.ClU()), light);
                    if (glb == null) return null;
                    // Geometry from unsaved edits is not written, so the cache keeps matching the
                    // saved file.
                    if (!docModified)
                    {
                        try { glb.A(cachePath); }
                        catch { }
                    }
                }
                // Reaching this point means the file is not open in Revit and had no usable cache.
                if (glb == null)
                {
                    // A new GUID-named folder per file keeps copies apart. It is removed in
                    // finally.
                    var tmpDir = Path.Combine(
                        Path.GetTempPath(),
                        Resources.Strings.Clu(),
                        Guid.NewGuid().ToString(Resources.Strings.Rp()));
                    Document linkDoc = null;
                    try
                    {
                        pw.ReportProgress(pfx + QUANOVIO.Shared.Lang.T(
                            Resources.Strings.ClV(),
                            Resources.Strings.Clv()), i, linkFiles.Count, null);
                        Directory.CreateDirectory(tmpDir);
                        var copy = Path.Combine(tmpDir, linkName);
                        // Only this overwritten copy is marked and opened, never the original
                        // file. Its attributes are reset to Normal first.
                        File.Copy(link, copy, true);
                        try
                        {
                            File.SetAttributes(copy, FileAttributes.Normal);
                        }
                        catch { }
                        CompareEngine.MarkReferencesTransmitted(copy);
                        pw.ReportProgress(pfx + QUANOVIO.Shared.Lang.T(
                            Resources.Strings.aMB(),
                            Resources.Strings.aMb()), i, linkFiles.Count, null);
                        if (!pw.WaitWhilePaused()) return null;
                        linkDoc = CompareEngine.OpenDocumentQuietly(app.Application, copy);
                        glb = GeometryCache.CollectGeometry(linkDoc, pw,
                            pfx + QUANOVIO.Shared.Lang.T(
                                Resources.Strings.Clt(),
                                Resources.Strings.ClU()), light);
                        // Returning here still runs finally, so the opened copy is closed and the
                        // folder removed.
                        if (glb == null) return null;
                        try
                        {
                            glb.A(cachePath);
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        QUANOVIO.Shared.Msg.Show(
                            QUANOVIO.Shared.Lang.T(
                                linkName
                                + Resources.Strings.ClW(),
                                Resources.Strings.Clw()
                                + linkName
                                + Resources.Strings.ClX())
                            + ex.Message,
                            Resources.Strings.FL());
                        // Skips the link entirely: no band and no document entry are added, so the
                        // two lists stay aligned.
                        continue;
                    }
                    finally
                    {
                        if (linkDoc != null)
                        {
                            // The temporary copy is closed without saving.
                            try { linkDoc.Close(false); } catch { }
                        }
                        try
                        {
                            if (Directory.Exists(tmpDir))
                                Directory.Delete(tmpDir, true);
                        }
                        catch { }
                    }
                }
                // Each link file gets a negative Timestamp from -2 downwards: the first file gets
                // -2, the second -3. These never equal the -1 that FindByKeys uses for host items.
                bands.Add(MakeBand(new PartInfo
                {
                    Title = linkName,
                    Code = link,
                    IsHidden = false,
                    Timestamp = -(i + 2)
                }, glb, null));
                docs.Add(doc);
            }
            // Every file was skipped, so there is no scene.
            if (bands.Count == 0) return null;
            pw.ReportProgress(QUANOVIO.Shared.Lang.T(
                Resources.Strings.Clx(),
                Resources.Strings.ClY()), -1, -1, null);
            var scene = MeshModel.Build(bands);
            // IsValid carries the light flag the geometry was collected with.
            scene.IsValid = light;
            CurrentScene = scene;
            // Replaced together with CurrentScene, so part indexes into sceneDocuments match the
            // new scene.
            sceneDocuments = docs;
            string ld = light
                ? QUANOVIO.Shared.Lang.T(
                    Resources.Strings.Cly(),
                    Resources.Strings.ClZ()) : Resources.Strings.p();
            // Title parts: an optional light marker, then band, item and triangle counts formatted
            // with zJ().
            scene.Name = ld + QUANOVIO.Shared.Lang.T(
                Resources.Strings.Cls()
                + bands.Count
                + Resources.Strings.aMR()
                + scene.Bounds.Count.ToString(Resources.Strings.zJ())
                + Resources.Strings.CLr()
                + scene.TriangleCount.ToString(Resources.Strings.zJ())
                + Resources.Strings.Tb(),
                Resources.Strings.ClT()
                + bands.Count
                + Resources.Strings.aaH()
                + scene.Bounds.Count.ToString(Resources.Strings.zJ())
                + Resources.Strings.Clz()
                + scene.TriangleCount.ToString(Resources.Strings.zJ())
                + Resources.Strings.CMA());
            return scene;
        }
    }
    /// <summary>
    /// Picks are applied only after ShowForLinks succeeded, to the window it opened or restored.
    /// </summary>
    public static void ShowResourcesForLinks(UIApplication uiapp,
        List<ResourceInfo> blockingPicks, List<string> linkFiles)
        {
        if (!ShowForLinks(uiapp, linkFiles)) return;
        Window?.ApplyMatches(blockingPicks);
    }
    /// <summary>
    /// Same contract as FindElement: null on success, otherwise a message. A link-specific suffix
    /// is used when nothing matched.
    /// </summary>
    public static string FindElementInLinks(UIApplication uiapp,
        List<string> linkFiles, string expectedFile, long uniqueId)
        {
        if (!ShowForLinks(uiapp, linkFiles))
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClN(),
                Resources.Strings.Cln());
        return FindInScene(CurrentScene, expectedFile, uniqueId,
            QUANOVIO.Shared.Lang.T(
                Resources.Strings.CMa(),
                Resources.Strings.CMB()));
    }
    /// <summary>
    /// Keys are (link instance id, element id) pairs, with -1 standing for the host document. Each
    /// scene item's key is built the same way: -1 for the hidden host part, otherwise the part's
    /// Timestamp, joined to FirstKey by gS(). For example, (-1, 345) matches host element 345, and
    /// (12, 345) matches element 345 in the link whose Timestamp is 12. Returns null after showing
    /// the matches.
    /// </summary>
    public static string FindByKeys(UIApplication uiapp,
        List<KeyValuePair<long, long>> keys)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.abS(),
                Resources.Strings.abs());
        if (!ShowForDocument(uiapp, doc))
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClN(),
                Resources.Strings.Cln());
        var scene = CurrentScene;
        if (scene == null)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.ClN(),
                Resources.Strings.Cln());
        var wanted = new HashSet<string>(keys.Select(
            pair => pair.Key.ToString() + Resources.Strings.gS() + pair.Value.ToString()));
        var matches = new List<int>();
        for (int i = 0; i < scene.Bounds.Count; i++)
        {
            var ic = scene.Bounds[i];
            var band = scene.Sources[ic.PartIndex];
            string key = (band.IsHidden ? -1L : band.Timestamp).ToString()
                + Resources.Strings.gS() + ic.FirstKey.ToString();
            if (wanted.Contains(key))
                matches.Add(i);
        }
        // The viewer is brought forward even when nothing matched.
        BringToFront();
        if (matches.Count == 0)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.CMb(),
                Resources.Strings.CMC());
        Window?.ShowItems(matches);
        return null;
    }
    /// <summary>
    /// PPA BOX: puts the host elements of the pairs (link instance id -1) and the ID PLUS dummies of
    /// the linked ones (marked file title|element id) into the "PPA BOX" selection filter, shown pink
    /// in the active view as ID+'s object filter is. A null return means success.
    /// </summary>
    public static string SetPpaBoxFilterForView(UIApplication uiapp,
        List<KeyValuePair<long, long>> keys)
        {
        // The dummies are DirectShapes tagged with the ID+ application id. They are gathered once
        // and then searched for each linked pair.
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.abS(),
                Resources.Strings.abs());
        var dummies = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(d => d.ApplicationId == QUANOVIO.IdPlus.IdPlusHandler.AppId).ToList();
        var ids = new List<ElementId>();
        foreach (var pair in keys)
        {
            // A host pair uses the element directly, as long as it still exists.
            if (pair.Key == -1L)
            {
                var element = doc.GetElement(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(pair.Value));
                if (element != null) ids.Add(element.Id);
            }
            else
            {
                var link = doc.GetElement(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(pair.Key)) as RevitLinkInstance;
                // A linked pair is found through dummies whose ApplicationDataId is the link
                // document's title, a '|' and the element id.
                string mark = link?.GetLinkDocument()?.Title + "|" + pair.Value;
                ids.AddRange(dummies.Where(d => d.ApplicationDataId == mark).Select(d => d.Id));
            }
        }
        if (ids.Count == 0)
            return QUANOVIO.Shared.Lang.T(
                Resources.Strings.CMb(),
                Resources.Strings.CMC());
        // Duplicates are removed because several pairs can resolve to the same element.
        QUANOVIO.IdPlus.IdPlusHandler.SetPinkFilter(doc, doc.ActiveView, "PPA BOX", ids.Distinct().ToList());
        return null;
    }
    /// <summary>
    /// Turns linked viewer items into ID+ matches and runs the ID+ handler to create dummy
    /// DirectShapes for them. Returns the ids of the dummies that exist afterwards. Hidden (host)
    /// parts and items with empty bounds (MaxX below MinX) are skipped. Bounds are moved from scene
    /// coordinates back to model coordinates by adding the scene origin.
    /// </summary>
    private static List<ElementId> CreateDummies(UIApplication uiapp,
        Document doc, MeshModel scene, IEnumerable<int> sceneIndices,
        out int dummyCount)
        {
        dummyCount = 0;
        var matches = new List<QUANOVIO.IdPlus.IdMatch>();
        foreach (var idx in sceneIndices)
        {
            var ic = scene.Bounds[idx];
            var band = scene.Sources[ic.PartIndex];
            if (band.IsHidden || ic.MaxX < ic.MinX) continue;
            matches.Add(new QUANOVIO.IdPlus.IdMatch
            {
                SearchId = ic.FirstKey,
                FileName = band.Title,
                IsCurrentFile = false,
                FromViewer = true,
                LinkInstanceId = QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(band.Timestamp),
                FoundElementId = QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(ic.FirstKey),
                CategoryName = ic.Name,
                ElementName = ic.Description,
                HostMin = new XYZ(ic.MinX + scene.OriginX, ic.MinY + scene.OriginY, ic.MinZ + scene.OriginZ),
                HostMax = new XYZ(ic.MaxX + scene.OriginX, ic.MaxY + scene.OriginY, ic.MaxZ + scene.OriginZ)
            });
        }
        if (matches.Count == 0) return new List<ElementId>();
        var docKey = QUANOVIO.Shared.DocKey.For(doc);
        var idWindow = QUANOVIO.IdPlus.IdPlusCommand.OpenWindow;
        List<QUANOVIO.IdPlus.IdMatch> selected;
        // With the ID+ window open, its MergeMatches decides which entries are used. Otherwise the
        // stored list for this document is searched. A match is added there only when no entry has
        // the same search id, file name and link instance, so an existing entry, and any dummy it
        // already has, is reused.
        if (idWindow != null)
        {
            selected = idWindow.MergeMatches(docKey, matches);
        }
        else
        {
            var stored = QUANOVIO.IdPlus.IdPlusStore.For(docKey);
            selected = new List<QUANOVIO.IdPlus.IdMatch>();
            foreach (var match in matches)
            {
                var existing = stored.FirstOrDefault(m => m.SearchId == match.SearchId
                    && m.FileName == match.FileName
                    && m.LinkInstanceId == match.LinkInstanceId);
                if (existing == null)
                {
                    stored.Add(match);
                    existing = match;
                }
                selected.Add(existing);
            }
        }
        int created = 0;
        // created is set only through OnDummiesCreated. If the handler does not call back during
        // Execute, dummyCount stays 0.
        new QUANOVIO.IdPlus.IdPlusHandler
        {
            Action = QUANOVIO.IdPlus.IdPlusAction.CreateDummies,
            SelectedItems = selected,
            OnDummiesCreated = (count, total) => created = count
        }.Execute(uiapp);
        dummyCount = created;
        // Only matches whose dummy still resolves in the document are returned, each id once.
        return selected
            .Where(m => m.HasDummy && doc.GetElement(m.DummyId) != null)
            .Select(m => m.DummyId)
            .Distinct()
            .ToList();
    }
    /// <summary>
    /// Runs the catalog command found under GO(). A missing command or any failure is ignored.
    /// </summary>
    public static void RunFavoriteCommand()
        {
        try
        {
            QUANOVIO.Favorites.CommandCatalog.Find(Resources.Strings.GO())?.Run();
        }
        catch { }
    }
    /// <summary>
    /// Returns the trimmed, lower-cased name, treating null as p(). When the name ends with agL(),
    /// the last four characters are cut off.
    /// </summary>
    private static string NormalizeName(string name)
        {
        name = (name ?? Resources.Strings.p()).Trim().ToLowerInvariant();
        if (!name.EndsWith(Resources.Strings.agL())) return name;
        return name.Substring(0, name.Length - 4);
    }
    /// <summary>
    /// Queues an action to run later in a Revit API context. The enqueue and the raise are
    /// marshalled onto the dispatcher captured by Initialize. Afterwards, a WM_NULL posted to
    /// Revit's main window nudges its message loop so the external event is picked up. Before
    /// Initialize this returns at once, and callers never get a result back.
    /// </summary>
    public static void Post(Action<UIApplication> action)
        {
        var current = dispatcher;
        if (current == null || eventQueue == null) return;
        try
        {
            current.BeginInvoke(new Action(() =>
            {
                // Uses the same lock that Execute holds while dequeuing.
                lock (eventQueue.Actions)
                {
                    eventQueue.Actions.Enqueue(action);
                }
                QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
                try
                {
                    if (mainWindowHandle != IntPtr.Zero)
                        PostMessage(mainWindowHandle, 0, IntPtr.Zero, IntPtr.Zero); // WM_NULL
                }
                catch { }
            }));
        }
        catch { }
    }
    /// <summary>
    /// Builds the scene for doc and every link LinkTree.Collect returns. Host geometry comes from a
    /// fresh cache or is collected; link geometry comes from any existing cache or is collected;
    /// then MeshModel.Build combines them. force skips the host cache, and light selects the light
    /// variant of every cache path and collection. Returns null on cancel or a failed collection,
    /// leaving CurrentScene unchanged. Otherwise it marks doc fresh, may retake the bounds
    /// snapshot, and replaces CurrentScene and sceneDocuments.
    /// </summary>
    public static MeshModel BuildScene(UIApplication uiapp, Document doc,
        bool force, bool light)
        {
        // The change tracker is hooked here too, so edits made before the viewer first opens
        // drop the freshness mark set below.
        Initialize(uiapp);
        string ver = uiapp.Application.VersionNumber;
        var bands = new List<KeyValuePair<PartInfo,
            KeyValuePair<MeshFile, double[]>>>();
        var hitCount = 0;
        var builtCount = 0;
        using (var pw = global::CheckBoxSelection.ProgressWindow.Create(
            Resources.Strings.FL(), true, null, false))
        {
            string hostPath = null;
            try { hostPath = doc.PathName; } catch { }
            // A document without a path has no host cache and is always collected.
            var hostCache = string.IsNullOrEmpty(hostPath)
                ? null : GeometryCache.BuildCachePath(hostPath, ver, true, light);
            var links = QUANOVIO.Shared.LinkTree.Collect(doc, null);
            // Step count for the progress text: one for the host plus one per link.
            int total = 1 + links.Count;
            MeshFile hostMesh = null;
            bool markedLight;
            lock (freshDocs)
            {
                // A mark made in the other light mode does not vouch for this mode's cache, so it
                // is removed before the freshness test.
                if (freshModes.TryGetValue(QUANOVIO.Shared.DocKey.For(doc), out markedLight) && markedLight != light)
                    freshDocs.Remove(QUANOVIO.Shared.DocKey.For(doc));
            }
            if (!force && hostCache != null && File.Exists(hostCache)
                && IsCacheFresh(doc, hostPath, hostCache))
            {
                // A cache that fails to load falls through to collection, as if it were absent.
                hostMesh = MeshFile.rmj(hostCache);
                if (hostMesh != null) hitCount++;
            }
            if (hostMesh == null)
            {
                hostMesh = GeometryCache.CollectGeometry(doc, pw,
                    QUANOVIO.Shared.Lang.T(
                        Resources.Strings.CMc() + total + Resources.Strings.XQ()
                        + doc.Title + Resources.Strings.Clt(),
                        Resources.Strings.CMc() + total + Resources.Strings.XQ()
                        + doc.Title + Resources.Strings.ClU()),
                    light);
                // Null means the collection was cancelled or failed.
                if (hostMesh == null) return null;
                builtCount++;
                if (hostCache != null)
                {
                    // Geometry built from unsaved changes is not written, and an older file is
                    // removed so it cannot be read as fresh in this session.
                    try { if (doc.IsModified) File.Delete(hostCache); else hostMesh.A(hostCache); }
                    catch { }
                }
            }
            // The document is marked fresh whether its mesh came from the cache or from
            // collection. OnDocumentChanged removes the mark on the next geometry edit.
            lock (freshDocs)
            {
                freshDocs.Add(QUANOVIO.Shared.DocKey.For(doc));
                freshModes[QUANOVIO.Shared.DocKey.For(doc)] = light;
            }
            bool takeSnapshot;
            lock (freshDocs)
            {
                // The snapshot is retaken after a collection in this call, or when it belongs to
                // another document. A pure cache hit for the same document keeps the old snapshot.
                takeSnapshot = builtCount > 0 || !string.Equals(snapshotDocKey,
                    QUANOVIO.Shared.DocKey.For(doc), StringComparison.OrdinalIgnoreCase);
            }
            if (takeSnapshot)
            {
                try
                {
                    var bounds = new Dictionary<long, double[]>();
                    using (var collector = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .WhereElementIsViewIndependent())
                    {
                        // Uses the same exportability test as HasGeometryChanged, so the
                        // comparison covers the same elements.
                        foreach (Element el in collector)
                        {
                            if (GeometryCache.IsExportable(el))
                                bounds[QUANOVIO.IssueRecord.Utils.ElementIdHelper
                                    .GetValue(el.Id)] = GetBounds(el);
                        }
                    }
                    // Published under the lock together with its document key, so a reader never
                    // pairs the snapshot with the wrong document.
                    lock (freshDocs)
                    {
                        boundsSnapshot = bounds;
                        snapshotDocKey = QUANOVIO.Shared.DocKey.For(doc);
                    }
                }
                catch { }
            }
            // The host is the first band, flagged IsHidden and without a transform. Other methods
            // use IsHidden to tell host items from linked ones.
            bands.Add(MakeBand(new PartInfo
            {
                Title = doc.Title,
                Code = hostPath,
                IsHidden = true
            }, hostMesh, null));
            var docs = new List<Document> { doc };
            // linkKeys is read by position below, so it lines up with links.
            var linkKeys = QUANOVIO.FindInterfer.Events.InterferRunHandler.BuildLinkKeys(links);
            // A link file placed several times is loaded or collected once and shared. Each
            // instance still gets its own band and its own transform.
            var meshByPath = new Dictionary<string, MeshFile>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < links.Count; i++)
            {
                if (!pw.WaitWhilePaused()) return null;
                var link = links[i];
                // Links without a loaded document or transform are skipped, adding neither a band
                // nor a document.
                if (link.Document == null || link.Transform == null) continue;
                string linkPath = null;
                try { linkPath = link.Document.PathName; } catch { }
                MeshFile linkMesh = null;
                // A link with an empty path is never shared, cached or read from a cache.
                if (string.IsNullOrEmpty(linkPath) || !meshByPath.TryGetValue(linkPath, out linkMesh))
                {
                    string linkCache = string.IsNullOrEmpty(linkPath)
                        ? null : GeometryCache.BuildCachePath(linkPath, ver, false, light);
                    // Progress numbering for links starts at 2, because the host is step 1.
                    var pfx = Resources.Strings.r()
                        + (i + 2)
                        + Resources.Strings.aGN()
                        + total
                        + Resources.Strings.XQ()
                        + link.Name;
                    pw.ReportProgress(QUANOVIO.Shared.Lang.T(
                        pfx + Resources.Strings.CMD(),
                        pfx + Resources.Strings.CMd()), i + 2, total, null);
                    // Link caches are read without the freshness test the host cache gets.
                    if (linkCache != null && File.Exists(linkCache))
                    {
                        linkMesh = MeshFile.rmj(linkCache);
                        if (linkMesh != null) hitCount++;
                    }
                    if (linkMesh == null)
                    {
                        linkMesh = GeometryCache.CollectGeometry(link.Document, pw,
                            QUANOVIO.Shared.Lang.T(
                                pfx + Resources.Strings.Clt(),
                                pfx + Resources.Strings.ClU()), light);
                        if (linkMesh == null) return null;
                        builtCount++;
                        if (linkCache != null)
                        {
                            try { linkMesh.A(linkCache); }
                            catch { }
                        }
                    }
                    if (!string.IsNullOrEmpty(linkPath))
                        meshByPath[linkPath] = linkMesh;
                }
                // Timestamp stores the host link instance id, which selection and FindByKeys use
                // to find the link. IsLocked marks nested links, and GetSelectedSceneIndices gives
                // these no lookup key.
                bands.Add(MakeBand(new PartInfo
                {
                    Title = link.Name,
                    Code = linkPath,
                    IsHidden = false,
                    IsLocked = link.IsNested,
                    Timestamp = QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(link.HostInstanceId),
                    Path = linkKeys[i]
                }, linkMesh, GeometryCache.FlattenTransform(link.Transform)));
                docs.Add(link.Document);
            }
            pw.ReportProgress(QUANOVIO.Shared.Lang.T(
                Resources.Strings.Clx(),
                Resources.Strings.ClY()), -1, -1, null);
            var scene = MeshModel.Build(bands);
            scene.IsValid = light;
            CurrentScene = scene;
            sceneDocuments = docs;
            try
            {
                // Level elevations are shifted into scene coordinates and sorted upwards. For
                // example, a level at 30.0 with OriginZ 10.0 is stored at 20.0.
                foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                    scene.Statistics.Add(new KeyValuePair<string, double>(
                        level.Name, level.Elevation - scene.OriginZ));
                scene.Statistics.Sort((x, y) => x.Value.CompareTo(y.Value));
            }
            catch { }
            string ld = light
                ? QUANOVIO.Shared.Lang.T(
                    Resources.Strings.Cly(),
                    Resources.Strings.ClZ()) : Resources.Strings.p();
            // bands.Count - 1 is the number of link bands. A note is appended when any part came
            // from a cache.
            scene.Name = ld + QUANOVIO.Shared.Lang.T(
                Resources.Strings.CME()
                + (bands.Count - 1)
                + Resources.Strings.aMR()
                + scene.Bounds.Count.ToString(Resources.Strings.zJ())
                + Resources.Strings.CLr()
                + scene.TriangleCount.ToString(Resources.Strings.zJ())
                + Resources.Strings.Tb(),
                Resources.Strings.CMe()
                + (bands.Count - 1)
                + Resources.Strings.CMF()
                + scene.Bounds.Count.ToString(Resources.Strings.zJ())
                + Resources.Strings.Clz()
                + scene.TriangleCount.ToString(Resources.Strings.zJ())
                + Resources.Strings.CMA())
                + (hitCount > 0
                    ? QUANOVIO.Shared.Lang.T(
                        Resources.Strings.CMf(),
                        Resources.Strings.CMG()) : Resources.Strings.p());
            return scene;
        }
    }
    /// <summary>
    /// Packs a part, its mesh and an optional flattened transform into the shape MeshModel.Build
    /// takes. The transform is null for the host and for link-scene parts.
    /// </summary>
    private static KeyValuePair<PartInfo, KeyValuePair<MeshFile, double[]>>
        MakeBand(PartInfo band, MeshFile glb, double[] tf)
        => new KeyValuePair<PartInfo, KeyValuePair<MeshFile, double[]>>(band,
               new KeyValuePair<MeshFile, double[]>(glb, tf));
    /// <summary>
    /// Selects viewer items in Revit's active document, which must be the document the viewer
    /// shows. Host items are selected by id. Linked items cannot be selected directly, so with the
    /// paid feature unlocked, ID+ dummies are created and selected in their place. The outcome is
    /// reported through showElements: counts of selected items, dummy-based items, and linked items
    /// that were locked or unmatched.
    /// </summary>
    public static void SelectInRevit(UIApplication uiapp, MeshModel scene,
        List<int> sceneIndices, Action<string> showElements)
        {
        var uidoc = uiapp.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (doc == null || sceneIndices == null) return;
        if (sceneKey != QUANOVIO.Shared.DocKey.For(doc))
        {
            showElements?.Invoke(QUANOVIO.Shared.Lang.T(
                Resources.Strings.CMg(), Resources.Strings.CMH()));
            return;
        }
        var ids = new List<ElementId>();
        var modelPerIdMatches = new List<int>();
        foreach (var sceneIdx in sceneIndices)
        {
            var ic = scene.Bounds[sceneIdx];
            if (scene.Sources[ic.PartIndex].IsHidden)
                ids.Add(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(ic.FirstKey));
            else
                modelPerIdMatches.Add(sceneIdx);
        }
        int perIdFound = 0;
        int perIdAttempted = 0;
        var paid = QUANOVIO.App.Instance != null && QUANOVIO.App.Instance.PaidUnlocked;
        // The locked note only applies when there are linked items to handle.
        bool perIdLocked = modelPerIdMatches.Count > 0 && !paid;
        if (modelPerIdMatches.Count > 0 && paid)
        {
            try
            {
                var perIdIds = CreateDummies(uiapp, doc, scene, modelPerIdMatches, out perIdAttempted);
                perIdFound = perIdIds.Count;
                ids.AddRange(perIdIds);
            }
            catch { }
        }
        // Counts linked items left without a dummy. For example, 5 linked items with 3 dummies
        // found leaves 2.
        int noPerIdValue = Math.Max(0, modelPerIdMatches.Count - perIdFound);
        try
        {
            // The selection is replaced even when ids is empty, which clears it.
            uidoc.Selection.SetElementIds(ids);
            if (ids.Count > 0)
                uidoc.ShowElements(ids);
            else if (noPerIdValue > 0)
                ZoomToBounds(uidoc, scene, sceneIndices);
        }
        catch (Exception ex)
        {
            showElements?.Invoke(
                QUANOVIO.Shared.Lang.T(
                    Resources.Strings.CMh(),
                    Resources.Strings.CMI())
                + ex.Message);
            return;
        }
        showElements?.Invoke(QUANOVIO.Shared.Lang.T(
                Resources.Strings.CMi()
                + ids.Count
                + Resources.Strings.CMJ(),
                Resources.Strings.aoR()
                + ids.Count
                + Resources.Strings.CMj())
            + (perIdFound > 0 ? QUANOVIO.Shared.Lang.T(
                Resources.Strings.aur()
                + perIdFound
                + Resources.Strings.CMK(),
                Resources.Strings.HG()
                + perIdFound
                + Resources.Strings.CMk()) : Resources.Strings.p())
            + (perIdLocked
                ? QUANOVIO.Shared.Lang.T(
                    Resources.Strings.aur()
                    + modelPerIdMatches.Count
                    + Resources.Strings.CMM(),
                    Resources.Strings.HG()
                    + modelPerIdMatches.Count
                    + Resources.Strings.CMm())
                : noPerIdValue > 0
                    ? QUANOVIO.Shared.Lang.T(
                        Resources.Strings.aur()
                        + noPerIdValue
                        + Resources.Strings.CML(),
                        Resources.Strings.HG()
                        + noPerIdValue
                        + Resources.Strings.CMl())
                    : Resources.Strings.p()));
    }
    /// <summary>
    /// Zooms the active view to the union of the items' bounds, with a margin of 1 model unit on
    /// every side. Items with empty bounds are skipped. Returns false when no item has bounds or
    /// the active view has no open UIView. For example, one item from (0,0,0) to (2,3,4) with
    /// origin (100,0,0) zooms to (99,-1,-1) through (103,4,5).
    /// </summary>
    private static bool ZoomToBounds(UIDocument uidoc, MeshModel scene, List<int> sceneIndices)
        {
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        foreach (var idx in sceneIndices)
        {
            var ic = scene.Bounds[idx];
            if (ic.MaxX < ic.MinX) continue;
            xMin = Math.Min(xMin, ic.MinX); yMin = Math.Min(yMin, ic.MinY); zMin = Math.Min(zMin, ic.MinZ);
            xMax = Math.Max(xMax, ic.MaxX); yMax = Math.Max(yMax, ic.MaxY); zMax = Math.Max(zMax, ic.MaxZ);
        }
        if (xMin > xMax) return false;
        UIView view = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
        if (view == null) return false;
        view.ZoomAndCenterRectangle(
            new XYZ(xMin + scene.OriginX - 1, yMin + scene.OriginY - 1, zMin + scene.OriginZ - 1),
            new XYZ(xMax + scene.OriginX + 1, yMax + scene.OriginY + 1, zMax + scene.OriginZ + 1));
        return true;
    }
    /// <summary>
    /// Maps Revit's current selection in the scene document to viewer indices from four sources.
    /// Selected host elements map directly. Selected link instances expand to all their items
    /// unless exact linked elements in them were found. ID+ dummies are read through their file
    /// name and element id, and references into links map exactly. With promptWhenEmpty and no
    /// exact linked element, the user may be asked to pick. The result is empty when the active
    /// document is not the scene document, and it contains no duplicates.
    /// </summary>
    public static List<int> GetSelectedSceneIndices(UIApplication uiapp,
        MeshModel scene, bool promptWhenEmpty = true)
        {
        var sceneIndices = new List<int>();
        var uidoc = uiapp.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (doc == null
            || QUANOVIO.Shared.DocKey.For(doc) != sceneKey) return sceneIndices;
        int sceneIdx;
        // Maps a selection key to the first scene index with that key. Host items are keyed by
        // element id; non-nested link items by host instance id plus linked element id.
        var fileIdToScene = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < scene.Bounds.Count; i++)
        {
            var ic = scene.Bounds[i];
            var band = scene.Sources[ic.PartIndex];
            string key = band.IsHidden
                ? Resources.Strings.CMN() + ic.FirstKey
                : band.IsLocked ? null
                : Resources.Strings.abw()
                    + band.Timestamp + Resources.Strings.cE() + ic.FirstKey;
            if (key != null && !fileIdToScene.ContainsKey(key))
                fileIdToScene[key] = i;
        }
        // Every linked item, grouped by the host instance id of its link.
        var scenesByHostId = new Dictionary<long, List<int>>();
        for (int i = 0; i < scene.Bounds.Count; i++)
        {
            var band = scene.Sources[scene.Bounds[i].PartIndex];
            if (band.IsHidden) continue;
            List<int> hostScenes;
            if (!scenesByHostId.TryGetValue(band.Timestamp, out hostScenes))
                scenesByHostId[band.Timestamp] = hostScenes = new List<int>();
            hostScenes.Add(i);
        }
        var hostIdsWithPerIdValues = new List<long>();
        foreach (var selectedId in uidoc.Selection.GetElementIds())
        {
            long selectedInstanceId = QUANOVIO.IssueRecord
                .Utils.ElementIdHelper.GetValue(selectedId);
            if (fileIdToScene.TryGetValue(
                Resources.Strings.CMN() + selectedInstanceId,
                out sceneIdx))
                sceneIndices.Add(sceneIdx);
            else if (scenesByHostId.ContainsKey(selectedInstanceId))
                hostIdsWithPerIdValues.Add(selectedInstanceId);
            else
            {
                try
                {
                    // Otherwise the element may be an ID+ dummy, whose ApplicationDataId holds a
                    // file name, a '|' and an element id.
                    var ds = doc.GetElement(selectedId)
                        as DirectShape;
                    if (ds == null
                        || ds.ApplicationId != Resources.Strings.aUk())
                        continue;
                    var parts = (ds.ApplicationDataId ?? Resources.Strings.p())
                        .Split('|');
                    long eid;
                    if (parts.Length < 2
                        || !long.TryParse(parts[parts.Length - 1], out eid))
                        continue;
                    // The file part is rejoined with gS(), so names containing '|' survive the
                    // split. It must equal a band's title or source file name after NormalizeName.
                    var srcFile = NormalizeName(string.Join(Resources.Strings.gS(), parts, 0,
                        parts.Length - 1));
                    for (int i = 0; i < scene.Bounds.Count; i++)
                    {
                        var ic = scene.Bounds[i];
                        var band = scene.Sources[ic.PartIndex];
                        if (band.IsHidden) continue;
                        if (ic.FirstKey != eid) continue;
                        if (NormalizeName(band.Title) != srcFile
                            && NormalizeName(System.IO.Path.GetFileName(band.Code ?? Resources.Strings.p())) != srcFile)
                            continue;
                        sceneIndices.Add(i);
                    }
                }
                catch { }
            }
        }
        var exactHostIds = new HashSet<long>();
        try
        {
            // References with a linked element id point inside a link. They are exact, and they
            // stop the link-wide expansion for that instance.
            foreach (var rf in uidoc.Selection.GetReferences())
            {
                if (rf == null) continue;
                if (rf.LinkedElementId == ElementId.InvalidElementId) continue;
                if (fileIdToScene.TryGetValue(
                    Resources.Strings.abw()
                    + QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(
                        rf.ElementId)
                    + Resources.Strings.cE()
                    + QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(
                        rf.LinkedElementId),
                    out sceneIdx))
                {
                    sceneIndices.Add(sceneIdx);
                    exactHostIds.Add(QUANOVIO.IssueRecord.Utils.ElementIdHelper
                        .GetValue(rf.ElementId));
                }
            }
        }
        catch { }
        // Prompts only when no exact linked element is known, and then only if link instances were
        // selected or nothing was found at all.
        if (promptWhenEmpty && exactHostIds.Count == 0)
        {
            if (hostIdsWithPerIdValues.Count > 0 || sceneIndices.Count == 0)
            {
                // Revit's window is brought forward before the pick prompt.
                try { SetForegroundWindow(uiapp.MainWindowHandle); } catch { }
                // With link instances selected, the user picks elements inside links. Cancelling
                // keeps the link-wide expansion.
                if (hostIdsWithPerIdValues.Count > 0)
                {
                    try
                    {
                        var picked = uidoc.Selection.PickObjects(
                            ObjectType.LinkedElement,
                            QUANOVIO.Shared.Lang.T(
                                Resources.Strings.CMn(),
                                Resources.Strings.CMO()));
                        if (picked != null)
                            foreach (var pr in picked)
                            {
                                if (pr == null) continue;
                                if (fileIdToScene.TryGetValue(
                                    Resources.Strings.abw()
                                    + QUANOVIO.IssueRecord.Utils.ElementIdHelper
                                        .GetValue(pr.ElementId)
                                    + Resources.Strings.cE()
                                    + QUANOVIO.IssueRecord.Utils.ElementIdHelper
                                        .GetValue(pr.LinkedElementId),
                                    out sceneIdx))
                                {
                                    sceneIndices.Add(sceneIdx);
                                    exactHostIds.Add(QUANOVIO.IssueRecord
                                        .Utils.ElementIdHelper.GetValue(
                                            pr.ElementId));
                                }
                            }
                    }
                    catch (Autodesk.Revit.Exceptions
                        .OperationCanceledException) { }
                    catch { }
                }
                else
                {
                    // With nothing selected, a floating toolbar lets the user switch between
                    // picking linked elements and host elements. Linked picking is the start mode,
                    // and it is enabled only when the scene has linked items.
                    bool perIdMode = scenesByHostId.Count > 0;
                    var hud = new FloatingToolbar(uiapp.MainWindowHandle,
                        perIdMode,
                        scenesByHostId.Count > 0);
                    try
                    {
                        hud.ShowToolbar();
                        // Each round runs one pick. A cancel caused by a toolbar switch flips the
                        // mode and starts another round; any other cancel, or a finished pick,
                        // ends the loop. guard caps the loop at 50 rounds.
                        for (int guard = 0; guard < 50; guard++)
                        {
                            hud.UpdateHighlight(perIdMode);
                            try
                            {
                                if (perIdMode)
                                {
                                    var prs = uidoc.Selection.PickObjects(
                                        ObjectType.LinkedElement,
                                        QUANOVIO.Shared.Lang.T(
                                            Resources.Strings.CMo(),
                                            Resources.Strings.CMP()));
                                    if (prs != null)
                                        foreach (var pr in prs)
                                        {
                                            if (pr == null) continue;
                                            if (fileIdToScene.TryGetValue(
                                                Resources.Strings.abw()
                                                + QUANOVIO.IssueRecord.Utils
                                                    .ElementIdHelper.GetValue(
                                                        pr.ElementId)
                                                + Resources.Strings.cE()
                                                + QUANOVIO.IssueRecord.Utils
                                                    .ElementIdHelper.GetValue(
                                                        pr.LinkedElementId),
                                                out sceneIdx))
                                            {
                                                sceneIndices.Add(sceneIdx);
                                                exactHostIds.Add(
                                                    QUANOVIO.IssueRecord
                                                        .Utils.ElementIdHelper
                                                        .GetValue(pr.ElementId));
                                            }
                                        }
                                }
                                else
                                {
                                    // Host picking. LinkSelectionFilter keeps link instances out,
                                    // so only host elements come back.
                                    var prs = uidoc.Selection.PickObjects(
                                        ObjectType.Element,
                                        new LinkSelectionFilter(),
                                        QUANOVIO.Shared.Lang.T(
                                            Resources.Strings.CMp(),
                                            Resources.Strings.CMQ()));
                                    if (prs != null)
                                        foreach (var pr in prs)
                                        {
                                            if (pr == null) continue;
                                            if (fileIdToScene.TryGetValue(
                                                Resources.Strings.CMN()
                                                + QUANOVIO.IssueRecord.Utils
                                                    .ElementIdHelper.GetValue(
                                                        pr.ElementId),
                                                out sceneIdx))
                                                sceneIndices.Add(sceneIdx);
                                        }
                                }
                                break;
                            }
                            catch (Autodesk.Revit.Exceptions
                                .OperationCanceledException)
                            {
                                if (hud.TakeChangedFlag())
                                {
                                    perIdMode = !perIdMode;
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                    catch { }
                    finally { hud.CloseToolbar(); }
                }
            }
        }
        // Link instances from the selection without an exact pick contribute all their items.
        foreach (var hostId in hostIdsWithPerIdValues)
        {
            if (exactHostIds.Contains(hostId)) continue;
            sceneIndices.AddRange(scenesByHostId[hostId]);
        }
        return sceneIndices.Distinct().ToList();
    }
    /// <summary>
    /// Returns null unless the active document is the one the viewer shows.
    /// </summary>
    public static List<ItemRecord> GetFilterInfos(UIApplication uiapp)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null || QUANOVIO.Shared.DocKey.For(doc) != sceneKey) return null;
        return FilterEngine.BuildFilterInfos(doc);
    }
    /// <summary>
    /// Runs FilterEngine.MatchFilters on the current scene and hands it trackedRecords. Records
    /// whose key is not in groupFilters are dropped first. Pending changes are cleared when
    /// paramFilters is non-empty and its count equals the number of records still tracked. Returns
    /// null when the active document or the scene is not the one shown.
    /// </summary>
    public static List<GroupRecord> ApplyFilters(UIApplication uiapp,
        MeshModel scene, List<long> paramFilters,
        List<long> groupFilters, out int capDropped)
        {
        capDropped = 0;
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null || QUANOVIO.Shared.DocKey.For(doc) != sceneKey
            || scene != CurrentScene) return null;
        foreach (var fk in trackedRecords.Keys
            .Where(key => !groupFilters.Contains(key)).ToList())
            trackedRecords.Remove(fk);
        if (paramFilters.Count > 0
            && trackedRecords.Count == paramFilters.Count)
            pendingChanges.Clear();
        return FilterEngine.MatchFilters(doc, scene, sceneDocuments, paramFilters,
            trackedRecords, out capDropped);
    }
    /// <summary>
    /// Drains pendingChanges on every call that passes the document check, then matches the tracked
    /// records named in changedIds against those changed elements. Ids without a tracked record are
    /// ignored. Either list being empty gives an empty result.
    /// </summary>
    public static List<ContactRecord> GetChangedMatches(UIApplication uiapp,
        List<long> changedIds)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null || QUANOVIO.Shared.DocKey.For(doc) != sceneKey) return null;
        var ids = changedIds.Where(trackedRecords.ContainsKey).Select(v => trackedRecords[v]).ToList();
        var changedElementIds = pendingChanges.ToList();
        pendingChanges.Clear();
        if (ids.Count == 0 || changedElementIds.Count == 0) return new List<ContactRecord>();
        return FilterEngine.MatchElements(doc, ids, changedElementIds);
    }
    /// <summary>
    /// Collects host geometry again, ignoring its cache. Returns null when the active document is
    /// not the scene document.
    /// </summary>
    public static MeshModel Rebuild(UIApplication uiapp)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null || QUANOVIO.Shared.DocKey.For(doc) != sceneKey) return null;
        return BuildScene(uiapp, doc, true, Light);
    }
    /// <summary>
    /// The Light setting is saved only when the rebuild in the new mode succeeded, so a cancelled
    /// switch keeps the old setting.
    /// </summary>
    public static MeshModel RebuildWithMode(UIApplication uiapp, bool light)
        {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc == null || QUANOVIO.Shared.DocKey.For(doc) != sceneKey) return null;
        var scene = BuildScene(uiapp, doc, false, light);
        if (scene != null) Light = light;
        return scene;
    }
    /// <summary>
    /// Ignores close notices from windows that were already replaced, so the current window's
    /// tracking state is kept.
    /// </summary>
    public static void OnWindowClosed(BackgroundSettingsPanel closed)
        {
        if (!ReferenceEquals(activeWindow, closed)) return;
        activeWindow = null;
        trackedRecords.Clear();
        pendingChanges.Clear();
    }
    /// <summary>
    /// Appends the element's parameters that have values, as prefixed name/value pairs. Text
    /// parameters use their raw string and others their formatted value; empty element-id values
    /// and null values are skipped. When names repeat, the first kept wins. Each call's batch is
    /// sorted by name in the current culture and appended after what items already holds.
    /// </summary>
    private static void CollectParameters(Element element, string prefix,
        ref List<KeyValuePair<string, string>> items)
        {
        var temp = new List<KeyValuePair<string, string>>();
        foreach (Parameter p in element.Parameters)
        {
            try
            {
                if (p?.Definition == null || !p.HasValue) continue;
                string value = p.StorageType
                        == StorageType.String
                    ? p.AsString()
                    : p.AsValueString();
                if (string.IsNullOrWhiteSpace(value)
                    && p.StorageType == StorageType.ElementId)
                    continue;
                if (value == null) continue;
                temp.Add(new KeyValuePair<string, string>(
                    prefix + p.Definition.Name, value));
            }
            catch { }
        }
        items.AddRange(temp
            .GroupBy(kv => kv.Key)
            .Select(g => g.First())
            .OrderBy(kv => kv.Key, StringComparer.CurrentCulture));
    }
    /// <summary>
    /// Runs in Revit's API context when the external event fires, and drains the whole queue. Each
    /// action is dequeued under the lock but run outside it, so an action may Post more work that
    /// this same pass picks up. An exception in one action is swallowed, and the next action still
    /// runs.
    /// </summary>
    private sealed class ExternalEventQueue : IExternalEventHandler
        {
        /// <summary>
        /// Shared between Post, which enqueues, and Execute, which dequeues. Both lock on this
        /// queue.
        /// </summary>
        public readonly Queue<Action<UIApplication>> Actions = new Queue<Action<UIApplication>>();
        public string GetName() => Resources.Strings.FL();
        public void Execute(UIApplication app)
            {
            while (true)
            {
                Action<UIApplication> action;
                lock (Actions)
                {
                    if (Actions.Count == 0) break;
                    action = Actions.Dequeue();
                }
                try { action(app); } catch { }
            }
        }
    }
    /// <summary>
    /// Selection filter for host picking: any element except a link instance. References are not
    /// restricted.
    /// </summary>
    private sealed class LinkSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
        public bool AllowElement(Element e) => !(e is RevitLinkInstance);
        public bool AllowReference(Reference r, XYZ p) => true;
    }
    /// <summary>
    /// A small borderless, topmost window owned by Revit's main window, holding the two mode
    /// buttons for the pick loop. Clicking the other mode sets modeChanged and cancels the running
    /// pick, and the loop reads the flag with TakeChangedFlag. The window does not take focus when
    /// shown and can be dragged by its border.
    /// </summary>
    private sealed class FloatingToolbar
        {
        private readonly System.Windows.Window toolbarWindow;
        private readonly Border perIdButton, elementButton;
        private readonly IntPtr ownerHandle;
        /// <summary>
        /// Static, so a dragged toolbar reopens where it was left for the rest of the process.
        /// </summary>
        private static System.Windows.Point? lastPosition;
        private bool perIdMode;
        /// <summary>
        /// Set by a mode switch, then read and reset once by TakeChangedFlag.
        /// </summary>
        private bool modeChanged;
        public FloatingToolbar(IntPtr owner, bool perIdMode, bool perIdEnabled)
            {
            ownerHandle = owner;
            this.perIdMode = perIdMode;
            perIdButton = CreateButton(QUANOVIO.Shared.Lang.T(Resources.Strings.cLu(), Resources.Strings.cLV()), SelectPerId);
            elementButton = CreateButton(QUANOVIO.Shared.Lang.T(Resources.Strings.cLv(), Resources.Strings.cLW()), SelectElement);
            // A disabled per-id button stays visible but ignores clicks, through the IsEnabled
            // check in CreateButton.
            perIdButton.IsEnabled = perIdEnabled;
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(6)
            };
            row.Children.Add(perIdButton);
            row.Children.Add(elementButton);
            var hint = new Border
            {
                Background = ParseBrush(Resources.Strings.cLw()),
                BorderBrush = ParseBrush(Resources.Strings.cLX()),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Child = row,
                Margin = new Thickness(6)
            };
            hint.MouseLeftButtonDown += OnDragStart;
            toolbarWindow = new System.Windows.Window
            {
                Title = Resources.Strings.Clj(),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = hint,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            try
            {
                // Owned by Revit's main window, so it stays above that window.
                new System.Windows.Interop.WindowInteropHelper(toolbarWindow)
                    .Owner = owner;
            }
            catch { }
            toolbarWindow.Loaded += OnLoaded;
            toolbarWindow.LocationChanged += OnLocationChanged;
        }
        private static Brush ParseBrush(string hex)
            => new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        /// <summary>
        /// Builds a rounded label used as a button. The press is marked handled so it does not
        /// start the border's drag, and onPick runs on release only while the button is enabled.
        /// </summary>
        private Border CreateButton(string caption, Action onPick)
        {
            var box = new TextBlock
            {
                Text = caption,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            };
            var button = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = box
            };
            button.MouseLeftButtonDown += (_, e) => e.Handled = true;
            button.MouseLeftButtonUp += (_, e) =>
            {
                if (button.IsEnabled) onPick();
            };
            return button;
        }
        public void ShowToolbar()
        {
            try { toolbarWindow.Show(); } catch { }
        }
        public void CloseToolbar()
        {
            try { toolbarWindow.Close(); } catch { }
        }
        /// <summary>
        /// The active mode's button gets the cLX brush and the other the cLx brush. A disabled
        /// per-id button is drawn at 40% opacity.
        /// </summary>
        public void UpdateHighlight(bool perIdMode)
        {
            this.perIdMode = perIdMode;
            perIdButton.Background = perIdMode ? ParseBrush(Resources.Strings.cLX()) : ParseBrush(Resources.Strings.cLx());
            elementButton.Background = perIdMode ? ParseBrush(Resources.Strings.cLx()) : ParseBrush(Resources.Strings.cLX());
            perIdButton.Opacity = perIdButton.IsEnabled ? 1.0 : 0.4;
        }
        /// <summary>
        /// Clicking the mode that is already active does nothing. Otherwise the flag is set,
        /// Revit's window is focused, and a key down and then up (flag 2) of virtual key 0x1B is
        /// sent to it. This cancels the running PickObjects, so the pick loop restarts in the new
        /// mode.
        /// </summary>
        private void SwitchMode(bool toPerId)
        {
            if (toPerId == perIdMode) return;
            modeChanged = true;
            UpdateHighlight(toPerId);
            try
            {
                SceneManager.SetForegroundWindow(ownerHandle);
                keybd_event(0x1B, 0, 0, UIntPtr.Zero);
                keybd_event(0x1B, 0, 2, UIntPtr.Zero);
            }
            catch { }
        }
        public bool TakeChangedFlag()
        {
            bool v = modeChanged;
            modeChanged = false;
            return v;
        }
        private void SelectPerId() => SwitchMode(true);
        private void SelectElement() => SwitchMode(false);
        private void OnDragStart(object s, MouseButtonEventArgs e)
        {
            try { toolbarWindow.DragMove(); } catch { }
        }
        /// <summary>
        /// Restores the remembered position. On first use it centres the toolbar horizontally in
        /// the work area, 140 units below the top; ActualWidth is known only once the window has
        /// loaded.
        /// </summary>
        private void OnLoaded(object s, RoutedEventArgs e)
        {
            if (lastPosition != null)
            {
                toolbarWindow.Left = lastPosition.Value.X;
                toolbarWindow.Top = lastPosition.Value.Y;
            }
            else
            {
                var wa = SystemParameters.WorkArea; // WPF DPI-independent
                toolbarWindow.Left = wa.Left + (wa.Width - toolbarWindow.ActualWidth) / 2;
                toolbarWindow.Top = wa.Top + 140;
            }
        }
        /// <summary>
        /// Only positions after loading are remembered.
        /// </summary>
        private void OnLocationChanged(object s, EventArgs e)
        {
            try
            {
                if (toolbarWindow.IsLoaded) lastPosition = new System.Windows.Point(toolbarWindow.Left, toolbarWindow.Top);
            }
            catch { }
        }
        /// <summary>
        /// Win32 keyboard input synthesis used by SwitchMode.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan,
            uint flags, UIntPtr extra);
    }
}
}
