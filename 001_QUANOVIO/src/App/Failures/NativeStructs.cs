/*
 * Shows the Windows shell folder picker through COM interop and returns the chosen folder's
 * file-system path, and supplies a comparer that orders strings with digit runs compared as
 * numbers. PickPath sets folder-only options, an optional title and an optional start folder,
 * shows the dialog modally, then reads the result item's path.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Failures
{
    internal static partial class ShellPicker
    {
        /// <summary>
        /// Bit flags OR'd together in SetOptions: allow only folders, and only items with a real
        /// file-system location.
        /// </summary>
        private const uint FosPickFolders = 32u;
        private const uint FosForceFileSystem = 64u;
        private const uint SigdnFileSysPath = 2147844096u;

        [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid interfaceId, out IShellItem item);

        /// <summary>
        /// Returns null on cancel or any other nonzero HRESULT from Show; a null or empty title or
        /// start folder is skipped, and a missing or unparsable start folder leaves the default
        /// location.
        /// </summary>
        public static string PickPath(nint owner, string title, string initialFolder = null)
        {
            IFileDialog dialog = (IFileDialog)new FileOpenDialog();
            try
            {
                dialog.SetOptions(FosPickFolders | FosForceFileSystem);
                if (!string.IsNullOrEmpty(title))
                {
                    dialog.SetTitle(title);
                }
                if (!string.IsNullOrEmpty(initialFolder) && System.IO.Directory.Exists(initialFolder))
                {
                    Guid interfaceId = typeof(IShellItem).GUID;
                    // Zero is S_OK; any other HRESULT skips SetFolder instead of throwing.
                    if (SHCreateItemFromParsingName(initialFolder, IntPtr.Zero, ref interfaceId, out IShellItem folder) == 0)
                    {
                        dialog.SetFolder(folder);
                    }
                }
                // Show is PreserveSig, so cancel arrives here as a nonzero HRESULT; the other
                // interface calls throw on failure instead.
                if (dialog.Show(owner) != 0)
                {
                    return null;
                }
                dialog.GetResult(out IShellItem result);
                result.GetDisplayName(SigdnFileSysPath, out string path);
                return path;
            }
            finally
            {
                // Runs on every exit path, including the early null return and exceptions.
                Marshal.ReleaseComObject(dialog);
            }
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(nint bindContext, ref Guid handlerId, ref Guid interfaceId, out nint result);

            void GetParent(out IShellItem parent);

            void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string name);

            void GetAttributes(uint mask, out uint attributes);

            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Member order must match the native vtable, because calls bind by slot position, not by
        /// name.
        /// </summary>
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show(nint owner);

            void SetFileTypes(uint count, nint filterSpec);

            void SetFileTypeIndex(uint index);

            void GetFileTypeIndex(out uint index);

            void Advise(nint events, out uint cookie);

            void Unadvise(uint cookie);

            void SetOptions(uint options);

            void GetOptions(out uint options);

            void SetDefaultFolder(IShellItem folder);

            void SetFolder(IShellItem folder);

            void GetFolder(out IShellItem folder);

            void GetCurrentSelection(out IShellItem item);

            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);

            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);

            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);

            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);

            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);

            void GetResult(out IShellItem item);

            void AddPlace(IShellItem item, uint alignment);

            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);

            void Close(int result);

            void SetClientGuid(ref Guid guid);

            void ClearClientData();

            void SetFilter(nint filter);

            void GetResults(out IShellItemArray items);

            void GetSelectedItems(out IShellItemArray items);
        }
    
    }

    /// <summary>
    /// StrCmpLogicalW compares digit runs by numeric value, so "Sheet2" sorts before "Sheet10".
    /// </summary>
    internal class LogicalStringComparer : System.Collections.Generic.IComparer<string>
    {
        [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string x, string y);

        public int Compare(string x, string y)
        {
            return StrCmpLogicalW(x, y);
        }
    }
}
