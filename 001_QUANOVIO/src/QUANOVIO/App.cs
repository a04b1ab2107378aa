/*
 * Startup and shutdown entry point of a Revit add-in: it builds the ribbon, wires document and
 * view events, checks the license and keeps one reusable window for each tool. OnStartup runs in
 * this order: install an assembly resolver, initialize language and helpers, check the license,
 * create the feature panels through CreateFeatureUiOnce, then add a fixed panel.
 * CreateFeatureUiOnce fills CommandCatalog and caches each button's original images and tooltip.
 * RefreshRibbonAppearance later reads those cached originals to hide, dim or lock items according
 * to the favorites mode and the paid state, and it can run again without stacking its effects. The
 * UIApplication is captured on the first Idling event and refreshed by every ShowOrFocus call, and
 * OnShutdown closes windows before disposing their external events.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Services;
using QUANOVIO.IssueRecord.UI;
using QUANOVIO.CsvPlus.Handlers;
using QUANOVIO.CsvPlus.Views;
using QUANOVIO.ExcelPlus.Views;
using QUANOVIO.AutoWall;
using QUANOVIO.MassSum;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QUANOVIO.License;
using QUANOVIO.Favorites;
using QUANOVIO.CopyParameter.Views;
using QUANOVIO.CopyParameter.Handlers;
using QUANOVIO.SheetEdit.Handlers;
using QUANOVIO.Chat.Views;
using QUANOVIO.Chat;
using QUANOVIO.Shared;
using Diagnostics;
using Msg = QUANOVIO.Shared.Msg;
using Strings = Resources.Strings;

namespace QUANOVIO;

/// <summary>
/// Revit creates one instance and calls OnStartup and OnShutdown on it. Ribbon commands reach that
/// instance through the static Instance property.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Set at the start of OnStartupRunner, so it stays null only if startup never reached that
    /// line.
    /// </summary>
    public static App? Instance { get; private set; }
    /// <summary>
    /// Null until the first Idling event after startup, because UIControlledApplication does not
    /// expose a UIApplication. Every ShowOrFocus method and BuildFeatureUiAtRuntime also overwrite
    /// it with the application they were given.
    /// </summary>
    public static UIApplication? UIApp { get; set; }

    /// <summary>
    /// Created in CreateFeatureUiOnce and disposed in CleanupAll. It stays null if the feature UI
    /// was never built.
    /// </summary>
    public static IssueRecord.Services.ExternalEventService? EventService { get; private set; }

    public static string RibbonTabName => Strings.cg();

    /// <summary>
    /// False until CreateFeatureUiOnce reaches its last line, so a build that threw part way can be
    /// tried again by BuildFeatureUiAtRuntime.
    /// </summary>
    public bool FeatureUiBuilt => _featureUiBuilt;

    /// <summary>
    /// Created the first time ShowOrFocusCopyParameter runs. It stays null if the constructor
    /// throws, and the next call tries again.
    /// </summary>
    public static QUANOVIO.Shared.RevitQueue? CopyParamQueue;

    private bool _featureUiBuilt;
    /// <summary>
    /// Set before the hook is attached, so a failure during installation is never retried.
    /// </summary>
    private static bool _assemblyResolverInstalled;
    /// <summary>
    /// Starts true and is replaced by SetPaidUnlocked at the end of startup, once the license
    /// result is known.
    /// </summary>
    private bool _paidUnlocked = true;
    /// <summary>
    /// One shared timer for TempUnhide. Restarting it pushes the restore further back instead of
    /// queuing several restores.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _unhideTimer;
    /// <summary>
    /// Zero means the DPI has not been read yet. After the first read it holds a positive scale for
    /// the rest of the process.
    /// </summary>
    private static double _iconScale;

    /// <summary>
    /// Each window field holds the single live instance of its tool. The matching Closed handler
    /// resets it to null so the next request builds a new window.
    /// </summary>
    private IssueRecord.UI.MainWindow? _window;
    private AutoDetach.Views.AutoDetachWindow? _autoDetachWindow;
    private FindView.FindViewWindow? _findViewWindow;
    private SheetEdit.Views.SheetEditWindow? _sheetEditWindow;
    private ExternalEvent? _sheetEditEvent;
    private SheetEditRequestHandler? _sheetEditRequestHandler;
    private CsvPlusWindow? _csvPlusWindow;
    private ExternalEvent? _csvExportRequest;
    private CsvPlusExportHandler? _csvExportHandler;
    private ExternalEvent? _csvImportRequest;
    private CsvPlusImportHandler? _csvImportHandler;
    private ExcelPlusWindow? _excelPlusWindow;
    private WallWindow? _autoWallWindow;
    private WallEventHandler? _wallHandler;
    private ExternalEvent? _wallEvent;
    private MassSumWindow? _massSumWindow;
    private MassSumHandler? _massSumHandler;
    private ExternalEvent? _massSumExternalEvent;
    private CopyParameterWindow? _copyParamWindow;
    private CopyParamHandler? _copyParamHandler;
    private ExternalEvent? _copyParamExternalEvent;
    private A.RemoteWindow? _remoteWindow;
    private ChatWindow? _chatWindow;
    private FriendsWindow? _friendsWindow;

    /// <summary>
    /// Ribbon items whose enabled state and image follow only the paid lock, not the favorites
    /// mode. RefreshRibbonAppearance skips any of them that are also in CommandCatalog.
    /// </summary>
    private readonly List<RibbonItem> _customItems = new List<RibbonItem>();
    /// <summary>
    /// Original large image, small image and tooltip, keyed by item name. Storing them before any
    /// change lets each refresh start from the undimmed, unbadged visuals.
    /// </summary>
    private readonly Dictionary<string, (System.Windows.Media.ImageSource? Large, System.Windows.Media.ImageSource? Small, string Tip)> _visualCache
        = new Dictionary<string, (System.Windows.Media.ImageSource?, System.Windows.Media.ImageSource?, string)>();
    /// <summary>
    /// Names of paid items, compared case-insensitively. RegisterCommand also treats children of a
    /// listed pulldown as paid.
    /// </summary>
    private readonly HashSet<string> _paidKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The nine feature panels only. The fixed panel and its chat button are never in this list, so
    /// ApplyPanelVisibility never hides that panel.
    /// </summary>
    private readonly List<RibbonPanel> _managedPanels = new List<RibbonPanel>();

    /// <summary>
    /// Icons are looked up in a subfolder next to the add-in assembly. If the directory name is
    /// null, the path starts from an empty string instead.
    /// </summary>
    private static readonly string IconDirectory = Path.Combine(
        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, Strings.gQ());

    /// <summary>
    /// GetDeviceCaps index for logical pixels per inch along the screen width. IconScale uses it to
    /// read the desktop DPI.
    /// </summary>
    private const int LOGPIXELSX = 88;

    /// <summary>
    /// GetDC with a zero window handle returns the device context of the whole screen. IconScale
    /// releases it right after reading the DPI.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);

    /// <summary>
    /// Seven exact, case-sensitive names. For these, the resolver reuses any loaded copy of the
    /// assembly, whatever its location.
    /// </summary>
    private static bool SkipsVersionCheck(string name)
        => name == Strings.eq()
        || name == Strings.eR()
        || name == Strings.er()
        || name == Strings.eS()
        || name == Strings.es()
        || name == Strings.eT()
        || name == Strings.et();

    /// <summary>
    /// Hooks AppDomain.AssemblyResolve so that dependencies requested by assemblies in the add-in
    /// folder are resolved from that same folder. Calling it again does nothing.
    /// </summary>
    private static void InstallAssemblyResolver()
    {
        // The flag is set before the try block, so an installation that throws is not attempted a
        // second time.
        if (_assemblyResolverInstalled) return;
        _assemblyResolverInstalled = true;
        try
        {
            // Without a location, no add-in folder can be probed, so no handler is attached.
            var addinDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(addinDir)) return;
            // Every failure inside the handler returns null, which lets other resolvers or the
            // default loader handle the request.
            AppDomain.CurrentDomain.AssemblyResolve +=
                (_, args) =>
                {
                    try
                    {
                        var name = new AssemblyName(args.Name).Name;
                        if (string.IsNullOrEmpty(name)) return null;

                        // Requests from assemblies in another folder are declined, so the handler
                        // only serves this add-in's own dependencies. A request with no requesting
                        // assembly, or one whose location cannot be read, is still handled.
                        var requestingAssembly = args.RequestingAssembly;
                        if (requestingAssembly != null)
                        {
                            string? requestingDir = null;
                            try { requestingDir = Path.GetDirectoryName(requestingAssembly.Location); } catch { }
                            // Both paths are made full before comparing, so relative parts or
                            // different casing do not make the same folder look different.
                            if (!string.IsNullOrEmpty(requestingDir)
                                && !string.Equals(Path.GetFullPath(requestingDir), Path.GetFullPath(addinDir), StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }
                        }

                        // The candidate file is the simple assembly name plus a fixed extension,
                        // inside the add-in folder.
                        var path = Path.Combine(addinDir, name + Strings.cAy());
                        var fileExists = File.Exists(path);
                        // The version check runs only when a local copy exists and the name is not
                        // on the skip list. For example, a missing file means any loaded assembly
                        // with that name is accepted.
                        var shouldVersionCheck = fileExists && !SkipsVersionCheck(name);
                        // Dynamic assemblies have no file location, so they are skipped before the
                        // name comparison.
                        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            if (asm.IsDynamic) continue;
                            if (!string.Equals(asm.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // With no version check, the first loaded assembly whose name matches
                            // is returned.
                            if (!shouldVersionCheck)
                                return asm;

                            // Reading Location can throw for some assemblies. An unreadable or
                            // empty location means no match, and the search goes on.
                            string? asmPath = null;
                            try { asmPath = asm.Location; } catch { }
                            if (!string.IsNullOrEmpty(asmPath)
                                && string.Equals(Path.GetFullPath(asmPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                            {
                                return asm;
                            }
                        }

                        // Reached when no loaded copy matched the local file. The local file is
                        // then loaded, and a missing file gives null.
                        return fileExists ? Assembly.LoadFrom(path) : null;
                    }
                    catch { return null; }
                };
        }
        catch { }
    }

    /// <summary>
    /// Wraps the real startup in a try so an exception is logged and shown to the user instead of
    /// being passed to Revit.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        // Registers the code-page encodings that .NET does not include by default, so later code
        // can ask for legacy encodings by code page.
        try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); } catch { }

        try
        {
            // Whatever the runner built before an exception stays in place, because this method
            // still reports success.
            return OnStartupRunner(application);
        }
        catch (Exception ex)
        {
            try { DiagnosticLog.WriteLog(Strings.eU() + ex); } catch { }
            try { QUANOVIO.Shared.Msg.Notify(QUANOVIO.Shared.Lang.T(Strings.eu() + ex.Message, Strings.eV() + ex.Message), Strings.cg()); } catch { }
            // Returning Succeeded keeps the add-in loaded even after a startup error, so ribbon
            // items that were already created stay usable.
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Each helper install sits in its own try, so one failure never stops the later steps. Only
    /// the fixed panel and the license dialog can throw out to OnStartup.
    /// </summary>
    private Result OnStartupRunner(UIControlledApplication application)
    {
        // Set first, so commands and event handlers registered below can reach this instance as
        // soon as they fire.
        Instance = this;
        // Installed before any feature types load, so their dependencies already go through the
        // resolver.
        try { InstallAssemblyResolver(); } catch { }

        // The argument is true when Revit runs in Japanese. If reading the language throws, Lang
        // is still initialized with true, so T calls never run uninitialized.
        try { QUANOVIO.Shared.Lang.Initialize(application.ControlledApplication.Language == LanguageType.Japanese); }
        catch { QUANOVIO.Shared.Lang.Initialize(true); }

        // Global window and selection helpers are installed next. Each one is optional, and
        // skipping one leaves the rest working.
        try { QUANOVIO.Shared.EscClose.Install(); } catch { }
        try { CheckBoxSelection.SelectionBehaviors.RegisterHandlers(); } catch { }
        try { CheckBoxSelection.ReturnKeyActivator.Register(); } catch { }
        try { CheckBoxSelection.ScrollBarPaddingAdjuster.Register(); } catch { }
        try { QUANOVIO.Shared.DocBinding.Install(application); } catch { }
        try { CheckBoxSelection.OwnedWindowCentering.Initialize(); } catch { }
        try { QUANOVIO.Shared.ExportQuiet.Install(application); } catch { }
        try { QUANOVIO.Shared.OpenQuiet.Install(application); } catch { }
        try { QUANOVIO.FileScan.RvtOpener.Install(application); } catch { }

        // Keeps ProjUnits in step with the document the user is working in.
        try
        {
            // Runs on every view activation, including switches between views of the same
            // document.
            application.ViewActivated += (_, e) => QUANOVIO.Shared.ProjUnits.Capture(e.Document);
            // Changes to documents that are not the active one are ignored, so background edits do
            // not replace the captured units. Before any document is active, every change is
            // captured.
            application.ControlledApplication.DocumentChanged += (_, e) =>
            {
                try
                {
                    var d = e.GetDocument();
                    var active = UIApp?.ActiveUIDocument?.Document;
                    // The active document is null until the Idling handler has set UIApp, so early
                    // changes are always captured.
                    if (active == null || d.Equals(active)) QUANOVIO.Shared.ProjUnits.Capture(d);
                }
                catch { }
            };
        }
        catch { }

        try { QUANOVIO.DangerGuard.GuardService.Install(application); } catch { }
        try { QUANOVIO.TabColor.TabColorizer.Install(application); } catch { }
        try { QUANOVIO.WhoDid.WhoDidTracker.Install(application); } catch { }

        // A license check that throws counts as Tampered, so an error can never leave the paid
        // features unlocked.
        LicenseInfo lic;
        try { lic = LicenseManager.Check(); }
        catch { lic = new LicenseInfo { Status = LicenseStatus.Tampered }; }

        // Every status except Expired and Tampered unlocks the paid features.
        bool unlocked = lic.Status != LicenseStatus.Expired && lic.Status != LicenseStatus.Tampered;
        // The dialog appears only when the license fails and the user has not chosen the free
        // version before. After that choice, startup goes on locked without asking.
        if (!unlocked && !LicenseManager.IsFreeVersionOptIn())
        {
            var dlg = new LicenseDialog(lic);
            try
            {
                // The dialog is owned by Revit's main window when that handle is already known, so
                // it stays in front of Revit. If no handle is found, it simply has no owner.
                var hwnd = Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(dlg);
                    helper.Owner = hwnd;
                }
            }
            catch { }
            dlg.Topmost = true;
            // Modal, so startup waits here until the user closes the dialog.
            dlg.ShowDialog();
            // CanContinue unlocks only for this session. UseFreeVersion is saved, so later
            // startups skip the dialog and stay locked.
            if (dlg.CanContinue)
            {
                unlocked = true;
            }
            else if (dlg.UseFreeVersion)
            {
                // Saved through LicenseManager, so the next startup sees IsFreeVersionOptIn as
                // true.
                LicenseManager.SetFreeVersionOptIn();
            }
        }

        var tabName = Strings.cg();
        // Errors are ignored, so panel creation below still runs against the tab name.
        try { application.CreateRibbonTab(tabName); } catch { }

        var assemblyPath = Assembly.GetExecutingAssembly().Location;

        // If the build throws it is only logged. _featureUiBuilt stays false, and
        // BuildFeatureUiAtRuntime can try again later.
        try
        {
            CreateFeatureUiOnce(name => application.CreateRibbonPanel(tabName, name), assemblyPath);
        }
        catch (Exception ex)
        {
            try { DiagnosticLog.WriteLog(Strings.ev() + ex); } catch { }
        }

        // The fixed panel is created outside any try. A failure here goes up to OnStartup, which
        // logs it and still returns success.
        var panel = application.CreateRibbonPanel(tabName, Strings.eW());

        var buttonData = new PushButtonData(Strings.ew(), Strings.eX(), assemblyPath, Strings.ex());
        SetButtonImages(buttonData, Strings.eX());

        var versionButtonData = new PushButtonData(Strings.eY(), Strings.ey(), assemblyPath, Strings.eZ());
        SetButtonImages(versionButtonData, Strings.ey());

        panel.AddItem(buttonData);
        panel.AddItem(versionButtonData);

        // The chat button goes on the fixed panel only when the chat setting is on. Its ribbon
        // item is added to _customItems, so it follows the paid lock.
        try
        {
            if (global::App.Failures.AppSettings.ChatInstalled)
            {
                AddChatButton(panel, assemblyPath);
            }
        }
        catch (Exception ex)
        {
            try { DiagnosticLog.WriteLog(Strings.ez() + ex); } catch { }
        }

        // Must run after every panel exists, so every item on the tab, including pulldown
        // children, gets the contextual help link.
        try { ApplyContextualHelp(application.GetRibbonPanels(tabName)); } catch { }
        // This is the first appearance refresh. It relies on CreateFeatureUiOnce having already
        // cached the original visuals.
        try { SetPaidUnlocked(unlocked); } catch { }
        try { RevitBridge.KeyboardHook.Install(); } catch { }
        try { RevitBridge.ShortcutRegistry.AddShortcutOnce(Strings.FA(), Strings.Fa(), Strings.FB()); } catch { }

        // One-shot Idling handler. Its sender is the first UIApplication available after startup.
        try
        {
            EventHandler<IdlingEventArgs>? onIdle = null;
            onIdle = (s, _) =>
            {
                try { application.Idling -= onIdle; } catch { }
                try
                {
                    // The handler removes itself first, so it runs only once even if storing UIApp
                    // fails.
                    if (s is UIApplication uiApp) UIApp = uiApp;
                }
                catch { }
            };
            application.Idling += onIdle;
        }
        catch { }

        try { QUANOVIO.Shared.SplitRun.InstallReminder(application); } catch { }
        try { QUANOVIO.Shared.ShutdownAfter.Install(application); } catch { }

        // One-shot as well. The first document opened or created removes both handlers and, in
        // Remote mode, opens the remote window.
        try
        {
            var cApp = application.ControlledApplication;
            EventHandler<DocumentOpenedEventArgs>? opened = null;
            EventHandler<DocumentCreatedEventArgs>? created = null;
            // UIApp may still be null here. ShowOrFocusRemote accepts null and then creates the
            // window without an owner.
            Action detachAndShowRemote = () =>
            {
                try { cApp.DocumentOpened -= opened; } catch { }
                try { cApp.DocumentCreated -= created; } catch { }
                try { if (FavoriteStore.Mode == FavoriteMode.Remote) ShowOrFocusRemote(UIApp); }
                catch { }
            };
            opened = (_, _) => detachAndShowRemote();
            created = (_, _) => detachAndShowRemote();
            cApp.DocumentOpened += opened;
            cApp.DocumentCreated += created;
        }
        catch { }

        // In the two filtered favorites modes, the ribbon is refreshed again when documents open
        // or are created, and when the active document changes.
        try
        {
            var cApp = application.ControlledApplication;
            string? lastDocumentName = null;
            Action queueRefresh = () =>
            {
                try
                {
                    var mode = FavoriteStore.Mode;
                    if (mode == FavoriteMode.OnlyFavorites || mode == FavoriteMode.Highlight)
                    {
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                            new Action(() =>
                            {
                                try { RefreshRibbonAppearance(); } catch { }
                            }),
                            System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                catch { }
            };
            cApp.DocumentOpened += (_, _) => queueRefresh();
            cApp.DocumentCreated += (_, _) => queueRefresh();
            // View switches inside the same document do not refresh, because the remembered
            // document name is unchanged.
            application.ViewActivated += (_, e) =>
            {
                try
                {
                    var doc = e.Document;
                    if (doc == null) return;
                    // Unsaved documents have an empty PathName, so their Title is used as the key
                    // instead. The comparison ignores case.
                    var name = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
                    if (string.Equals(name, lastDocumentName, StringComparison.OrdinalIgnoreCase)) return;
                    lastDocumentName = name;
                    queueRefresh();
                }
                catch { }
            };
        }
        catch { }

        // Catches UI-thread exceptions on the dispatcher of the thread running startup.
        // OnDispatcherUnhandledException decides which ones to handle.
        try { System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcherUnhandledException; } catch { }

        try { QUANOVIO.AiConnect.AiConnectCommand.AutoStart(); } catch { }
        try { CheckBoxSelection.RevitServer.Server(application); } catch { }
        try { QUANOVIO.License.VersionChecker.CheckForUpdate(application); } catch { }
        try { QUANOVIO.License.RemotePolicy.Start(application); } catch { }

        return Result.Succeeded;
    }

    /// <summary>
    /// The setter is private, so code outside this class changes the value only through
    /// SetPaidUnlocked, which also refreshes the ribbon.
    /// </summary>
    public bool PaidUnlocked
    {
        get => _paidUnlocked;
        private set => _paidUnlocked = value;
    }
    /// <summary>
    /// Always redraws the ribbon, even when the value did not change.
    /// </summary>
    public void SetPaidUnlocked(bool unlocked) { PaidUnlocked = unlocked; RefreshRibbonAppearance(); }

    /// <summary>
    /// Applies the paid lock and the favorites mode to every catalog item, then to custom items,
    /// then to panels. It always starts from cached original visuals, so calling it again gives the
    /// same result without stacking effects.
    /// </summary>
    public void RefreshRibbonAppearance()
    {
        var unlocked = PaidUnlocked;
        var mode = FavoriteStore.Mode;
        var filtered = mode == FavoriteMode.OnlyFavorites || mode == FavoriteMode.Highlight;
        var favKeys = FavoriteStore.Keys;

        var unlockMsg = QUANOVIO.Shared.Lang.T(Strings.Fb(), Strings.FC());

        // First pass: work out the visibility, enabled state, tooltip and image of each cataloged
        // command.
        foreach (var e in CommandCatalog.All)
        {
            var item = e.Item;
            if (item is null) continue;
            try
            {
                // An item is locked only when it is paid and the license is locked.
                var locked = e.Paid && !unlocked;
                // Without filtering, every item shows. With filtering, only unlocked favorites
                // show. For example, in Highlight mode a locked favorite has show false, so it is
                // dimmed, badged and disabled, but still visible.
                var show = !filtered || (favKeys.Contains(e.Key) && !locked);
                var hideFiltered = mode == FavoriteMode.OnlyFavorites && !show;
                var hideEmphasis = mode == FavoriteMode.Highlight && !show;

                // The first call for an item stores its current visuals. Later calls return those
                // stored originals, not images that were already dimmed or badged.
                var (large, small, baseTip) = CachedButtonVisual(item);

                item.Visible = !hideFiltered;
                item.Enabled = !locked;
                item.ToolTip = locked ? unlockMsg : baseTip;

                // Only RibbonButton has images to change. For other items the visibility, enabled
                // state and tooltip are still set.
                if (item is not RibbonButton rb) continue;
                ImageSource? lImg = large, sImg = small;
                // Highlight mode dims non-shown items instead of hiding them.
                if (hideEmphasis)
                {
                    lImg = ChangeOpacity(lImg);
                    sImg = ChangeOpacity(sImg);
                }
                // The lock badge is drawn on top of any dimming, at 32 and 16 pixels for the large
                // and small icons.
                if (locked)
                {
                    if (lImg != null) lImg = Translucent(lImg, 32);
                    if (sImg != null) sImg = Translucent(sImg, 16);
                }
                rb.LargeImage = lImg;
                rb.Image = sImg;
            }
            catch { }
        }

        // Second pass: a pulldown parent becomes visible again if any of its children is still
        // visible. This undoes the first pass hiding a group that is not a favorite but holds a
        // favorite.
        foreach (var child in CommandCatalog.All)
        {
            try
            {
                if (child.ParentKey is null || child.Item is null) continue;
                if (!child.Item.Visible) continue;
                var parent = CommandCatalog.Find(child.ParentKey);
                if (parent?.Item is not null) parent.Item.Visible = true;
            }
            catch { }
        }

        // Third pass: custom items that are not in the catalog follow only the paid lock. The
        // favorites mode is ignored for them.
        foreach (var item in _customItems)
        {
            try
            {
                // Paid panel items are in both lists. Skipping cataloged ones stops this pass from
                // undoing the favorites result from the first pass.
                if (CommandCatalog.Find(item.Name) is not null) continue;
                var (large, small, baseTip) = CachedButtonVisual(item);
                item.Enabled = unlocked;
                item.ToolTip = unlocked ? baseTip : unlockMsg;
                if (item is not RibbonButton rb) continue;
                rb.LargeImage = unlocked || large is null ? large : Translucent(large, 32);
                rb.Image = unlocked || small is null ? small : Translucent(small, 16);
            }
            catch { }
        }

        // Runs last, so panels reflect the final visibility of every item.
        ApplyPanelVisibility();
    }

    /// <summary>
    /// A managed panel is shown only if at least one of its items is visible, so a panel with no
    /// items, or with every item hidden, is hidden.
    /// </summary>
    private void ApplyPanelVisibility()
    {
        foreach (var panel in _managedPanels)
        {
            try
            {
                bool any = false;
                foreach (var item in panel.GetItems())
                {
                    if (item.Visible) { any = true; break; }
                }
                // Panel.GetItems lists only top-level items, so a visible pulldown is enough to
                // keep its panel shown.
                panel.Visible = any;
            }
            catch { }
        }
    }

    /// <summary>
    /// Shows a hidden item for 1.5 seconds. The timer then calls RefreshRibbonAppearance, which
    /// hides it again if the favorites mode says so.
    /// </summary>
    public void TempUnhide(RibbonItem item)
    {
        try
        {
            if (item == null || item.Visible) return;
            item.Visible = true;
            ApplyPanelVisibility();
            // The timer is created on first use and kept. Its Tick handler stops it, so each
            // refresh fires once.
            if (_unhideTimer == null)
            {
                _unhideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _unhideTimer.Tick += (_, __) => { _unhideTimer!.Stop(); RefreshRibbonAppearance(); };
            }
            // Stop then Start resets the countdown. Two calls 1 second apart keep the item visible
            // until 1.5 seconds after the second call.
            _unhideTimer.Stop();
            _unhideTimer.Start();
        }
        catch { }
    }

    /// <summary>
    /// Returns the first-seen large image, small image and tooltip of an item. Every item that has
    /// the same name, or has no name, shares one cache entry.
    /// </summary>
    private (System.Windows.Media.ImageSource? Large, System.Windows.Media.ImageSource? Small, string Tip) CachedButtonVisual(RibbonItem item)
    {
        // Nameless items fall back to one shared key.
        var key = item.Name ?? Strings.p();
        if (_visualCache.TryGetValue(key, out var v)) return v;
        var rb = item as RibbonButton;
        v = (rb?.LargeImage, rb?.Image, item.ToolTip);
        _visualCache[key] = v;
        return v;
    }

    /// <summary>
    /// Builds a faded gray copy of a bitmap for Highlight mode. A source that is not a
    /// BitmapSource, or any failure, gives back the original unchanged.
    /// </summary>
    private static System.Windows.Media.ImageSource? ChangeOpacity(System.Windows.Media.ImageSource? src)
    {
        var bmp = src as System.Windows.Media.Imaging.BitmapSource;
        if (bmp is null) return src;
        try
        {
            // Converts to Bgra32 so every pixel is four bytes in blue, green, red, alpha order,
            // the order the loop below relies on.
            var fmt = new System.Windows.Media.Imaging.FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = fmt.PixelWidth, h = fmt.PixelHeight, stride = w * 4;
            var pix = new byte[stride * h];
            fmt.CopyPixels(pix, stride, 0);

            int n = pix.Length;
            for (int i = 0; i + 3 < n; i += 4)
            {
                // Weighted luminance. The weights add up to 256, so the shift by 8 keeps the
                // result between 0 and 255.
                int gray = (((pix[i + 2] * 77) + (pix[i + 1] * 151) + (pix[i] * 28)) >> 8);
                // Squeezes gray into the range 70 to 185. For example, white 255 gives (11475 +
                // 7040) / 100 = 185, and black 0 gives 70.
                gray = (gray * 45 + 40 * 176) / 100;
                pix[i] = pix[i + 1] = pix[i + 2] = (byte)gray;
                // Alpha is cut to 22 percent. A fully opaque pixel at 255 becomes 56, and a
                // transparent pixel stays 0.
                pix[i + 3] = (byte)((pix[i + 3] * 22) / 100);
            }

            // Keeps the source DPI so the faded icon appears at the same size. Freezing makes it
            // read-only and usable from any thread.
            var wb = new System.Windows.Media.Imaging.WriteableBitmap(w, h, fmt.DpiX, fmt.DpiY, System.Windows.Media.PixelFormats.Bgra32, null);
            wb.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), pix, stride, 0);
            wb.Freeze();
            return wb;
        }
        catch { return src; }
    }

    /// <summary>
    /// Draws the source icon at targetPx by targetPx and puts a dark rounded badge with a white
    /// glyph in its lower-right corner. Any failure gives back the source unchanged.
    /// </summary>
    private static System.Windows.Media.ImageSource? Translucent(System.Windows.Media.ImageSource? src, int targetPx)
    {
        try
        {
            double size = targetPx;
            // The badge covers about half the icon but is never smaller than 9. At 32 pixels it is
            // 16.64 wide and starts at 15.36. At 16 pixels, 8.32 is raised to 9, so it starts at
            // 7.
            double badge = Math.Max(9, size * 0.52);
            double x = size - badge, y = size - badge;

            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // With no source image only the badge is drawn, on a transparent background.
                if (src != null) dc.DrawImage(src, new System.Windows.Rect(0, 0, size, size));
                var fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 71, 79));
                var pen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White), Math.Max(1, size * 0.05));
                // The border width is 5 percent of the icon size with a minimum of 1. That gives
                // 1.6 at 32 pixels and 1 at 16 pixels. The corner radius is 26 percent of the
                // badge.
                dc.DrawRoundedRectangle(fill, pen, new System.Windows.Rect(x, y, badge, badge), badge * 0.26, badge * 0.26);

                var white = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                double centerX = x + badge / 2;
                double bodyWidth = badge * 0.44;
                double bodyHeight = badge * 0.3;
                double bodyTop = y + badge * 0.5;
                // White rounded block, centered in the badge, starting at its middle height.
                dc.DrawRoundedRectangle(white, null, new System.Windows.Rect(centerX - bodyWidth / 2, bodyTop, bodyWidth, bodyHeight), bodyHeight * 0.18, bodyHeight * 0.18);

                // The arc runs clockwise from the left to the right end of the block's top edge.
                // With a radius of half that width, it forms a half circle above the block.
                double shackle = bodyWidth * 0.34;
                var shacklePen = new System.Windows.Media.Pen(white, Math.Max(1, badge * 0.11));
                var figure = new System.Windows.Media.PathFigure { StartPoint = new System.Windows.Point(centerX - shackle, bodyTop) };
                figure.Segments.Add(new System.Windows.Media.ArcSegment(
                    new System.Windows.Point(centerX + shackle, bodyTop),
                    new System.Windows.Size(shackle, shackle),
                    0, true, System.Windows.Media.SweepDirection.Clockwise, true));
                dc.DrawGeometry(null, shacklePen, new System.Windows.Media.PathGeometry(new[] { figure }));
            }
            // Rendered at 96 DPI, so pixel size and device-independent size are equal, targetPx
            // each way.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(targetPx, targetPx, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
        catch { return src; }
    }

    /// <summary>
    /// Creates the external events, the nine feature panels and their buttons, then records the
    /// paid items and rebuilds CommandCatalog. The panel factory is passed in, so startup and
    /// runtime can create panels through different Revit objects.
    /// </summary>
    private void CreateFeatureUiOnce(Func<string, RibbonPanel> createPanel, string assemblyPath)
    {
        // Returns at once once a build has completed. A build that threw earlier did not set the
        // flag and will run again.
        if (_featureUiBuilt) return;

        // Handlers and their external events are created before any window needs them. The
        // ShowOrFocus methods pass them into new windows.
        EventService = new IssueRecord.Services.ExternalEventService();
        _sheetEditRequestHandler = new SheetEditRequestHandler();
        _sheetEditEvent = QUANOVIO.Shared.SafeEvent.Create(_sheetEditRequestHandler);
        _csvExportHandler = new CsvPlusExportHandler();
        _csvExportRequest = QUANOVIO.Shared.SafeEvent.Create(_csvExportHandler);
        _csvImportHandler = new CsvPlusImportHandler();
        _csvImportRequest = QUANOVIO.Shared.SafeEvent.Create(_csvImportHandler);
        _wallHandler = new WallEventHandler();
        _wallEvent = QUANOVIO.Shared.SafeEvent.Create(_wallHandler);
        _massSumHandler = new MassSumHandler();
        _massSumExternalEvent = QUANOVIO.Shared.SafeEvent.Create(_massSumHandler);

        // Each button pairs command data with icons taken from the icon folder. Missing icon files
        // leave the button without an image.
        var panel1 = createPanel(Strings.Fc());
        var button1a = new PushButtonData(Strings.FD(), Strings.Fd(), assemblyPath, Strings.FE());
        var button1b = new PushButtonData(Strings.Fe(), Strings.FF(), assemblyPath, Strings.Ff());
        SetButtonImages(button1a, Strings.Fh());
        SetButtonImages(button1b, Strings.FI());
        var button1c = new PushButtonData(Strings.Fi(), Strings.FJ(), assemblyPath, Strings.Fj());
        SetButtonImages(button1c, Strings.Fk());
        panel1.AddItem(button1a);
        panel1.AddItem(button1b);
        panel1.AddItem(button1c);

        var panel2 = createPanel(Strings.FL());
        var button2a = new PushButtonData(Strings.Fl(), Strings.FM(), assemblyPath, Strings.Fm());
        SetButtonImages(button2a, Strings.FN());
        var button2b = new PushButtonData(Strings.FA(), Strings.Fn(), assemblyPath, Strings.FO());
        SetButtonImages(button2b, Strings.Fo());
        panel2.AddItem(button2a);
        panel2.AddItem(button2b);

        var panel3 = createPanel(Strings.FP());
        var button3a = new PushButtonData(Strings.Fp(), Strings.FQ(), assemblyPath, Strings.Fq());
        var button3b = new PushButtonData(Strings.FR(), Strings.Fr(), assemblyPath, Strings.FS());
        var button3c = new PushButtonData(Strings.Fs(), Strings.FT(), assemblyPath, Strings.Ft());
        SetButtonImages(button3a, Strings.Fv());
        SetButtonImages(button3b, Strings.FW());
        SetButtonImages(button3c, Strings.Fw());
        panel3.AddItem(button3a);
        panel3.AddItem(button3b);
        panel3.AddItem(button3c);

        var panel4 = createPanel(Strings.Fx());
        var button4a = new PushButtonData(Strings.FY(), Strings.Fy(), assemblyPath, Strings.FZ());
        var button4b = new PushButtonData(Strings.Fz(), Strings.fA(), assemblyPath, Strings.fa());
        var button4c = new PushButtonData(Strings.fB(), Strings.fb(), assemblyPath, Strings.fC());
        var button4d = new PushButtonData(Strings.fc(), Strings.fD(), assemblyPath, Strings.fd());
        var button4e = new PushButtonData(Strings.fE(), Strings.fe(), assemblyPath, Strings.fF());
        SetButtonImages(button4a, Strings.ff());
        SetButtonImages(button4b, Strings.fG());
        SetButtonImages(button4c, Strings.fg());
        SetButtonImages(button4d, Strings.fH());
        SetButtonImages(button4e, Strings.fh());
        panel4.AddItem(button4a);
        panel4.AddItem(button4b);
        panel4.AddItem(button4c);
        panel4.AddItem(button4d);
        panel4.AddItem(button4e);

        var panel5 = createPanel(Strings.fI());
        var button5a = new PushButtonData(Strings.fi(), Strings.fJ(), assemblyPath, Strings.fj());
        var button5b = new PushButtonData(Strings.fK(), Strings.fk(), assemblyPath, Strings.fL());
        var button5c = new PushButtonData(Strings.fl(), Strings.fM(), assemblyPath, Strings.fm());
        var button5d = new PushButtonData(Strings.fN(), Strings.fn(), assemblyPath, Strings.fO());
        SetButtonImages(button5a, Strings.fo());
        SetButtonImages(button5b, Strings.fP());
        SetButtonImages(button5c, Strings.fp());
        SetButtonImages(button5d, Strings.fQ());
        panel5.AddItem(button5a);
        panel5.AddItem(button5b);
        panel5.AddItem(button5c);
        panel5.AddItem(button5d);

        var panel6 = createPanel(Strings.fq());
        var button6a = new PushButtonData(Strings.fR(), Strings.fr(), assemblyPath, Strings.fS());
        var button6b = new PushButtonData(Strings.fs(), Strings.fT(), assemblyPath, Strings.ft());
        var button6c = new PushButtonData(Strings.fU(), Strings.fu(), assemblyPath, Strings.fV());
        var button6d = new PushButtonData(Strings.fv(), Strings.fW(), assemblyPath, Strings.fw());
        SetButtonImages(button6a, Strings.fX());
        SetButtonImages(button6b, Strings.P());
        SetButtonImages(button6c, Strings.fx());
        SetButtonImages(button6d, Strings.fW());
        panel6.AddItem(button6a);
        panel6.AddItem(button6b);
        panel6.AddItem(button6c);
        panel6.AddItem(button6d);
        var button6e = new PushButtonData(Strings.fY(), Strings.fy(), assemblyPath, Strings.fZ());
        SetButtonImages(button6e, Strings.fz());
        // A fixed tooltip for this button only. The other buttons in this method set no tooltip
        // here.
        button6e.ToolTip = Strings.GA();
        panel6.AddItem(button6e);

        // The probe object is always created, but it only starts when the registry setting is on.
        // Errors are ignored so the panels below are still built.
        try
        {
            var probe = global::App.Failures.HoverProbe.GetOrCreate();
            if (global::App.Failures.RegistrySettings.On)
            {
                probe.Start();
            }
        }
        catch { }

        var panel7 = createPanel(Strings.Ga());
        var button7a = new PushButtonData(Strings.GB(), Strings.Gb(), assemblyPath, Strings.GC());
        var button7b = new PushButtonData(Strings.Gc(), Strings.GD(), assemblyPath, Strings.Gd());
        var button7c = new PushButtonData(Strings.GE(), Strings.Ge(), assemblyPath, Strings.GF());
        var button7d = new PushButtonData(Strings.Gf(), Strings.GG(), assemblyPath, Strings.Gg());
        SetButtonImages(button7a, Strings.GH());
        SetButtonImages(button7b, Strings.Gh());
        SetButtonImages(button7c, Strings.GI());
        SetButtonImages(button7d, Strings.Gi());
        panel7.AddItem(button7a);
        panel7.AddItem(button7b);
        panel7.AddItem(button7c);
        panel7.AddItem(button7d);

        var panel8 = createPanel(Strings.GJ());
        var button8a = new PushButtonData(Strings.Gj(), Strings.GK(), assemblyPath, Strings.Gk());
        var button8b = new PushButtonData(Strings.GL(), Strings.Gl(), assemblyPath, Strings.GM());
        var button8c = new PushButtonData(Strings.Gm(), Strings.GN(), assemblyPath, Strings.Gn());
        var button8d = new PushButtonData(Strings.GO(), Strings.Go(), assemblyPath, Strings.GP());
        var button8e = new PushButtonData(Strings.Gp(), Strings.GQ(), assemblyPath, Strings.Gq());
        SetButtonImages(button8a, Strings.GR());
        SetButtonImages(button8b, Strings.Gr());
        SetButtonImages(button8c, Strings.GS());
        SetButtonImages(button8d, Strings.Gs());
        SetButtonImages(button8e, Strings.GT());
        panel8.AddItem(button8a);
        panel8.AddItem(button8b);
        panel8.AddItem(button8c);
        panel8.AddItem(button8d);
        panel8.AddItem(button8e);

        // The pulldown's icons are loaded by exact file name, not through the large and small
        // suffixes SetButtonImages adds.
        var groupData = new PulldownButtonData(Strings.Gt(), Strings.GU());
        var groupLarge = LoadBitmap(Path.Combine(IconDirectory, Strings.Gu()));
        if (groupLarge != null)
        {
            groupData.LargeImage = groupLarge;
        }
        var groupSmall = LoadBitmap(Path.Combine(IconDirectory, Strings.GV()));
        if (groupSmall != null)
        {
            groupData.Image = groupSmall;
        }
        // If AddItem does not return a PulldownButton, the four child buttons are simply not
        // added.
        var group = panel8.AddItem(groupData) as PulldownButton;
        if (group != null)
        {
            var groupButtonA = new PushButtonData(Strings.Gv(), Strings.GW(), assemblyPath, Strings.Gw());
            SetButtonImages(groupButtonA, Strings.GX());
            group.AddPushButton(groupButtonA);

            var groupButtonB = new PushButtonData(Strings.Gx(), Strings.GY(), assemblyPath, Strings.Gy());
            SetButtonImages(groupButtonB, Strings.GZ());
            group.AddPushButton(groupButtonB);

            var groupButtonC = new PushButtonData(Strings.Gz(), Strings.gA(), assemblyPath, Strings.ga());
            SetButtonImages(groupButtonC, Strings.gB());
            group.AddPushButton(groupButtonC);

            var groupButtonD = new PushButtonData(Strings.gb(), Strings.gC(), assemblyPath, Strings.gc());
            SetButtonImages(groupButtonD, Strings.gD());
            group.AddPushButton(groupButtonD);
        }

        var panel9 = createPanel(Strings.gd());
        var button9a = new PushButtonData(Strings.gE(), Strings.ge(), assemblyPath, Strings.gF());
        var button9b = new PushButtonData(Strings.gf(), Strings.gG(), assemblyPath, Strings.gg());
        SetButtonImages(button9a, Strings.ge());
        SetButtonImages(button9b, Strings.gH());
        panel9.AddItem(button9a);
        panel9.AddItem(button9b);

        // Both lists are rebuilt from scratch, so a second build does not leave duplicates.
        _customItems.Clear();
        _paidKeys.Clear();
        // Items on panels 3, 5, 8 and 9 are paid, except for the two names skipped below. For a
        // pulldown only the pulldown's own name is added here, and RegisterCommand marks its
        // children as paid through their parent.
        foreach (var paidPanel in new[] { panel3, panel5, panel8, panel9 })
        {
            foreach (var item in paidPanel.GetItems())
            {
                // These two buttons stay free even though their panels are paid.
                if (item.Name == Strings.Gj() || item.Name == Strings.Fs()) continue;
                _customItems.Add(item);
                _paidKeys.Add(item.Name ?? Strings.p());
            }
        }

        // Panel name keys paired with panels, in ribbon order. The key is stored on each catalog
        // entry.
        var catalogPanels = new (string Key, RibbonPanel Panel)[]
        {
            (Strings.Fc(), panel1),
            (Strings.FL(), panel2),
            (Strings.FP(), panel3),
            (Strings.Fx(), panel4),
            (Strings.fI(), panel5),
            (Strings.fq(), panel6),
            (Strings.Ga(), panel7),
            (Strings.GJ(), panel8),
            (Strings.gd(), panel9),
        };
        // Cleared before registering, so the catalog and managed panels match only this build.
        _managedPanels.Clear();
        CommandCatalog.Clear();
        foreach (var entry in catalogPanels)
        {
            _managedPanels.Add(entry.Panel);
            try
            {
                foreach (var item in entry.Panel.GetItems())
                {
                    RegisterCommand(entry.Key, item, null);
                    // Pulldown children are registered with their parent, so
                    // RefreshRibbonAppearance can show the parent when a child is visible.
                    if (item is PulldownButton pulldown)
                    {
                        foreach (PushButton child in pulldown.GetItems())
                        {
                            RegisterCommand(entry.Key, child, item);
                        }
                    }
                }
            }
            catch { }
        }

        // Set only after every panel and catalog entry exists, so an exception above allows a full
        // retry.
        _featureUiBuilt = true;
    }

    private void RegisterCommand(string panelKey, RibbonItem item, RibbonItem? parent)
    {
        // Items with no name cannot be looked up by key, so they are never cataloged.
        if (item == null || string.IsNullOrEmpty(item.Name)) return;
        try
        {
            var button = item as RibbonButton;
            var text = item.ItemText;
            var entry = new CommandEntry { Key = item.Name, Tab = Strings.cg(), Panel = panelKey };
            entry.ParentText = parent?.ItemText;
            entry.ParentKey = parent?.Name;
            entry.RawText = text;
            // The label is the item text, or the name when the text is empty, with two substrings
            // replaced and the ends trimmed.
            entry.Label = (string.IsNullOrEmpty(text) ? item.Name : text)
                .Replace(Strings.gh(), Strings.gI())
                .Replace(Strings.aC(), Strings.gI())
                .Trim();
            entry.Item = item;
            // The large image is preferred, and the small one is used when there is no large
            // image.
            entry.Icon = button == null ? null : button.LargeImage ?? button.Image;
            // An item is paid when its own name or its parent's name is in _paidKeys.
            entry.Paid = _paidKeys.Contains(item.Name) || parent != null && _paidKeys.Contains(parent.Name ?? Strings.p());
            entry.IsGroup = item is PulldownButton;
            CommandCatalog.Add(entry);
            // Caches the original visuals now, before any refresh dims or badges them.
            CachedButtonVisual(item);
        }
        catch { }
    }

    /// <summary>
    /// Builds the feature panels later when startup did not finish them, creating them on the tab
    /// through the given UIApplication. Does nothing if they already exist or uiApp is null.
    /// </summary>
    public void BuildFeatureUiAtRuntime(UIApplication uiApp)
    {
        if (_featureUiBuilt || uiApp == null) return;
        UIApp = uiApp;
        var assemblyPath = Assembly.GetExecutingAssembly().Location;
        CreateFeatureUiOnce(name => uiApp.CreateRibbonPanel(Strings.cg(), name), assemblyPath);
        try { ApplyContextualHelp(uiApp.GetRibbonPanels(Strings.cg())); } catch { }
    }

    /// <summary>
    /// Applies the same contextual help link to every item of every panel, one panel at a time, so
    /// an error on one panel does not skip the others.
    /// </summary>
    private static void ApplyContextualHelp(IList<RibbonPanel> panels)
    {
        if (panels == null) return;
        foreach (var panel in panels)
        {
            try
            {
                foreach (var item in panel.GetItems())
                {
                    ApplyContextualHelp(item);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Sets the help link on one item and then, if it is a pulldown, on each child. Each step has
    /// its own try.
    /// </summary>
    private static void ApplyContextualHelp(RibbonItem item)
    {
        if (item == null) return;
        try
        {
            item.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, Strings.gi()));
        }
        catch { }
        // Only pulldowns have children to visit.
        if (item is not PulldownButton pulldown) return;
        try
        {
            foreach (PushButton child in pulldown.GetItems())
            {
                ApplyContextualHelp(child);
            }
        }
        catch { }
    }

    /// <summary>
    /// Handles only UI-thread exceptions whose stack trace, on the exception or on any inner
    /// exception, contains a marker string. Every other exception is left for other handlers.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var ex = e.Exception;
            bool fromAddIn = false;
            // The loop stops at the first exception in the chain that matches.
            for (var inner = ex; inner != null && !fromAddIn; inner = inner.InnerException)
            {
                fromAddIn = (inner.StackTrace ?? Strings.p()).IndexOf(Strings.gJ(), StringComparison.Ordinal) >= 0;
            }
            if (!fromAddIn) return;
            // Marked handled before the notice is shown, so a failing notice still leaves the
            // exception handled.
            e.Handled = true;
            QUANOVIO.Shared.Msg.Notify(QUANOVIO.Shared.Lang.T(Strings.gj(), Strings.gK()) + ex.Message, Strings.cg());
        }
        catch { }
    }

    /// <summary>
    /// Any failure during cleanup is ignored, so Revit always gets success back.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        try { CleanupAll(); } catch { }
        return Result.Succeeded;
    }

    /// <summary>
    /// Runs each cleanup step in its own try, so one failure does not skip the rest.
    /// </summary>
    private void CleanupAll()
    {
        // Windows are closed before the external events they use are disposed. Service teardowns
        // come next, and the shared EventService is disposed last.
        foreach (var action in new Action[]
        {
            () => _window?.Close(),
            () => _autoDetachWindow?.Close(),
            () => _sheetEditWindow?.Close(),
            () => _sheetEditEvent?.Dispose(),
            () => _findViewWindow?.Close(),
            () => _csvPlusWindow?.Close(),
            () => _csvExportRequest?.Dispose(),
            () => _csvImportRequest?.Dispose(),
            () => _excelPlusWindow?.Close(),
            () => _copyParamWindow?.Close(),
            () => _copyParamExternalEvent?.Dispose(),
            () => _autoWallWindow?.Close(),
            () => _wallEvent?.Dispose(),
            () => _massSumWindow?.Close(),
            () => _massSumExternalEvent?.Dispose(),
            () => _remoteWindow?.Close(),
            () => QUANOVIO.AiConnect.AiConnectCommand.Shutdown(),
            () => CheckBoxSelection.RevitServer.Teardown(),
            () => QUANOVIO.DangerGuard.GuardService.Uninstall(),
            () => QUANOVIO.WhoDid.WhoDidTracker.Uninstall(),
            () => EventService?.Dispose(),
        })
        {
            try { action(); } catch { }
        }
    }

    /// <summary>
    /// Shows the main window, or brings back the existing one. Every tool window below follows the
    /// same pattern: reuse the stored window while it is loaded and DocBinding.ReleaseIfStale
    /// returns false, otherwise build a new one.
    /// </summary>
    public void ShowOrFocusWindow(UIApplication uiApp)
    {
        UIApp = uiApp;

        // A window that was closed, never loaded, or released as stale by DocBinding is replaced
        // by a new instance.
        if (_window == null || !_window.IsLoaded || DocBinding.ReleaseIfStale(_window))
        {
            _window = new IssueRecord.UI.MainWindow();

            // Owned by Revit's main window, so Windows keeps it above Revit and minimizes it
            // together with Revit.
            var helper = new WindowInteropHelper(_window);
            helper.Owner = uiApp.MainWindowHandle;

            _window.Closed += OnWindowClosed;
            _window.Show();
        }
        else
        {
            WindowHelper.Restore(_window);
        }

    }
    /// <summary>
    /// Passes the notice only to the main window, and only if it exists.
    /// </summary>
    public void NotifyDocumentChanged()
    {
        _window?.NotifyDocumentChanged();
    }

    /// <summary>
    /// Shows the auto-detach window, or brings back the existing one.
    /// </summary>
    public void ShowOrFocusAutoDetach(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_autoDetachWindow == null || !_autoDetachWindow.IsLoaded || DocBinding.ReleaseIfStale(_autoDetachWindow))
        {
            // The parameter names are stored on a static field before the view model and window
            // are built, so the panel can read them when it is created.
            AutoDetach.Views.IfcExportPanel.ParamNames = AutoDetach.IfcExportHandler.GetParameterNames(uiApp);
            var viewModel = new AutoDetach.ViewModels.AutoDetachViewModel(uiApp);
            _autoDetachWindow = new AutoDetach.Views.AutoDetachWindow(viewModel);

            var helper = new WindowInteropHelper(_autoDetachWindow);
            // EnsureHandle creates the native handle before the owner is set and before the window
            // is shown.
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _autoDetachWindow.Closed += OnAutoDetachWindowClosed;
            _autoDetachWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_autoDetachWindow);
        }

    }

    /// <summary>
    /// Opens the sheet edit window in selection mode with the shared sheet edit event and handler
    /// created in CreateFeatureUiOnce.
    /// </summary>
    public void ShowSheetEditForSelection(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_sheetEditWindow == null || !_sheetEditWindow.IsLoaded || DocBinding.ReleaseIfStale(_sheetEditWindow))
        {
            _sheetEditWindow = new SheetEdit.Views.SheetEditWindow(_sheetEditEvent, _sheetEditRequestHandler, uiApp, selectionMode: true);

            var helper = new WindowInteropHelper(_sheetEditWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _sheetEditWindow.Closed += OnSheetEditWindowClosed;
            _sheetEditWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_sheetEditWindow);
        }

    }

    /// <summary>
    /// Opens the view finder in selection mode. KeepAliveOnConfirm is set so the window keeps its
    /// state across confirmations.
    /// </summary>
    public void ShowFindViewForSelection(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_findViewWindow == null || !_findViewWindow.IsLoaded || DocBinding.ReleaseIfStale(_findViewWindow))
        {
            // Object initializer sets KeepAliveOnConfirm before the handle is created and the
            // window is shown.
            _findViewWindow = new FindView.FindViewWindow(uiApp, selectionMode: true)
            {
                KeepAliveOnConfirm = true,
            };

            var helper = new WindowInteropHelper(_findViewWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _findViewWindow.Closed += OnFindViewWindowClosed;
            _findViewWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_findViewWindow);
        }

    }

    /// <summary>
    /// The CSV window gets both the export and the import event with their handlers, so it can
    /// queue either operation.
    /// </summary>
    public void ShowOrFocusCsvPlus(UIApplication uiApp)
    {
        UIApp = uiApp;
        if (_csvPlusWindow == null || !_csvPlusWindow.IsLoaded || DocBinding.ReleaseIfStale(_csvPlusWindow))
        {
            _csvPlusWindow = new CsvPlusWindow(_csvExportRequest, _csvExportHandler, _csvImportRequest, _csvImportHandler);

            var helper = new WindowInteropHelper(_csvPlusWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _csvPlusWindow.Closed += OnCsvPlusWindowClosed;
            _csvPlusWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_csvPlusWindow);
        }

    }

    /// <summary>
    /// The Excel window is built without external events or handlers.
    /// </summary>
    public void ShowOrFocusExcelPlus(UIApplication uiApp)
    {
        UIApp = uiApp;
        if (_excelPlusWindow == null || !_excelPlusWindow.IsLoaded || DocBinding.ReleaseIfStale(_excelPlusWindow))
        {
            _excelPlusWindow = new ExcelPlusWindow();

            var helper = new WindowInteropHelper(_excelPlusWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _excelPlusWindow.Closed += OnExcelPlusWindowClosed;
            _excelPlusWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_excelPlusWindow);
        }
    }

    /// <summary>
    /// Creates the copy queue and the handler lazily, then shows or restores the copy parameter
    /// window.
    /// </summary>
    public void ShowOrFocusCopyParameter(UIApplication uiApp)
    {
        UIApp = uiApp;
        // The queue is created once per session. If creation throws, the window still opens with
        // the queue left null.
        if (CopyParamQueue == null)
        {
            try { CopyParamQueue = new QUANOVIO.Shared.RevitQueue(Strings.gk()); } catch { }
        }
        if (_copyParamWindow == null || !_copyParamWindow.IsLoaded || DocBinding.ReleaseIfStale(_copyParamWindow))
        {
            // The handler and its event are created once and shared by every later window, not
            // rebuilt for each new window.
            if (_copyParamHandler == null)
            {
                _copyParamHandler = new CopyParamHandler();
                _copyParamExternalEvent = QUANOVIO.Shared.SafeEvent.Create(_copyParamHandler);
            }

            _copyParamWindow = new CopyParameterWindow(uiApp, _copyParamHandler, _copyParamExternalEvent);

            var helper = new WindowInteropHelper(_copyParamWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _copyParamWindow.Closed += OnCopyParamWindowClosed;
            _copyParamWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_copyParamWindow);
        }
    }

    /// <summary>
    /// Shows the wall window and, for a new window, queues a data load before it appears.
    /// </summary>
    public void ShowOrFocusAutoWall(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_autoWallWindow == null || !_autoWallWindow.IsLoaded || DocBinding.ReleaseIfStale(_autoWallWindow))
        {
            _autoWallWindow = new WallWindow(_wallEvent, _wallHandler);

            var helper = new WindowInteropHelper(_autoWallWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _autoWallWindow.Closed += OnAutoWallWindowClosed;
            // The action is set before raising the event, so the handler sees LoadData when Revit
            // runs it.
            _wallHandler!.Action = WallAction.LoadData;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(_wallEvent);
            _autoWallWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_autoWallWindow);
        }

    }

    /// <summary>
    /// The mass sum window gets the external event and handler created in CreateFeatureUiOnce.
    /// </summary>
    public void ShowOrFocusMassSum(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_massSumWindow == null || !_massSumWindow.IsLoaded || DocBinding.ReleaseIfStale(_massSumWindow))
        {
            _massSumWindow = new MassSumWindow(_massSumExternalEvent, _massSumHandler);

            var helper = new WindowInteropHelper(_massSumWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _massSumWindow.Closed += OnMassSumWindowClosed;
            _massSumWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_massSumWindow);
        }
    }

    /// <summary>
    /// Accepts a null UIApplication, as happens when called from the first document-opened event
    /// before Idling.
    /// </summary>
    public void ShowOrFocusRemote(UIApplication? uiApp)
    {
        // A null argument keeps the previously captured UIApp instead of clearing it.
        if (uiApp != null)
        {
            UIApp = uiApp;
        }

        if (_remoteWindow == null || !_remoteWindow.IsLoaded || DocBinding.ReleaseIfStale(_remoteWindow))
        {
            _remoteWindow = new A.RemoteWindow();
            try
            {
                var helper = new WindowInteropHelper(_remoteWindow);
                helper.EnsureHandle();
                // Without a known UIApp the window is shown with no owner. Handle errors are
                // ignored so Show still runs.
                if (UIApp != null)
                {
                    helper.Owner = UIApp.MainWindowHandle;
                }
            }
            catch { }

            _remoteWindow.Closed += OnRemoteWindowClosed;
            _remoteWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_remoteWindow);
        }
    }

    /// <summary>
    /// The field is also cleared here directly, so it is null even when Close throws before the
    /// Closed handler runs.
    /// </summary>
    public void CloseRemote()
    {
        try { _remoteWindow?.Close(); } catch { }
        // After this line, the next ShowOrFocusRemote creates a new window.
        _remoteWindow = null;
    }

    /// <summary>
    /// Runs only on a window that is still loaded. Any exception is ignored.
    /// </summary>
    public void RefreshRemote()
    {
        try
        {
            if (_remoteWindow != null && _remoteWindow.IsLoaded)
            {
                _remoteWindow.A();
            }
        }
        catch { }
    }

    /// <summary>
    /// Adds the chat button to the given panel and connects the chat watcher and the friends
    /// callback to this instance.
    /// </summary>
    private void AddChatButton(RibbonPanel panel, string assemblyPath)
    {
        var chatButtonData = new PushButtonData(Strings.gL(), Strings.gl(), assemblyPath, Strings.gM());
        SetButtonImages(chatButtonData, Strings.gl());
        chatButtonData.ToolTip = QUANOVIO.Shared.Lang.T(Strings.gm(), Strings.gN());
        // The chat item joins _customItems, so the paid lock enables or disables it.
        var chatItem = panel.AddItem(chatButtonData);
        if (chatItem != null)
        {
            _customItems.Add(chatItem);
        }
        // The watcher asks IsAnyChatWindowOpen whether a chat window is open, and reports open
        // requests through OnChatOpenRequested.
        ChatWatcher.IsChatWindowOpen = IsAnyChatWindowOpen;
        ChatWatcher.OpenRequested += OnChatOpenRequested;
        ChatWatcher.Start();
        // A static callback, so any chat window can ask this instance to open the friends window.
        ChatWindow.FriendsRequested = OnFriendsRequested;
    }

    /// <summary>
    /// Shows the friends window, or brings back the existing one. Its chat requests open the chat
    /// window and then the requested room.
    /// </summary>
    public void ShowOrFocusFriends(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_friendsWindow == null || !_friendsWindow.IsLoaded || DocBinding.ReleaseIfStale(_friendsWindow))
        {
            _friendsWindow = new FriendsWindow();

            var helper = new WindowInteropHelper(_friendsWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            // A lambda here, not a named handler, clears the field when the window closes.
            _friendsWindow.Closed += (_, _) => _friendsWindow = null;
            // ShowOrFocusChat runs first, so _chatWindow exists before OpenRoom is called.
            _friendsWindow.ChatRequested += (roomId, title) =>
            {
                ShowOrFocusChat(uiApp);
                _chatWindow?.OpenRoom(roomId, title);
            };
            _friendsWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_friendsWindow);
        }
    }

    /// <summary>
    /// Opens the chat window. For a workshared document, the window starts in a room derived from
    /// the central model path.
    /// </summary>
    public void ShowOrFocusChat(UIApplication uiApp)
    {
        UIApp = uiApp;

        if (_chatWindow == null || !_chatWindow.IsLoaded || DocBinding.ReleaseIfStale(_chatWindow))
        {
            string? roomId = null;
            string? roomTitle = null;
            try
            {
                var doc = uiApp.ActiveUIDocument?.Document;
                // Non-workshared documents, or an empty central path, leave both room values null,
                // so the window opens without a project room.
                if (doc != null && doc.IsWorkshared)
                {
                    var centralPath = doc.GetWorksharingCentralModelPath();
                    var visiblePath = centralPath != null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(centralPath) : null;
                    if (!string.IsNullOrEmpty(visiblePath))
                    {
                        roomTitle = ChatService.ProjectRoomTitle(visiblePath) ?? doc.Title;
                        string? version = null;
                        try { version = uiApp.Application.VersionNumber; } catch { }
                        // The Revit version number is passed along with the path, so the room ID
                        // can depend on the Revit version. If reading the version fails, null is
                        // passed.
                        roomId = ChatService.ProjectRoomId(visiblePath, version);
                        // The version is appended to the title between two fixed strings only when
                        // it could be read.
                        if (!string.IsNullOrEmpty(version))
                        {
                            roomTitle = roomTitle + Strings.gn() + version + Strings.bA();
                        }
                    }
                }
            }
            catch { }

            _chatWindow = new ChatWindow(roomId, roomTitle);

            var helper = new WindowInteropHelper(_chatWindow);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;

            _chatWindow.Closed += OnChatWindowClosed;
            _chatWindow.Show();
        }
        else
        {
            WindowHelper.Restore(_chatWindow);
        }
    }

    /// <summary>
    /// Loads the large and small icons by adding two suffixes to iconName inside the icon folder. A
    /// missing file leaves that image unset.
    /// </summary>
    private static void SetButtonImages(PushButtonData data, string iconName)
    {
        try
        {
            var largePath = Path.Combine(IconDirectory, iconName + Strings.gO());
            var smallPath = Path.Combine(IconDirectory, iconName + Strings.go());
            var large = LoadBitmap(largePath);
            if (large != null)
            {
                data.LargeImage = large;
            }
            var small = LoadBitmap(smallPath);
            if (small != null)
            {
                data.Image = small;
            }
        }
        catch { }
    }

    /// <summary>
    /// Desktop DPI divided by 96, read once and cached. For example, 144 DPI gives 1.5.
    /// </summary>
    private static double IconScale
    {
        get
        {
            // Any positive cached value is returned without reading the screen again, so a later
            // DPI change is not seen.
            if (_iconScale > 0) return _iconScale;
            double scale = 1;
            try
            {
                var hdc = GetDC(IntPtr.Zero);
                if (hdc != IntPtr.Zero)
                {
                    // LOGPIXELSX at 192 gives 2.0 and 96 gives 1.0. The screen DC is released only
                    // when it was obtained.
                    scale = GetDeviceCaps(hdc, LOGPIXELSX) / 96d;
                    ReleaseDC(IntPtr.Zero, hdc);
                }
            }
            catch { }
            // A zero or negative reading falls back to 1, which keeps the cache positive.
            _iconScale = scale <= 0 ? 1 : scale;
            return _iconScale;
        }
    }

    /// <summary>
    /// Returns a higher-resolution variant of an icon path when one exists on disk. Otherwise it
    /// returns null.
    /// </summary>
    internal static string? GetHighDpiIconPath(string path)
    {
        try
        {
            var scale = IconScale;
            // A scale of 1.75 or more picks the larger suffix, 1.25 to below 1.75 picks the
            // smaller, and below 1.25 uses no variant. For example, 1.5 picks the smaller one.
            var suffix = scale >= 1.75 ? Strings.gp() : scale >= 1.25 ? Strings.gP() : null;
            if (suffix == null) return null;
            var candidate = Path.Combine(
                Path.GetDirectoryName(path) ?? Strings.p(),
                Path.GetFileNameWithoutExtension(path) + suffix + Path.GetExtension(path));
            // The suffix goes between the file name and the extension. If the file is missing, the
            // caller keeps the base icon.
            return File.Exists(candidate) ? candidate : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Loads an icon as a frozen bitmap, preferring the high-DPI variant. A missing file or any
    /// load error gives null.
    /// </summary>
    private static BitmapImage? LoadBitmap(string path)
    {
        try
        {
            // The base file must exist. Otherwise no variant is tried, even if a high-DPI file is
            // present.
            if (!File.Exists(path)) return null;
            var highDpiPath = GetHighDpiIconPath(path);
            if (highDpiPath != null)
            {
                path = highDpiPath;
            }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each Closed handler clears the field of its own window, so the next ShowOrFocus call builds
    /// a new window.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e) => _window = null;

    private void OnAutoDetachWindowClosed(object? sender, EventArgs e) => _autoDetachWindow = null;

    private void OnSheetEditWindowClosed(object? sender, EventArgs e) => _sheetEditWindow = null;

    private void OnFindViewWindowClosed(object? sender, EventArgs e) => _findViewWindow = null;

    private void OnCsvPlusWindowClosed(object? sender, EventArgs e) => _csvPlusWindow = null;

    private void OnExcelPlusWindowClosed(object? sender, EventArgs e) => _excelPlusWindow = null;

    private void OnCopyParamWindowClosed(object? sender, EventArgs e) => _copyParamWindow = null;

    private void OnAutoWallWindowClosed(object? sender, EventArgs e) => _autoWallWindow = null;

    private void OnMassSumWindowClosed(object? sender, EventArgs e) => _massSumWindow = null;

    private void OnRemoteWindowClosed(object? sender, EventArgs e) => _remoteWindow = null;

    private void OnChatWindowClosed(object? sender, EventArgs e) => _chatWindow = null;

    /// <summary>
    /// Counts as open when the main chat window is loaded or when ChatWindow reports any room
    /// window open.
    /// </summary>
    private bool IsAnyChatWindowOpen()
    {
        return _chatWindow != null && _chatWindow.IsLoaded || ChatWindow.AnyRoomWindowOpen;
    }

    /// <summary>
    /// Handles the watcher's open request by showing the chat window and, when a room ID is given,
    /// opening that room.
    /// </summary>
    private void OnChatOpenRequested(string roomId, string title)
    {
        try
        {
            // Does nothing until Idling or a ShowOrFocus call has captured a UIApplication.
            if (UIApp == null) return;
            ShowOrFocusChat(UIApp);
            if (_chatWindow != null && !string.IsNullOrEmpty(roomId))
            {
                _chatWindow.OpenRoom(roomId, title);
            }
        }
        catch { }
    }

    /// <summary>
    /// Opens the friends window when ChatWindow asks for it, and does nothing without a captured
    /// UIApp.
    /// </summary>
    private void OnFriendsRequested()
    {
        try
        {
            if (UIApp != null)
            {
                ShowOrFocusFriends(UIApp);
            }
        }
        catch { }
    }
}
