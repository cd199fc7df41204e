/*
 * Base for the overlay windows: a borderless, transparent, topmost window that stays out of the
 * taskbar and does not take focus when shown. Once the native handle exists, it adds the
 * click-through, no-activate and tool-window styles. Subclasses use Handle to change those styles
 * or to pin the window on top again.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Dordetix.App
{
    // Ventana siempre encima, sin marco y de paso por el clic (WS_EX_TRANSPARENT),
    // para superponerse al juego sin robarle el mouse.
    internal abstract class OverlayWindowBase : Window
    {
        /// <summary>
        /// Zero until SourceInitialized runs; callers check for zero before using it.
        /// </summary>
        protected nint Handle;

        protected OverlayWindowBase()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Focusable = false;
            FontFamily = Ui.Font;
            UseLayoutRounding = true;
            Title = "LorvaZo, llamada";
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            SourceInitialized += (s, e) =>
            {
                Handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // The tool-window style keeps the window out of Alt+Tab; the other two styles let
                // clicks and focus stay with the window underneath.
                Native.SetExStyle(Handle, Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW, 0);
            };
        }

        /// <summary>
        /// Does nothing until the native handle exists.
        /// </summary>
        public void StayOnTop() { if (Handle != IntPtr.Zero) Native.KeepOnTop(Handle); }
        public nint Hwnd => Handle;
    }
}
