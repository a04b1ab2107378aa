using System.Runtime.InteropServices;

namespace App.Failures
{
    internal static partial class ShellPicker
    {
        // The shell's file dialog object; PickPath creates it and talks to it through IFileDialog.
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        // Only named by IFileDialog's multi-select slots, which the picker never calls, so no member is declared.
        [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemArray
        {
        }
    }
}
