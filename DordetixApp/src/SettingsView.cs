/*
 * Builds the settings page in sections: the account, closing to the tray, the in-game call strip
 * with its opacity slider, the voice mode and push-to-talk key, the library folders, and the
 * version with any update. Each control writes into Svc.Settings and then calls Save. Save reports
 * a failure with a log line and a toast, and calls Svc.Invalidate either way. Refresh rebuilds
 * only when a fingerprint of the user, the login state, the voice settings, the folders and the
 * update state changes. AddFolder picks a folder, rejects duplicates, saves and rescans.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dordetix.App;

/// <summary>La página Ajustes: la cuenta, la ventana, la tira de la llamada, la voz, las carpetas de juegos y la versión.</summary>
internal sealed class SettingsView : Border
{
    private MainWindow Window => (MainWindow)Application.Current.MainWindow;

    private readonly StackPanel _page = new() { Margin = new Thickness(32, 8, 32, 32), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
    private string _key = "";

    public SettingsView()
    {
        Child = Ui.Scroll(_page, false);
    }

    private static void Save()
    {
        try
        {
            Svc.Settings.Save();
        }
        catch (Exception e)
        {
            Log.Warn("Ajustes: " + e.Message);
            Svc.Toast("No pudimos guardar los ajustes. Probá de nuevo.", true);
        }
        Svc.Invalidate();
    }

    /// <summary>
    /// 0 means no key and reads as ninguna; other codes go through WPF's virtual-key mapping, so
    /// 0x41 shows as A.
    /// </summary>
    private static string KeyName(int vk) => vk == 0 ? "ninguna" : KeyInterop.KeyFromVirtualKey(vk).ToString();

    /// <summary>
    /// Null children are skipped, which lets callers pass optional rows such as keyRow directly.
    /// </summary>
    private static Border Section(string title, params UIElement?[] children)
    {
        var col = Ui.Col(Ui.M(Ui.Text(title, 16, "Text", FontWeights.Bold), 0, 0, 0, 10));
        foreach (var c in children)
        {
            if (c is not null)
            {
                col.Children.Add(c);
            }
        }
        return new Border
        {
            Background = Ui.Brush("Surface"),
            BorderBrush = Ui.Brush("Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20, 16, 20, 18),
            Margin = new Thickness(0, 0, 0, 12),
            Child = col
        };
    }

    /// <summary>
    /// IsChecked is set in the initializer before the handlers are attached, so building the switch
    /// never calls changed; afterwards, each toggle passes the new value.
    /// </summary>
    private static FrameworkElement Switch(string label, bool value, Action<bool> changed)
    {
        var toggle = new CheckBox { Style = Ui.Style("Switch"), IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        toggle.Content = Ui.Text(label, 14, "Text", null, true);
        AutomationProperties.SetName(toggle, label);
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    private static Button Small(Button b)
    {
        b.Height = 34;
        b.FontSize = 13;
        b.Padding = new Thickness(14, 0, 14, 0);
        return b;
    }

    public void Refresh()
    {
        var me = Svc.Account.User;
        var voice = Svc.Settings.Voice;
        var update = Updater.Available;
        // True while any launcher download is active; in that case the update button below is
        // hidden.
        var updating = Svc.Downloads.Items.Any(i => i.IsLauncher && i.Active);
        // Overlay options and CloseToTray are left out of the key, so toggling them keeps the page
        // as it is and the controls already show the new state.
        var key = new StringBuilder()
            .Append(me?.Id).Append(me?.Name).Append(Svc.LoginPending).Append('|')
            .Append(voice.Mode).Append(voice.PushToTalkKey).Append('|')
            .Append(string.Join(";", Svc.Settings.AllLibraryFolders())).Append('|')
            .Append(update?.Version).Append(updating);
        // Rebuilt only when something shown changed, so a slider being dragged is never replaced.
        if (key.ToString() == _key)
        {
            return;
        }
        _key = key.ToString();
        _page.Children.Clear();
        _page.Children.Add(Ui.M(Ui.Text("Ajustes", 28, "Text", FontWeights.Black), 0, 16, 0, 16));

        // Cuenta
        if (me is null)
        {
            // While a login is pending, the button reads as waiting and is disabled; LoginPending
            // is in the key, so the next Refresh after it changes redraws the button.
            var login = Small(Ui.Button(Svc.LoginPending ? "Esperando al navegador…" : "Entrar con Dordetix ID",
                "Btn.Primary", () => _ = Ui.Run(Svc.LoginAsync)));
            login.IsEnabled = !Svc.LoginPending;
            login.HorizontalAlignment = HorizontalAlignment.Left;
            _page.Children.Add(Section("Cuenta",
                Ui.M(Ui.Text("Entrá con tu Dordetix ID para ver a tus amigos, chatear y armar llamadas.", 13.5, "TextSoft", null, true), 0, 0, 0, 12),
                login));
        }
        else
        {
            var account = Ui.GridOf("auto,*,auto", "");
            account.Children.Add(Ui.At(Ui.Avatar(me.Name, 44), 0, 0, 1, 1));
            account.Children.Add(Ui.At(Ui.M(Ui.Col(
                Ui.Text(me.Name, 15, "Text", FontWeights.SemiBold),
                Ui.Text("Tu código: " + me.Code, 13, "TextSoft")), 12, 0, 0, 0), 1, 0, 1, 1));
            account.Children.Add(Ui.At(Small(Ui.Button("Cerrar sesión", "Btn.Ghost", () => _ = Ui.Run(Svc.LogoutAsync), "\uE7E8")), 2, 0, 1, 1));
            _page.Children.Add(Section("Cuenta", account));
        }

        // Ventana
        _page.Children.Add(Section("Ventana",
            Switch("Al cerrar la ventana, LorvaZo sigue junto al reloj para avisarte de tus amigos", Svc.Settings.CloseToTray,
                on => { Svc.Settings.CloseToTray = on; Save(); })));

        // La tira de la llamada
        var overlay = Svc.Settings.Overlay;
        // P0 shows the 0.3–1 opacity as a whole percentage, so 0.85 reads as 85 percent.
        var opacityLabel = Ui.Text($"Opacidad: {overlay.Opacity:P0}", 13, "TextSoft");
        var opacity = new Slider { Minimum = 0.3, Maximum = 1, Value = overlay.Opacity, Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        AutomationProperties.SetName(opacity, "Opacidad de la tira");
        opacity.ValueChanged += (_, e) =>
        {
            // Rounded to two decimals, so dragging stores values such as 0.47 rather than long
            // fractions.
            overlay.Opacity = Math.Round(e.NewValue, 2);
            opacityLabel.Text = $"Opacidad: {overlay.Opacity:P0}";
            Svc.Invalidate();
        };
        // Applied live; the file is written when the slider is let go.
        opacity.LostMouseCapture += (_, _) => Save();
        // Changes made with the keyboard are saved when focus leaves the slider.
        opacity.LostKeyboardFocus += (_, _) => Save();
        _page.Children.Add(Section("Llamada encima del juego",
            Switch("Mostrar la tira de la llamada encima del juego", overlay.Enabled, on => { overlay.Enabled = on; Save(); }),
            Switch("Mostrar solo a quien está hablando", overlay.OnlySpeakers, on => { overlay.OnlySpeakers = on; Save(); }),
            Ui.M(opacityLabel, 0, 10, 0, 0), opacity,
            Ui.M(Ui.Text($"{overlay.ToggleHotkey}: abre o cierra los controles de la llamada, desde el juego.", 13, "TextSoft", null, true), 0, 14, 0, 2),
            Ui.Text($"{overlay.MuteHotkey}: silencia o activa el micrófono.", 13, "TextSoft", null, true)));

        // Voz
        var push = voice.Mode == "pulsar";
        // The active mode is drawn as Btn.Primary. The stored values are voz and pulsar, and Mode
        // is in the key, so after a click the next Refresh swaps the styles and shows or hides the
        // key row.
        var modes = Ui.Row(
            Small(Ui.Button("Detección de voz", push ? "Btn.Ghost" : "Btn.Primary", () => { voice.Mode = "voz"; Save(); })),
            Ui.M(Small(Ui.Button("Pulsar para hablar", push ? "Btn.Primary" : "Btn.Ghost", () => { voice.Mode = "pulsar"; Save(); })), 6, 0, 0, 0));
        UIElement? keyRow = null;
        if (push)
        {
            var change = Small(Ui.Button("Cambiar la tecla", "Btn.Ghost", null));
            // One waiting flag per rebuild, shared by the click, focus and key handlers in this
            // closure.
            var waiting = false;
            void Wait(bool on)
            {
                waiting = on;
                change.Content = on ? "Apretá una tecla…" : "Cambiar la tecla";
            }
            change.Click += (_, _) => Wait(true);
            // While it waits, the next key pressed on the button is the one; Escape or leaving
            // the button cancels.
            change.LostKeyboardFocus += (_, _) => Wait(false);
            change.PreviewKeyDown += (_, e) =>
            {
                if (!waiting)
                {
                    return;
                }
                e.Handled = true;
                Wait(false);
                // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
                var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
                // Escape maps to 0, which skips the save and keeps the previous key.
                var vk = pressed == Key.Escape ? 0 : KeyInterop.VirtualKeyFromKey(pressed);
                if (vk != 0)
                {
                    voice.PushToTalkKey = vk;
                    Save();
                }
            };
            keyRow = Ui.M(Ui.Row(
                Ui.M(Ui.Text("Tecla para hablar: " + KeyName(voice.PushToTalkKey), 14, "Text", FontWeights.SemiBold), 0, 0, 12, 0),
                change), 0, 12, 0, 0);
        }
        _page.Children.Add(Section("Voz",
            Ui.M(Ui.Text(push
                ? "Tu micrófono se abre solo mientras mantenés apretada la tecla."
                : "Tu micrófono transmite cuando detecta que hablás.", 13.5, "TextSoft", null, true), 0, 0, 0, 12),
            modes, keyRow));

        // Carpetas de juegos
        var folders = Ui.Col();
        foreach (var folder in Svc.Settings.AllLibraryFolders())
        {
            folders.Children.Add(Ui.M(Ui.Row(Ui.Icon("\uE8B7", 15, "TextSoft"), Ui.M(Ui.Text(folder, 13.5, "Text"), 10, 0, 0, 0)), 0, 2, 0, 2));
        }
        _page.Children.Add(Section("Carpetas de juegos",
            Ui.M(Ui.Text("LorvaZo busca tus juegos en estas carpetas. Los que instales van a la última.", 13.5, "TextSoft", null, true), 0, 0, 0, 10),
            folders,
            Ui.M(Ui.Row(Small(Ui.Button("Agregar una carpeta", "Btn.Ghost", AddFolder, "\uE710"))), 0, 12, 0, 0)));

        // Versión
        var version = Ui.Text("Versión " + Svc.Version, 14, "Text", FontWeights.SemiBold);
        UIElement? updateRow;
        // The update button is hidden while the launcher's own download is active, even if an
        // update is known.
        if (update is not null && !updating)
        {
            var button = Small(Ui.Button("Actualizar LorvaZo", "Btn.Primary", Updater.Start, "\uE896"));
            button.HorizontalAlignment = HorizontalAlignment.Left;
            updateRow = Ui.Col(Ui.M(Ui.Text($"Ya salió la {update.Version}.", 13.5, "TextSoft"), 0, 4, 0, 10), button);
        }
        else
        {
            updateRow = Ui.M(Ui.Text(updating ? "Bajando la actualización: la vas a ver en Descargas." : "Tenés la última versión.", 13.5, "TextSoft"), 0, 4, 0, 0);
        }
        _page.Children.Add(Section("LorvaZo", version, updateRow));
    }

    private void AddFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Elegí una carpeta de juegos" };
        // ShowDialog returns a nullable bool, and anything other than true adds nothing.
        if (dialog.ShowDialog(Window) != true)
        {
            return;
        }
        // The list starts from what is in use now: with no folders saved, the default one would
        // otherwise drop out when the first is added.
        var all = Svc.Settings.AllLibraryFolders();
        // The duplicate test ignores case, so C:\Juegos and c:\juegos count as the same folder.
        if (all.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase))
        {
            Svc.Toast("Esa carpeta ya está en la lista.");
            return;
        }
        // The new folder goes at the end, which is where the section text says new installs go.
        all.Add(dialog.FolderName);
        Svc.Settings.LibraryFolders = all;
        Save();
        // The rescan runs after the save, so the new folder is already part of the stored list.
        Svc.Rescan();
        Svc.Toast("Carpeta agregada. Buscando tus juegos…");
    }
}
