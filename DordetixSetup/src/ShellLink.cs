/*
 * Creates and reads Windows .lnk shortcut files through the shell's link COM object. Create sets
 * the target path, working directory and description on a new link, then writes it out through
 * IPersistFile. Target loads an existing shortcut read-only and asks it for the file it points to.
 * Each call makes its own link object and releases it in a finally block, so nothing is shared
 * between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Dordetix.Setup
{
    /* Accesos directos .lnk de verdad, hechos por el shell de Windows (IShellLinkW + IPersistFile).
       Se llaman desde un hilo STA: Installer.RunAsync corre el trabajo así. */
    static class ShellLink
    {
        /// <summary>
        /// The Guid is the shell link's CLSID. `new CShellLink()` creates the COM object, and the
        /// casts to IShellLinkW and IPersistFile are QueryInterface calls on that one object.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class CShellLink
        {
        }

        // Every method up to SetPath, in vtable order, as declared in ShObjIdl_core.h.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out ushort hotkey);
            void SetHotkey(ushort hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int size, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pathRel, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// STGM_READ opens the shortcut file for reading only, so Target never changes it.
        /// </summary>
        const int STGM_READ = 0;

        public static void Create(string lnk, string target, string workingDir, string description)
        {
            var link = (IShellLinkW)new CShellLink();

            try
            {
                // These setters only change the in-memory link; nothing reaches disk until the
                // IPersistFile Save that follows. Any failing HRESULT throws a COMException, since
                // no method here uses PreserveSig.
                link.SetPath(target);
                link.SetWorkingDirectory(workingDir);
                link.SetDescription(description);
                ((IPersistFile)link).Save(lnk, true);
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }

        /* El archivo al que apunta el acceso, o "" si no apunta a ninguno. */
        public static string Target(string lnk)
        {
            var link = (IShellLinkW)new CShellLink();

            try
            {
                ((IPersistFile)link).Load(lnk, STGM_READ);
                // 32768 characters holds the longest extended-length Windows path (32,767
                // characters plus the terminator), so GetPath always has room for the whole path.
                var path = new StringBuilder(32768);
                // IntPtr.Zero for the find-data pointer asks only for the path string, without
                // WIN32_FIND_DATA details about the target.
                link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
                return path.ToString();
            }
            finally
            {
                // Released in finally, so a shortcut that is missing or unreadable, which makes
                // Load throw, still frees the link object.
                Marshal.FinalReleaseComObject(link);
            }
        }
    }
}
