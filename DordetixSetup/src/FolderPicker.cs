/*
 * Shows the Windows folder-choosing dialog and returns the chosen folder as a file-system path, or
 * null if the user cancels or the dialog fails to show. Pick creates the shell's file-open dialog
 * COM object and switches it to folders that exist on disk. It sets the title and, if one parses,
 * a starting folder, then shows the dialog modally over the owner window. The picked item's
 * file-system display name is the string returned. Each call builds and releases its own dialog,
 * so no state is kept between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Dordetix.Setup
{
    /* El selector de carpetas de Windows (IFileOpenDialog con FOS_PICKFOLDERS). */
    static class FolderPicker
    {
        /// <summary>
        /// The Guid here is the dialog's CLSID: `new FileOpenDialog()` makes the runtime create the
        /// COM object, and the cast to IFileDialog in Pick is a QueryInterface on it.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        class FileOpenDialog
        {
        }

        // IFileDialog with IModalWindow's Show first, every method up to GetResult in vtable
        // order, as declared in ShObjIdl_core.h.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        interface IFileDialog
        {
            /// <summary>
            /// PreserveSig hands back Show's HRESULT as an int instead of throwing, which is what
            /// lets Pick turn a cancel into a null result.
            /// </summary>
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr filterSpec);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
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
        }

        // Every method up to GetDisplayName, in vtable order.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        interface IShellItem
        {
            void BindToHandler(IntPtr bindCtx, ref Guid handler, ref Guid iid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }

        /// <summary>
        /// Returns its HRESULT as an int, 0 being S_OK. CharSet.Unicode passes the path as UTF-16,
        /// the form this wide-character shell function takes.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr bindCtx, ref Guid iid, out IShellItem item);

        /// <summary>
        /// FOS_PICKFOLDERS makes the dialog choose folders instead of files. FOS_FORCEFILESYSTEM
        /// limits it to items with a real file-system path, so the SIGDN_FILESYSPATH request after
        /// Show has a path to give.
        /// </summary>
        const uint FOS_PICKFOLDERS = 0x20;
        const uint FOS_FORCEFILESYSTEM = 0x40;
        const uint SIGDN_FILESYSPATH = 0x80058000;

        public static string Pick(IntPtr owner, string title, string startFolder)
        {
            var dialog = (IFileDialog)new FileOpenDialog();

            try
            {
                // The new flags are ORed onto the dialog's current options, so its default
                // behaviour is kept and only folder picking and file-system items are added.
                dialog.GetOptions(out var options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);
                dialog.SetTitle(title);

                // A start folder that cannot be parsed is skipped and the dialog opens where
                // Windows chooses.
                var iid = typeof(IShellItem).GUID;
                // The iid passed is IShellItem's own GUID, so the returned pointer matches the out
                // type. Only S_OK counts: any other code, S_FALSE included, leaves the dialog's
                // default folder.
                if (!string.IsNullOrEmpty(startFolder) &&
                    SHCreateItemFromParsingName(startFolder, IntPtr.Zero, ref iid, out var start) == 0)
                    dialog.SetFolder(start);

                // Any failure HRESULT, cancelling included (ERROR_CANCELLED), means no folder.
                if (dialog.Show(owner) != 0)
                    return null;

                // Reached only after Show returned 0. GetResult and GetDisplayName have no
                // PreserveSig, so a failing HRESULT from either throws a COMException, and the
                // finally below still runs.
                dialog.GetResult(out var item);
                item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
                return path;
            }
            finally
            {
                // FinalReleaseComObject drops the wrapper's hold on the dialog now, on every exit
                // path, instead of leaving it to the garbage collector.
                Marshal.FinalReleaseComObject(dialog);
            }
        }
    }
}
