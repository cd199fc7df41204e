using System;
using System.Runtime.InteropServices;

namespace Dordetix.Setup
{
    /* Win32 del instalador: avisarle al shell que cambiaron accesos y asociaciones. */
    static class Native
    {
        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        public static void NotifyShell()
        {
            // SHCNE_ASSOCCHANGED goes with SHCNF_IDLIST and no items.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
