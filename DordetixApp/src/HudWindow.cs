/*
 * Draws the call strip over the game from voice snapshots, in one of two modes. In pass-through
 * mode it only shows people and ignores the mouse. In controls mode it adds a header, a footer
 * with buttons and per-person volume sliders, and takes focus. SetInteractive switches the window
 * styles and focus, then forces a full Update. Update is meant to run repeatedly: it compares
 * string keys built from the snapshot with the keys it stored last time. Rows and buttons are
 * rebuilt only when those keys differ, and an unchanged row is not redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dordetix.Voice;

namespace Dordetix.App
{
    // Tira de llamada del lobby. Dos modos: de paso (clic-through, solo se sigue
    // viendo) y con controles (clic propio, ESC o el mismo atajo la devuelven al
    // juego).
    internal sealed class HudWindow : OverlayWindowBase
    {
        /// <summary>
        /// Outer card; Update sets its opacity and hides it when no row is visible.
        /// </summary>
        readonly Border _card;
        readonly Grid _header = Ui.GridOf("*,auto");
        readonly TextBlock _title = Ui.Text("", 14, "Text", FontWeights.Bold);
        readonly StackPanel _people = new StackPanel();
        readonly StackPanel _footer = new StackPanel();
        readonly TextBlock _problem = Ui.Text("", 12, "Danger", wrap: true);
        readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal };
        readonly StackPanel _column;

        /// <summary>
        /// Rows keyed by PeerId, rebuilt together with _people whenever _structure changes.
        /// </summary>
        readonly Dictionary<string, PersonRow> _rows = new Dictionary<string, PersonRow>();
        /// <summary>
        /// Layout key: the mode plus the ordered peer ids, with "*" marking the local user. For
        /// example, pass-through mode with self "a" and peer "b" gives "False|a*|b". An empty
        /// string never matches, so it forces a rebuild.
        /// </summary>
        string _structure = "";
        /// <summary>
        /// Button key "Muted|Deafened", such as "True|False"; an empty string forces the buttons to
        /// be rebuilt.
        /// </summary>
        string _buttonsKey = "";
        /// <summary>
        /// Window that had the foreground before controls mode began; leaving controls mode gives
        /// focus back to it.
        /// </summary>
        nint _previous;
        public bool Interactive { get; private set; }

        sealed class PersonRow
        {
            public Grid Root;
            public Border Face;
            public TextBlock Name;
            /// <summary>
            /// Three-character look key from Update; an empty string forces the row to be redrawn.
            /// </summary>
            public string State = "";
        }

        public HudWindow()
        {
            _header.Children.Add(Ui.At(_title, 0, 0));
            // The close button in the header only leaves controls mode.
            _header.Children.Add(Ui.At(Ui.IconButton("\uE8BB", "Volver al juego", () => SetInteractive(false), 30, "Btn.Quiet"), 1, 0));
            // A transparent background, unlike no background, lets clicks land on the empty parts
            // of the header so the whole header can be dragged.
            _header.Background = Brushes.Transparent;
            _header.Cursor = Cursors.SizeAll;
            _header.Margin = new Thickness(2, 0, 0, 6);
            // DragMove returns when the button is released, so the saved X and Y are the final
            // position. Any exception from dragging or saving is swallowed.
            _header.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    DragMove();
                    Svc.Settings.Overlay.X = Left;
                    Svc.Settings.Overlay.Y = Top;
                    Svc.Settings.Save();
                }
                catch { }
            };

            _problem.Margin = new Thickness(2, 0, 0, 8);
            _footer.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), Margin = new Thickness(0, 6, 0, 10) });
            _footer.Children.Add(_problem);
            _footer.Children.Add(_buttons);
            // The hint is built once, from the toggle hotkey in the settings at construction time.
            _footer.Children.Add(Ui.M(Ui.Text(Svc.Settings.Overlay.ToggleHotkey + " vuelve al juego. Arrastrá el nombre del lobby para mover la tira.", 11.5, "TextFaint", wrap: true), 2, 10, 0, 2));
            // Both start collapsed, matching the pass-through mode a new window starts in.
            _header.Visibility = _footer.Visibility = Visibility.Collapsed;

            _column = Ui.Col(_header, _people, _footer);
            _card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(224, 20, 17, 24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 10, 14, 10),
                Child = _column,
            };
            Content = _card;

            var screen = SystemParameters.WorkArea;
            var overlay = Svc.Settings.Overlay;
            // The saved X is used only within [work area left − 40, right − 60); otherwise the
            // strip goes 20 px from the left. For example, a 0–1920 work area and a saved X of
            // 1900 fails 1900 < 1860, so Left becomes 20.
            Left = overlay.X.HasValue && overlay.X.Value >= screen.Left - 40 && overlay.X.Value < screen.Right - 60 ? overlay.X.Value : screen.Left + 20;
            // The saved Y is used only within [top − 20, bottom − 60); otherwise the strip goes 90
            // px below the top of the work area.
            Top = overlay.Y.HasValue && overlay.Y.Value >= screen.Top - 20 && overlay.Y.Value < screen.Bottom - 60 ? overlay.Y.Value : screen.Top + 90;

            // Keys only arrive while the window has focus, which controls mode gives it.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && Interactive) { SetInteractive(false); e.Handled = true; }
            };
        }

        public void SetInteractive(bool on)
        {
            // Setting the current mode again does nothing, which stops a repeated call from
            // overwriting _previous with this window.
            if (on == Interactive) return;
            Interactive = on;
            _header.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            _footer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // En modo de paso la tira se ajusta a su contenido.
            _column.Width = on ? 316 : double.NaN;

            // Before the native handle exists, only the visual parts of the mode change are
            // applied.
            if (Handle != IntPtr.Zero)
            {
                if (on)
                {
                    // The foreground window is recorded before Activate, so the recorded window is
                    // still the one that had focus.
                    _previous = Native.GetForegroundWindow();
                    // Removing NOACTIVATE and TRANSPARENT lets the strip take clicks and keyboard
                    // focus.
                    Native.SetExStyle(Handle, 0, Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT);
                    Focusable = true;
                    Activate();
                }
                else
                {
                    // Restores click-through and no-activate, then hands focus back unless nothing
                    // was recorded or the recorded window is this one.
                    Native.SetExStyle(Handle, Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT, 0);
                    Focusable = false;
                    if (_previous != IntPtr.Zero && _previous != Handle) Native.SetForegroundWindow(_previous);
                }
            }

            // Clearing both keys makes Update rebuild every row, so sliders appear or disappear,
            // and rebuild the buttons.
            _structure = "";
            _buttonsKey = "";
            Update(true);
            // Leaving controls mode hides the strip only if the overlay is disabled; otherwise it
            // stays as it was.
            if (!on && !Svc.Settings.Overlay.Enabled) Hide();
            else if (on) Show();
        }

        // Solo se reconstruye lo que cambió.
        public void Update(bool force)
        {
            // Everything below reads one snapshot, so all rows agree with each other.
            var snap = Svc.Voice.Snapshot();
            var o = Svc.Settings.Overlay;
            // The configured opacity applies only in pass-through mode; controls mode is always
            // fully opaque.
            _card.Opacity = Interactive ? 1 : o.Opacity;
            _title.Text = snap.LobbyName.Length > 0 ? snap.LobbyName : "Llamada";

            var structure = Interactive + "|" + string.Join("|", snap.Peers.Select(p => p.PeerId + (p.IsSelf ? "*" : "")));
            if (structure != _structure)
            {
                _structure = structure;
                _rows.Clear();
                _people.Children.Clear();
                foreach (var p in snap.Peers)
                {
                    var row = BuildRow(p);
                    _rows[p.PeerId] = row;
                    _people.Children.Add(row.Root);
                }
            }
            else if (force) foreach (var r in _rows.Values) r.State = "";

            int shown = 0;
            foreach (var p in snap.Peers)
            {
                if (!_rows.TryGetValue(p.PeerId, out PersonRow? row)) continue;
                // With the only-speakers option in pass-through mode, silent people are collapsed;
                // controls mode always shows everyone.
                bool visible = Interactive || !o.OnlySpeakers || p.Speaking;
                row.Root.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible) shown++;

                // For example, someone speaking, unmuted and connected gives "h-c"; the row is
                // redrawn only when this key changes.
                string state = (p.Speaking ? "h" : "-") + (p.Muted ? "m" : "-") + (p.Connected ? "c" : "-");
                if (state == row.State) continue;
                row.State = state;
                // Your own avatar uses the signed-in account's name when there is one, otherwise
                // the peer name.
                row.Face.Child = Ui.Avatar(p.IsSelf ? (Svc.Account.User?.Name ?? p.Name) : p.Name, 30, speaking: p.Speaking, micOff: p.Muted);
                row.Name.Foreground = Ui.Brush(p.Speaking ? "Text" : "TextSoft");
                row.Name.FontWeight = p.Speaking ? FontWeights.Bold : FontWeights.SemiBold;
                row.Root.Opacity = p.Connected ? 1 : 0.45;
            }

            // Hidden rather than Collapsed, so the window keeps its size when nobody is shown in
            // pass-through mode.
            _card.Visibility = shown == 0 && !Interactive ? Visibility.Hidden : Visibility.Visible;
            // The problem line and the buttons exist only in controls mode.
            if (!Interactive) return;

            _problem.Text = snap.Problem ?? "";
            _problem.Visibility = snap.Problem != null ? Visibility.Visible : Visibility.Collapsed;

            // The buttons depend only on the mute and deafen flags, so they are rebuilt only when
            // that pair changes.
            string buttons = snap.Muted + "|" + snap.Deafened;
            if (buttons == _buttonsKey) return;
            _buttonsKey = buttons;
            _buttons.Children.Clear();
            // The handlers toggle the live Svc.Voice state, not the snapshot values captured when
            // the button was built.
            _buttons.Children.Add(Ui.IconButton(snap.Muted ? "\uEC54" : "\uE720", snap.Muted ? "Activar el micrófono" : "Silenciar el micrófono", () => { Svc.Voice.SetMuted(!Svc.Voice.Muted); }, 40, snap.Muted ? "Btn.Danger" : "Btn.Ghost"));
            _buttons.Children.Add(Ui.M(Ui.IconButton(snap.Deafened ? "\uE74F" : "\uE767", snap.Deafened ? "Volver a escuchar" : "Dejar de escuchar", () => { Svc.Voice.SetDeafened(!Svc.Voice.Deafened); }, 40, snap.Deafened ? "Btn.Danger" : "Btn.Ghost"), 6, 0, 0, 0));
            // Leaves controls mode first, so focus goes back before the main window is brought to
            // the front.
            _buttons.Children.Add(Ui.M(Ui.IconButton("\uE8A7", "Abrir LorvaZo", () => { SetInteractive(false); ((MainWindow)Application.Current.MainWindow).BringToFront(); }, 40, "Btn.Ghost"), 6, 0, 0, 0));
            // Leaves controls mode before awaiting StopAsync, so the strip returns to pass-through
            // mode while the call stops.
            var leave = Ui.Button("Salir de la llamada", "Btn.Danger", () => Ui.Run(async () => { SetInteractive(false); await Svc.Voice.StopAsync(); }), icon: "\uE778");
            leave.Height = 40;
            leave.FontSize = 13;
            leave.Padding = new Thickness(12, 0, 14, 0);
            _buttons.Children.Add(Ui.M(leave, 6, 0, 0, 0));
        }

        /// <summary>
        /// Builds a three-column row: avatar, name, and in controls mode a volume slider for anyone
        /// other than you.
        /// </summary>
        PersonRow BuildRow(VoicePeerState p)
        {
            var row = new PersonRow
            {
                Root = Ui.GridOf("auto,*,auto"),
                Face = new Border { Width = 30, Height = 30 },
                // Tu propia fila dice «Vos»; los demás se ven con su nombre.
                Name = Ui.Text(p.IsSelf ? "Vos" : p.Name, 13, "TextSoft", FontWeights.SemiBold),
            };
            // The Face border is left empty here; Update fills it on the first pass, because the
            // new row's look key starts empty.
            row.Root.Margin = new Thickness(5, 5, 0, 5);
            row.Name.Margin = new Thickness(10, 0, 8, 0);
            row.Name.MaxWidth = 150;
            row.Name.HorizontalAlignment = HorizontalAlignment.Left;
            row.Root.Children.Add(Ui.At(row.Face, 0, 0));
            row.Root.Children.Add(Ui.At(row.Name, 1, 0));

            // Rows are rebuilt whenever the mode changes, so sliders exist only while the controls
            // are open.
            if (Interactive && !p.IsSelf)
            {
                // Volume ranges from 0 to 2 and starts at the peer's current value.
                var slider = new Slider { Minimum = 0, Maximum = 2, Value = p.Volume, Width = 126, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Volumen de " + p.Name };
                System.Windows.Automation.AutomationProperties.SetName(slider, "Volumen de " + p.Name);
                // Solo aplica en vivo; el archivo se escribe al soltar el deslizador.
                slider.ValueChanged += (s, e) => Svc.Voice.SetPeerVolume(p.UserId, e.NewValue);
                slider.LostMouseCapture += (s, e) => Svc.Settings.Save();
                slider.LostKeyboardFocus += (s, e) => Svc.Settings.Save();
                row.Root.Children.Add(Ui.At(slider, 2, 0));
            }
            return row;
        }
    }
}
