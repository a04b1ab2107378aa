/*
 * Renders WPF windows to PNG files, either one window at a time through Capture or every add-in
 * window through CaptureAllOpen. FindOpenWindows and DescribeOpenWindows both scan
 * Application.Current.Windows and the live HwndSource roots on the dispatcher thread.
 * FindOpenWindows keeps only windows that pass Owned, while DescribeOpenWindows lists all it sees
 * for diagnosis. Capture does layout, rendering and file writing inside Dispatcher.Invoke, naming
 * the file from the window type or a given name, cleaned by Sanitize and kept from clashing by
 * Unique. A once-only class key handler and a ribbon command drive these captures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// WindowShot.Capture renders one WPF window to a PNG.
    /// CaptureAllOpen captures every window FindOpenWindows returns.
    /// </summary>
    public static class WindowShot
    {
        /// <summary>
        /// Returns the written path, or null when the window is null or still has no size after a
        /// forced layout. A scale of zero or less is treated as 1. Exceptions from rendering or
        /// file writing propagate to the caller.
        /// </summary>
        public static string Capture(Window w, string folder, string fileName = null,
                                     double scale = 2.0, Color? background = null)
        {
            if (w == null) return null;
            if (scale <= 0) scale = 1;
            string path = null;
            // Invoke runs the lambda to completion before returning, so path is already set when
            // it is read below. The window's WPF objects are touched only on the window's own
            // dispatcher thread.
            w.Dispatcher.Invoke(() =>
            {
                double width = w.ActualWidth, height = w.ActualHeight;
                // Not measured yet (just opened, or hidden behind another window)
                // ActualWidth is 0. Measure off-screen instead of giving up.
                if (width < 1 || height < 1)
                {
                    w.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    w.Arrange(new Rect(w.DesiredSize));
                    w.UpdateLayout();
                    width = w.ActualWidth; height = w.ActualHeight;
                }
                if (width < 1 || height < 1) return;
                // The bitmap's DPI is 96 times scale, so the visual is drawn at its logical size
                // while the pixel count grows. For example, a 400 x 300 window at scale 2 becomes
                // 800 x 600 pixels at 192 DPI. Ceiling rounds partial pixels up, so a width of
                // 300.25 gives 601.
                int pw = (int)Math.Ceiling(width * scale);
                int ph = (int)Math.Ceiling(height * scale);
                if (pw < 1 || ph < 1) return;

                var bmp = new RenderTargetBitmap(pw, ph, 96 * scale, 96 * scale,
                                                 PixelFormats.Pbgra32);
                // With a background, the window is painted through a VisualBrush over a filled
                // rectangle, so its transparent areas take that colour instead of staying
                // transparent in the Pbgra32 image. Stretch.None keeps the window at its own size,
                // and the rectangles use logical units because the DPI applies the scale.
                if (background.HasValue)
                {
                    var dv2 = new DrawingVisual();
                    using (DrawingContext dc = dv2.RenderOpen())
                    {
                        dc.DrawRectangle(new SolidColorBrush(background.Value), null,
                                         new Rect(0, 0, width, height));
                        dc.DrawRectangle(new VisualBrush(w) { Stretch = Stretch.None },
                                         null, new Rect(0, 0, width, height));
                    }
                    bmp.Render(dv2);
                }
                else bmp.Render(w);

                // CreateDirectory does nothing when the folder already exists, so repeated
                // captures into one folder are fine.
                Directory.CreateDirectory(folder);
                string name = string.IsNullOrEmpty(fileName)
                              ? w.GetType().Name : fileName;
                string target = Path.Combine(folder, Sanitize(name) + ".png");
                // Unique is applied before FileMode.Create, which would otherwise overwrite an
                // earlier shot with the same name.
                target = Unique(target);

                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                    enc.Save(fs);
                path = target;
            });
            return path;
        }

        // Windows of this add-in family. Application.Current.Windows covers the
        // application's own windows, PresentationSource.CurrentSources covers any
        // other window still alive in this process. Duplicates are removed by reference.
        public static System.Collections.Generic.List<Window> FindOpenWindows()
        {
            var found = new System.Collections.Generic.List<Window>();
            Action collect = () =>
            {
                var app = Application.Current;
                if (app != null)
                    foreach (Window w in app.Windows)
                        if (Owned(w) && !found.Contains(w)) found.Add(w);
                foreach (PresentationSource s in PresentationSource.CurrentSources)
                {
                    var src = s as System.Windows.Interop.HwndSource;
                    if (src == null || src.RootVisual == null) continue;
                    // The HwndSource root may be a Window or an element hosted inside one.
                    // GetWindow walks up to the hosting window and gives null when there is none,
                    // which Owned then rejects.
                    Window w = src.RootVisual as Window ?? Window.GetWindow(src.RootVisual);
                    if (Owned(w) && !found.Contains(w)) found.Add(w);
                }
            };
            // Without an Application, the calling thread's dispatcher is used. Either way collect
            // runs on the dispatcher's thread, directly or through a blocking Invoke, so found is
            // complete on return.
            var d = Application.Current != null ? Application.Current.Dispatcher
                                                : Dispatcher.CurrentDispatcher;
            if (d.CheckAccess()) collect(); else d.Invoke(collect);
            return found;
        }

        /// <summary>
        /// Null until the first hotkey capture. After that, every hotkey shot in this process goes
        /// into the same timestamped folder.
        /// </summary>
        public static string LastHotkeyFolder { get; private set; }

        /// <summary>
        /// Prevents the class handler from being registered twice, which would capture twice on
        /// each key press.
        /// </summary>
        static bool hotkeyOn;
        public static void EnableHotkey()
        {
            if (hotkeyOn) return;
            hotkeyOn = true;
            // A class handler on Window fires for every Window in the process, and
            // handledEventsToo makes it run even when an earlier handler marked the key handled.
            EventManager.RegisterClassHandler(typeof(Window),
                UIElement.PreviewKeyDownEvent,
                new System.Windows.Input.KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);
        }

        static void OnPreviewKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Control and Shift bits are compared, so both are required and extra
            // modifiers are ignored. For example, Ctrl+Shift+Alt+S qualifies but Ctrl+S does not.
            bool ctrlShiftS = (e.Key == System.Windows.Input.Key.S
                && (System.Windows.Input.Keyboard.Modifiers
                    & (System.Windows.Input.ModifierKeys.Control
                       | System.Windows.Input.ModifierKeys.Shift))
                == (System.Windows.Input.ModifierKeys.Control
                    | System.Windows.Input.ModifierKeys.Shift));
            if (e.Key != System.Windows.Input.Key.F9 && !ctrlShiftS) return;
            var w = s as Window;
            if (w == null) return;
            try
            {
                // Built once, from the desktop, Fx.ShotFolder and a timestamp in the Fx.DFilePart
                // format followed by Fx.S104.
                if (LastHotkeyFolder == null)
                    LastHotkeyFolder = Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                        Fx.ShotFolder, DateTime.Now.ToString(Fx.DFilePart)
                        + Fx.S104);

                // The title flashes only when a file was written. Any exception is swallowed so
                // the key press does not escape into the window.
                if (Capture(w, LastHotkeyFolder) != null) Flash(w);
            }
            catch { }
            // Handled is forced to false, so the key keeps routing to the window's own handlers
            // even if an earlier handler had marked it handled.
            e.Handled = false;
        }

        // The title bar changes for a moment so the screenshot is obviously captured.
        static void Flash(Window w)
        {
            // The title is saved before the Fx.S105 prefix is added, and the timer restores it
            // after 1.5 seconds.
            string original = w.Title;
            w.Title = Fx.S105 + original;
            // A DispatcherTimer ticks on the thread that created it, here the window's UI thread.
            // Stopping inside the first tick makes it fire only once, and the try covers a window
            // that has since closed.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (a, b) =>
            {
                timer.Stop();
                try { w.Title = original; } catch { }
            };
            timer.Start();
        }

        /// <summary>Text summary of the open windows, for ExportShots to show
        /// when the pattern missed. Runs the scan on the UI thread.</summary>
        public static string DescribeOpenWindows()
        {
            // Runs the same scan as FindOpenWindows but without Owned, so loaded or not, sized or
            // not, and windows from any namespace all appear. Each line gives the type name,
            // namespace, size truncated to whole units, IsLoaded and IsVisible.
            var sb = new System.Text.StringBuilder();
            Action collect = () =>
            {
                var seen = new System.Collections.Generic.List<Window>();
                var app = Application.Current;
                sb.AppendLine(app != null
                    ? Fx.S106 + app.Windows.Count + Fx.S107
                    : Fx.S108);
                if (app != null) foreach (Window w in app.Windows)
                    if (w != null && !seen.Contains(w)) seen.Add(w);
                foreach (PresentationSource s in PresentationSource.CurrentSources)
                {
                    var src = s as System.Windows.Interop.HwndSource;
                    if (src == null || src.RootVisual == null) continue;
                    Window w = src.RootVisual as Window ?? Window.GetWindow(src.RootVisual);
                    if (w != null && !seen.Contains(w)) seen.Add(w);
                }
                if (seen.Count == 0) sb.AppendLine(Fx.S109);
                foreach (Window w in seen)
                    sb.AppendLine(Fx.S110
                        + w.GetType().Name + Fx.S111
                        + (w.GetType().Namespace ?? Fx.S112)
                        + Fx.S113 + (int)w.ActualWidth + "x" + (int)w.ActualHeight
                        + Fx.S114 + w.IsLoaded + Fx.S115 + w.IsVisible);
            };
            var d = Application.Current != null ? Application.Current.Dispatcher
                                                : Dispatcher.CurrentDispatcher;
            if (d.CheckAccess()) collect(); else d.Invoke(collect);
            return sb.ToString();
        }

        /// <summary>
        /// A window must have a namespace starting with Fx.S174, compared ordinally. It must also
        /// be loaded and at least 1 x 1, so a window not yet laid out is left out even though
        /// Capture could measure it.
        /// </summary>
        static bool Owned(Window w)
        {
            if (w == null) return false;
            string ns = w.GetType().Namespace;
            if (string.IsNullOrEmpty(ns)) return false;
            if (!ns.StartsWith(QUANOVIO.Shared.Fx.S174, StringComparison.Ordinal)) return false;
            return w.IsLoaded && w.ActualWidth >= 1 && w.ActualHeight >= 1;
        }

        /// <summary>
        /// A window whose capture throws or returns null is skipped while the rest continue, so the
        /// list can be shorter than FindOpenWindows. Every file is named from the window type, so
        /// two windows of one type are told apart by Unique.
        /// </summary>
        public static System.Collections.Generic.List<string> CaptureAllOpen(
            string folder, double scale = 2.0, Color? background = null)
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (Window w in FindOpenWindows())
            {
                try
                {
                    string path = Capture(w, folder, null, scale, background);
                    if (path != null) list.Add(path);
                }
                catch { }
            }
            return list;
        }

        // Windows file names cannot contain \ / : * ? " < > | or a control char.
        static string Sanitize(string s)
        {
            // Each character that Path.GetInvalidFileNameChars lists becomes an underscore. For
            // example, "A:B" becomes "A_B".
            var sb = new System.Text.StringBuilder(s.Length);
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char c in s) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        // Several windows may share one file name.
        static string Unique(string path)
        {
            // Tries n from 2 to 999, putting Fx.S116 and Fx.S117 around the number. If all 998
            // names exist, the original path is returned, and the FileMode.Create write in Capture
            // replaces that file.
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            for (int n = 2; n < 1000; n++)
            {
                string t = Path.Combine(dir, stem + Fx.S116 + n + Fx.S117);
                if (!File.Exists(t)) return t;
            }
            return path;
        }
    }

    /// <summary>
    /// Exports every open add-in window, one PNG each, to the desktop.
    /// Assign to a ribbon button or run from the add-in manager.
    /// Ctrl+Shift+S (or F9) sends just the foreground window - this exports all of them.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ExportShotsCommand : IExternalCommand
    {
        /// <summary>
        /// The ReadOnly transaction means the model is not changed. The command returns Cancelled
        /// when no add-in window is found and Failed when none could be written or something
        /// throws, with the message set in that case; otherwise it returns Succeeded. Unlike the
        /// hotkey folder, this folder name has no Fx.S104 suffix.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            const double SCALE = 2.0;
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Fx.ShotFolder,
                    DateTime.Now.ToString(Fx.DFilePart));

                // CaptureAllOpen scans the windows again, so a window closing in between can still
                // produce zero files; the check below covers that.
                if (WindowShot.FindOpenWindows().Count == 0)
                {
    // FindOpenWindows found nothing, so say what DID exist.
Msg.Show(Lang.T(Fx.S118, Fx.S119)
                    + WindowShot.DescribeOpenWindows());
                    return Result.Cancelled;
                }

                var files = WindowShot.CaptureAllOpen(folder, SCALE);
                if (files.Count == 0)
                {
Msg.Show(Lang.T(Fx.S120, Fx.S121));
                    return Result.Failed;
                }

                // The folder is passed wrapped in Fx.S20 on both sides. A failure to open it is
                // ignored, so the success message still appears.
                try { Process.Start(Fx.S122, Fx.S20 + folder + Fx.S20); } catch { }
Msg.Show(string.Format(Lang.T(Fx.S123, Fx.S124),
                    files.Count, folder));
                return Result.Succeeded;
            }
            catch (Exception x) { message = x.Message; return Result.Failed; }
        }
    }
}
