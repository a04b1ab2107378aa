using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace QUANOVIO.Shared
{
    /// <summary>The add-in's message boxes and notices, and the drop shadow of its borderless cards.</summary>
    public static class Msg
    {
        public const string JsonFilterJp = "JSON ファイル (*.json)|*.json";
        public const string JsonFilterCn = "JSON 文件 (*.json)|*.json";

        /// <summary>Modal message box, owned by the given window when there is one.</summary>
        public static MessageBoxResult Show(Window owner, string message, string title = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            // A window that is not shown can't own the box.
            if (owner != null && owner.IsVisible)
                return MessageBox.Show(owner, message ?? "", title ?? "", button, icon);
            return MessageBox.Show(message ?? "", title ?? "", button, icon);
        }

        public static MessageBoxResult Show(string message, string title = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return Show((Window)null, message, title, button, icon);
        }

        /// <summary>
        /// A notice may come from an ExternalEvent handler or a worker thread; it is shown on the
        /// owner's (or the application's) UI thread.
        /// </summary>
        public static MessageBoxResult Notify(Window owner, string message, string title = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                return Show(owner, message, title, button, icon);
            return dispatcher.Invoke(() => Show(owner, message, title, button, icon));
        }

        public static MessageBoxResult Notify(string message, string title = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            return Notify((Window)null, message, title, button, icon);
        }

        /// <summary>True when the file may be written: it doesn't exist yet, or the user agrees to replace it.</summary>
        public static bool ConfirmOverwrite(Window owner, string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;
            return Show(owner,
                Lang.T("파일이 이미 있습니다. 덮어쓸까요?\n", "The file already exists. Replace it?\n") + path,
                Lang.T("덮어쓰기 확인", "Confirm overwrite"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Asks with one button per option. Returns the index of the pressed button, or -1 when the
        /// dialog is closed another way.
        /// </summary>
        public static int Choose(Window owner, string message, string title, string[] options)
        {
            int chosen = -1;
            var w = new Window
            {
                Title = title ?? "",
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                MinWidth = 320,
                MaxWidth = 560,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (owner != null && owner.IsVisible) w.Owner = owner; else AttachOwner(w);
            var root = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
            root.Children.Add(new TextBlock { Text = message ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            for (int i = 0; i < (options?.Length ?? 0); i++)
            {
                int index = i;
                var b = new Button { Content = options[i], MinWidth = 88, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
                b.Click += (_, __) => { chosen = index; w.Close(); };
                row.Children.Add(b);
            }
            root.Children.Add(row);
            w.Content = root;
            w.ShowDialog();
            return chosen;
        }

        /// <summary>Makes Revit's main window the owner, so the dialog stays above Revit and centres on it.</summary>
        public static void AttachOwner(Window w)
        {
            if (w == null || w.Owner != null) return;
            try
            {
                IntPtr main = Process.GetCurrentProcess().MainWindowHandle;
                if (main != IntPtr.Zero) new WindowInteropHelper(w).Owner = main;
            }
            catch { }
        }

        /// <summary>Fills the text block from text where **marks** enclose bold parts.</summary>
        public static TextBlock BoldMarks(TextBlock tb, string text)
        {
            string[] parts = (text ?? "").Split(new[] { "**" }, StringSplitOptions.None);
            tb.Inlines.Clear();
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                // Odd pieces lie between a pair of marks.
                if (i % 2 == 1) tb.Inlines.Add(new Bold(new Run(parts[i])));
                else tb.Inlines.Add(new Run(parts[i]));
            }
            return tb;
        }

        /// <summary>
        /// Wraps a card for a transparent, borderless window: the card gets a soft drop shadow and
        /// the wrapper leaves <paramref name="size"/> pixels around it for the shadow to show.
        /// </summary>
        public static Border WithShadow(Border card, int size, bool dark)
        {
            card.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = size,
                ShadowDepth = 2,
                Direction = 270,
                // A dark card on a dark desktop needs a denser shadow to stand out.
                Opacity = dark ? 0.6 : 0.3
            };
            return new Border { Background = Brushes.Transparent, Padding = new Thickness(size), Child = card };
        }

        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format ?? "", args);
        }

        /// <summary>The CSV window's texts; each is a key of the program's string table.</summary>
        public static class Csv
        {
            public static string WindowTitle => "WindowTitle";
            public static string SelectExportPath => "SelectExportPath";
            public static string en_SelectExportPath => "en_SelectExportPath";
            public static string SetExportFolder => "SetExportFolder";
            public static string en_SetExportFolder => "en_SetExportFolder";
            public static string Err_CreateFolder => "Err_CreateFolder";
            public static string en_Err_CreateFolder => "en_Err_CreateFolder";
            public static string ExportFmt => "ExportFmt";
            public static string en_ExportFmt => "en_ExportFmt";
            public static string ExportTitle => "ExportTitle";
            public static string en_ExportTitle => "en_ExportTitle";
            public static string ExportFailed => "ExportFailed";
            public static string en_ExportFailed => "en_ExportFailed";
            public static string ExportResult_SkippedFmt => "ExportResult_SkippedFmt";
            public static string en_ExportResult_SkippedFmt => "en_ExportResult_SkippedFmt";
            public static string en_TypeNameSeparator => "en_TypeNameSeparator";
            public static string ExportResultFmt => "ExportResultFmt";
            public static string en_ExportResultFmt => "en_ExportResultFmt";
            public static string ExportComplete => "ExportComplete";
            public static string en_ExportComplete => "en_ExportComplete";
            public static string ImportPickerFmt => "ImportPickerFmt";
            public static string CsvFileFilter => "CsvFileFilter";
            public static string en_CsvFileFilter => "en_CsvFileFilter";
            public static string ImportFmt => "ImportFmt";
            public static string en_ImportFmt => "en_ImportFmt";
            public static string ImportTitle => "ImportTitle";
            public static string en_ImportTitle => "en_ImportTitle";
            public static string ImportFailed => "ImportFailed";
            public static string en_ImportFailed => "en_ImportFailed";
            public static string UI_ExportedFmt => "UI_ExportedFmt";
            public static string en_UI_ExportedFmt => "en_UI_ExportedFmt";
            public static string UI_NotExported => "UI_NotExported";
            public static string en_UI_NotExported => "en_UI_NotExported";
        }
    }
}
