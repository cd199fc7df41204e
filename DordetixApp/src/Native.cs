/*
 * Wraps the Win32 calls that the overlay windows and global hotkeys use. SetExStyle and GetExStyle
 * read and write extended window styles through the pointer-sized 64-bit entry points. Other
 * helpers enumerate top-level windows, pin a window topmost, and move or force the foreground.
 * Synthetic key events stand in for a ctrl+shift shortcut and for the alt tap that ForceForeground
 * relies on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Dordetix.App
{
    // Win32 mínimo para las ventanas superpuestas clic-through y los atajos globales.
    internal static class Native
    {
        /// <summary>
        /// Standard Win32 values: the extended-style index, the extended-style bits, and the hotkey
        /// window message.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TRANSPARENT = 0x00000020;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int WM_HOTKEY = 0x0312;

        /// <summary>
        /// The "W" pointer-sized entry points; only SetExStyle and GetExStyle call these two.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        static extern IntPtr GetWindowLongPtr64(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        static extern IntPtr SetWindowLongPtr64(IntPtr hwnd, int index, IntPtr value);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        // Estado de una tecla ahora mismo: para la pulsación configurable.
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vk);

        // Para devolver el foco a la ventana que lo tenía.
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        // Todas las ventanas de nivel superior, en orden Z.
        delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumProc proc, IntPtr lParam);

        /// <summary>
        /// The callback always returns true, so enumeration runs over every window, and the list is
        /// complete when EnumWindows returns.
        /// </summary>
        public static List<IntPtr> TopLevelOrder()
        {
            var order = new List<IntPtr>();
            EnumWindows((hwnd, l) => { order.Add(hwnd); return true; }, IntPtr.Zero);
            return order;
        }

        // Simula la pulsación de ctrl+mayús+tecla.
        public static void PressCtrlShift(Key key)
        {
            // Converts the WPF key to its virtual-key code, which keybd_event takes as a byte.
            byte vk = (byte)KeyInterop.VirtualKeyFromKey(key);
            // Presses the modifiers, then the key, and releases them in reverse order; flag 0x2
            // marks a release.
            keybd_event(0x11, 0, 0, UIntPtr.Zero);
            keybd_event(0x10, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, 0x2, UIntPtr.Zero);
            keybd_event(0x10, 0, 0x2, UIntPtr.Zero);
            keybd_event(0x11, 0, 0x2, UIntPtr.Zero);
        }

        [DllImport("user32.dll")]
        static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        // Windows solo cede el primer plano si quien lo pide acaba de recibir
        // una entrada; simulando un toquecito de alt nos habilitamos.
        public static void ForceForeground(IntPtr hwnd)
        {
            keybd_event(0x12, 0, 0, UIntPtr.Zero);
            keybd_event(0x12, 0, 0x2, UIntPtr.Zero);
            SetForegroundWindow(hwnd);
        }

        /// <summary>
        /// Read-modify-write of the extended style; a bit in both add and remove ends up cleared.
        /// For example, ex 0x20 with add 0x80 and remove 0x20 gives 0x80.
        /// </summary>
        public static void SetExStyle(IntPtr hwnd, int add, int remove)
        {
            long ex = GetWindowLongPtr64(hwnd, GWL_EXSTYLE).ToInt64();
            ex = (ex | add) & ~(long)remove;
            SetWindowLongPtr64(hwnd, GWL_EXSTYLE, new IntPtr(ex));
        }

        // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
        public static void KeepOnTop(IntPtr hwnd) => SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, 0x0013);

        /// <summary>
        /// Returns the raw extended-style bits from the same 64-bit call that SetExStyle uses.
        /// </summary>
        public static long GetExStyle(IntPtr hwnd) => GetWindowLongPtr64(hwnd, GWL_EXSTYLE).ToInt64();

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        /// <summary>
        /// Sequential layout keeps the field order the Win32 POINT and RECT structures expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

        /// <summary>
        /// The special insert-after handle -1 that KeepOnTop passes to SetWindowPos to place the
        /// window in the topmost band.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const int WS_EX_TOPMOST = 0x00000008;
    }
}
