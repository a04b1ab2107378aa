/*
 * Provides a Revit external command that opens one modeless view-editor window, together with
 * per-document XML storage of saved view positions and a small rename dialog. Execute creates the
 * window, handler and external event together whenever no usable window exists. It makes Revit's
 * main window the owner, and clears all three static fields when the window closes. ViewEditStore
 * turns a document into a key from its path or title and hashes that key into a file name under
 * the application-data folder. It then reads or writes the whole SavedViewPosition list with
 * XmlSerializer. RenameDialog exposes the trimmed text through NewName once the user confirms
 * non-blank input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace QUANOVIO.ViewEdit
{
    /// <summary>改名输入框</summary>
    public class RenameDialog : System.Windows.Window
    {
        private readonly System.Windows.Controls.TextBox _input;
        /// <summary>
        /// Trimmed on every read, so callers should read it after ShowDialog returns true.
        /// </summary>
        public string NewName => _input.Text.Trim();

        public RenameDialog(string current)
        {
            Title = QUANOVIO.Shared.Lang.T("重命名扫描区", "Rename scan region"); Width = 340; Height = 128;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF4, 0xF4));

            var grid = new Grid { Margin = new Thickness(16, 14, 16, 14) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Fixed 10-pixel spacer row between the text box and the button bar.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _input = new TextBox
            {
                Text = current, FontSize = 13, Padding = new Thickness(8, 5, 8, 5),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xB4))
            };
            // Enter goes through Commit so blank text cannot close the dialog as accepted. Setting
            // DialogResult closes the window, which WPF only permits when the dialog was opened
            // with ShowDialog.
            _input.KeyDown += (_, k) => { if (k.Key == Key.Enter) Commit(); if (k.Key == Key.Escape) DialogResult = false; };
            Grid.SetRow(_input, 0);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var cancel = new Button { Content = QUANOVIO.Shared.Lang.T("取消", "Cancel"), Width = 70, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            cancel.Click += (_, __) => DialogResult = false;
            var ok = new Button { Content = QUANOVIO.Shared.Lang.T("确定", "OK"), Width = 70, Height = 30, Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x57, 0x9A)), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0) };
            ok.Click += (_, __) => Commit();
            bar.Children.Add(cancel); bar.Children.Add(ok);
            Grid.SetRow(bar, 2);

            grid.Children.Add(_input); grid.Children.Add(bar);
            Content = grid;
            // Focusing and selecting all on load lets typing replace the current name at once.
            Loaded += (_, __) => { _input.Focus(); _input.SelectAll(); };
        }

        /// <summary>
        /// Checks the untrimmed text: "  " leaves the dialog open, while "  A " closes it and
        /// NewName yields "A".
        /// </summary>
        private void Commit() { if (!string.IsNullOrWhiteSpace(_input.Text)) DialogResult = true; }
    }

    /// <summary>
    /// 已保存的视图位置。按文档存盘。
    /// 除位置外还另存：已应用的视口Id、重心/比例尺、旋转角、材料标签的拖改偏移与引线长度、裁剪范围。
    /// </summary>
    [Serializable]
    public class SavedViewPosition
    {
        /// <summary>
        /// The constructor assigns a fresh GUID. On deserialization XmlSerializer runs that
        /// constructor first and then overwrites Id and SavedAt with the stored values.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }

        // —— 已应用到的视口（Id） ——
        public List<long> AppliedViewportIds { get; set; } = new List<long>();

        // —— 位置 ——
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        // —— 比例 / 旋转 ——
        public int Scale { get; set; }
        public int Rotation { get; set; }

        // —— 材料标签拖改布局 ——
        public bool HasLabelData { get; set; }
        /// <summary>
        /// Meaningful only when HasLabelData is true; the crop fields rely on HasCropData the same
        /// way.
        /// </summary>
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
        public double LabelLineLength { get; set; }

        // —— 裁剪范围 ——
        public bool HasCropData { get; set; }
        public double CropMinX { get; set; }
        public double CropMinY { get; set; }
        public double CropMaxX { get; set; }
        public double CropMaxY { get; set; }

        public DateTime SavedAt { get; set; }

        public SavedViewPosition() { Id = Guid.NewGuid().ToString(); SavedAt = DateTime.Now; }
    }

    /// <summary>视图位置本地存储（%APPDATA%，版本化）</summary>
    public static class ViewEditStore
    {
        private static string Dir
        {
            get
            {
                // Recomputed on every access, and the directory is created if it is missing, so
                // callers never need to create it.
                var d = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    QUANOVIO.Shared.BrandInfo.NewStorageFolder, "ViewEdit");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d); return d;
            }
        }

        /// <summary>按文档路径生成唯一键</summary>
        public static string GetDocKey(Document doc)
        {
            // A null document, or any exception while reading its path or title, falls back to the
            // shared key "NoDoc".
            if (doc == null) return "NoDoc";
            try
            {
                var p = doc.PathName;
                // Lowercasing makes "C:\P\A.rvt" and "c:\p\a.rvt" map to the same key and
                // therefore the same file.
                if (!string.IsNullOrEmpty(p)) return p.ToLowerInvariant();
                // Unsaved documents are keyed by title, so two unsaved documents with the same
                // title share one stored list.
                return "Unsaved_" + (doc.Title ?? "NoDoc").ToLowerInvariant();
            }
            catch { return "NoDoc"; }
        }

        private static string FileFor(string docKey)
        {
            // A null key is hashed as "NoDoc", the same as a null document, so both land in one
            // file.
            return System.IO.Path.Combine(Dir, "v13_" + Hash(docKey ?? "NoDoc") + ".xml");
        }
        private static string Hash(string s)
        {
            uint h = 2166136261u;
            // Each character is XORed into the running value, which is then multiplied with
            // unsigned wraparound. Changing either constant or the X8 format renames every file,
            // so lists saved earlier would no longer be found.
            foreach (var c in s) { h ^= c; h *= 16777619u; }
            return h.ToString("X8");
        }

        public static List<SavedViewPosition> Load(string docKey)
        {
            try
            {
                var p = FileFor(docKey);
                // A missing file, or any failure while reading or parsing it, yields a new empty
                // list rather than an exception.
                if (!File.Exists(p)) return new List<SavedViewPosition>();
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(List<SavedViewPosition>));
                using (var r = new StreamReader(p))
                    return (List<SavedViewPosition>)xs.Deserialize(r);
            }
            catch { return new List<SavedViewPosition>(); }
        }

        public static void Save(string docKey, IEnumerable<SavedViewPosition> positions)
        {
            try
            {
                // Copies the sequence into a List because the serializer is built for
                // List<SavedViewPosition>. The whole file is rewritten each time, and errors are
                // discarded.
                var list = new List<SavedViewPosition>(positions);
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(List<SavedViewPosition>));
                using (var w = new StreamWriter(FileFor(docKey))) xs.Serialize(w, list);
            }
            catch { }
        }
    }

    /// <summary>
    /// 视图编辑器（ExternalCommand）。
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewEditCommand : IExternalCommand
    {
        /// <summary>
        /// Static fields keep one window, handler and event alive across repeated runs of the
        /// command.
        /// </summary>
        private static ViewEditWindow _window;
        private static ExternalEvent _exEvent;
        private static ViewEditHandler _handler;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Returns Cancelled without opening anything when the license check fails.
                if (!QUANOVIO.License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
                var uiApp = commandData.Application;

                // Rebuilds when there is no window, when it is not loaded, or when ReleaseIfStale
                // returns true for it.
                if (_window == null || !_window.IsLoaded || QUANOVIO.Shared.DocBinding.ReleaseIfStale(_window))
                {
                    // Disposes the previous external event before a new handler and event replace
                    // it.
                    _exEvent?.Dispose();
                    _handler = new ViewEditHandler();
                    _exEvent = QUANOVIO.Shared.SafeEvent.Create(_handler);
                    _window = new ViewEditWindow(_exEvent, _handler, uiApp);

                    // EnsureHandle creates the native handle before Show, so Revit's main window
                    // can be set as owner beforehand.
                    var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                    helper.EnsureHandle();
                    helper.Owner = uiApp.MainWindowHandle;

                    // Resetting the statics on close makes the next Execute build a fresh window,
                    // handler and event.
                    _window.Closed += (s, e) => { _exEvent?.Dispose(); _exEvent = null; _handler = null; _window = null; };
                }

                // Show is modeless, so Execute returns at once while the window keeps running with
                // the event and handler it was built with.
                _window.Show();
                QUANOVIO.Shared.WindowHelper.Restore(_window);
                return Result.Succeeded;
            }
            catch (Exception ex) { message = QUANOVIO.Shared.Lang.T("视图编辑器启动失败：","View editor failed to launch: ") + ex.Message; return Result.Failed; }
        }
    }
}
