using System;
using System.Windows;
using System.Windows.Interop;
using QUANOVIO.Shared;

namespace Diagnostics
{
    /// <summary>A modal notice (success or plain notice) in the frame of the add-in's code-built windows.</summary>
    public static class MessageDialog
    {
        public enum DialogKind { Notice, Success }

        /// <summary>
        /// The owner is a Window or a window handle (Revit's main window); <paramref name="buttonText"/>
        /// and <paramref name="note"/> may be null.
        /// </summary>
        public static void Show(DialogKind kind, string title, string message, object owner, string buttonText, string note)
        {
            var w = new Window { ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, SizeToContent = SizeToContent.Height };
            var d = new CheckBoxSelection.MessageDialog(w, title, kind == DialogKind.Success ? "✓" : "i", title, message, 420, double.NaN);
            if (!string.IsNullOrEmpty(note)) d.AddRow(d.CreateBodyText(note, 11.5));
            d.AddButtonBar(new[] { d.CreatePrimaryButton(buttonText ?? Lang.T("확인", "OK"), (_, __) => w.Close(), 90) });
            if (owner is Window ow && ow.IsVisible)
            {
                w.Owner = ow;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (owner is IntPtr handle && handle != IntPtr.Zero)
            {
                new WindowInteropHelper(w).Owner = handle;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            w.ShowDialog();
        }
    }
}
