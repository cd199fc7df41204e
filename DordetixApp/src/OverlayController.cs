using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Dordetix.Voice;

namespace Dordetix.App
{
    // Une la tira de llamada y los avisos con los atajos globales y el
    // pulsar para hablar.
    internal sealed class OverlayController : IDisposable
    {
        /// <summary>
        /// Hotkey ids are private to this window and must match between RegisterHotKey, the hook
        /// and UnregisterHotKey.
        /// </summary>
        const int HotkeyToggle = 0xC601;
        const int HotkeyMute = 0xC602;

        public HudWindow? Hud;
        public bool HotkeysReady { get; private set; }
        NoticeWindow? _notice;
        HwndSource? _source;
        IntPtr _handle;
        bool _pttDown;
        int _ticks;

        // Los atajos llegan por la ventana dueña aunque no se vea la tira.
        // Si otro programa ya usa alguno, queda anotado en HotkeysReady y en el log.
        public void Attach(Window owner)
        {
            // EnsureHandle creates the handle even if the owner has not been shown, so hotkeys can
            // register at startup.
            _handle = new WindowInteropHelper(owner).EnsureHandle();
            _source = HwndSource.FromHwnd(_handle);
            _source?.AddHook(Hook);

            var o = Svc.Settings.Overlay;
            bool toggleOk = Register(HotkeyToggle, o.ToggleHotkey);
            bool muteOk = Register(HotkeyMute, o.MuteHotkey);
            HotkeysReady = toggleOk && muteOk;
            if (!HotkeysReady) Log.Warn("Overlay: algún atajo global ya lo usa otro programa (" + o.ToggleHotkey + ": " + toggleOk + ", " + o.MuteHotkey + ": " + muteOk + ").");
        }

        bool Register(int id, string text)
        {
            // 0x4000 is MOD_NOREPEAT, so holding the chord fires once; 0x0002, 0x0004 and 0x0001
            // are Ctrl, Shift and Alt.
            uint mods = 0x4000;
            Key key = Key.None;
            foreach (string p in text.Split('+').Select(x => x.Trim()))
            {
                switch (p.ToLowerInvariant())
                {
                    case "ctrl": mods |= 0x0002; break;
                    case "shift": mods |= 0x0004; break;
                    case "alt": mods |= 0x0001; break;
                    // Any other part is parsed as a Key (a bare digit as its D0-D9 key); if none
                    // parses, key stays None and nothing is registered.
                    default: Enum.TryParse(p.Length == 1 && char.IsDigit(p[0]) ? "D" + p : p, true, out key); break;
                }
            }
            return key != Key.None && Native.RegisterHotKey(_handle, id, mods, (uint)KeyInterop.VirtualKeyFromKey(key));
        }

        nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // Other messages return zero without setting handled, so normal window processing
            // continues.
            if (msg != Native.WM_HOTKEY) return IntPtr.Zero;
            int id = wParam.ToInt32();
            if (id == HotkeyToggle) { ToggleControls(); handled = true; }
            else if (id == HotkeyMute && Svc.Voice.Active) { Svc.Voice.SetMuted(!Svc.Voice.Muted); handled = true; }
            return IntPtr.Zero;
        }

        public void ToggleControls()
        {
            // With no active call the hotkey brings up the main window instead.
            if (!Svc.Voice.Active) { ((MainWindow)Application.Current.MainWindow).BringToFront(); return; }
            EnsureHud();
            Hud!.SetInteractive(!Hud.Interactive);
        }

        void EnsureHud()
        {
            if (Hud != null) return;
            Hud = new HudWindow();
            Hud.Show();
        }

        public void Refresh()
        {
            var o = Svc.Settings.Overlay;
            // The strip is kept while controls are open even if the overlay is disabled; while
            // Capture is active it is neither created nor closed.
            bool wanted = Svc.Voice.Active && (o.Enabled || Hud?.Interactive == true) && !Capture.Active;
            if (wanted) { EnsureHud(); Hud!.Update(true); }
            else if (Hud != null && !Capture.Active) { Hud.Close(); Hud = null; }
        }

        // En cada vuelta: pulsar para hablar y refresco de la tira.
        public void Tick()
        {
            var v = Svc.Settings.Voice;
            if (v.Mode == "pulsar" && v.PushToTalkKey != 0)
            {
                // The high bit (0x8000) means the key is down now; the voice service is told only
                // on transitions.
                bool down = (Native.GetAsyncKeyState(v.PushToTalkKey) & 0x8000) != 0;
                if (down != _pttDown) { _pttDown = down; Svc.Voice.SetPushToTalk(down); }
            }
            if (Hud == null) return;
            Hud.Update(false);
            // Re-afirmar "siempre encima" cada tanto para que no quede tapada.
            if (++_ticks % 14 == 0) Hud.StayOnTop();
        }

        // Aviso de la app por encima del juego.
        public void Notify(string title, string text)
        {
            if (Capture.Active) return;
            try
            {
                if (_notice == null)
                {
                    _notice = new NoticeWindow();
                    // Dropping the reference on close means the next notice creates a fresh
                    // window.
                    _notice.Closed += (s, e) => _notice = null;
                }
                _notice.ShowNotice(title, text);
            }
            catch (Exception ex) { Log.Warn("Aviso: " + ex.Message); }
        }

        public void Dispose()
        {
            try { Native.UnregisterHotKey(_handle, HotkeyToggle); Native.UnregisterHotKey(_handle, HotkeyMute); } catch { }
            try { _source?.RemoveHook(Hook); } catch { }
            try { Hud?.Close(); _notice?.Close(); } catch { }
        }
    }
}
