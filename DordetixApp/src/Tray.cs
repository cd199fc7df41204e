using System.Drawing;
using System.Windows.Forms;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace Dordetix.App;

/// <summary>
/// El ícono de LorvaZo en la bandeja del sistema.
/// </summary>
/// <remarks>
/// El menú cambia según el estado: con una llamada en curso suma silenciar el micrófono,
/// los controles de la llamada y salirse de ella.
/// </remarks>
internal sealed class Tray : System.IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly MainWindow _window;
    private string _key = "";

    public Tray(MainWindow window)
    {
        _window = window;
        Icon icon;
        // If the icon can't be read from the running executable, the generic application icon is
        // used instead.
        try { icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName); }
        catch { icon = SystemIcons.Application; }

        _icon = new NotifyIcon
        {
            Icon = icon,
            Text = "LorvaZo",
            // Durante una captura no aparece.
            Visible = ! Capture.Active,
        };
        // A double click and a balloon click both bring the window to the front.
        _icon.DoubleClick += (_, _) => _window.BringToFront();
        _icon.BalloonTipClicked += (_, _) => _window.BringToFront();
        Refresh();
    }

    /// <summary>Ajusta el menú al estado actual. Solo lo rehace si algo cambió.</summary>
    public void Refresh()
    {
        // Voice may be null, which counts as no call. Muted is read only while a call is active.
        var inCall = Svc.Voice is { Active: true };
        var muted = inCall && Svc.Voice!.Muted;
        var key = inCall + "|" + muted;
        // The menu is rebuilt only when the call or mute state changes. A key like "True|False" is
        // compared with the last one built, and it starts empty so the first call always builds.
        if (key == _key) return;
        _key = key;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir LorvaZo", null, (_, _) => _window.BringToFront());

        if (inCall)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(muted ? "Activar el micrófono" : "Silenciar el micrófono", null,
                (_, _) => Svc.Voice!.SetMuted(! Svc.Voice.Muted));
            menu.Items.Add("Controles de la llamada", null, (_, _) => _window.Overlay.ToggleControls());
            menu.Items.Add("Salir de la llamada", null, (_, _) => Ui.Run(() => Svc.Voice!.StopAsync(null)));
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir de LorvaZo", null, (_, _) => _window.ExitApp());

        // Attach the new menu before disposing the old one, so the icon never holds a disposed
        // menu.
        var old = _icon.ContextMenuStrip;
        _icon.ContextMenuStrip = menu;
        old?.Dispose();

        _icon.Text = inCall
            ? "LorvaZo, en llamada" + (muted ? " (micrófono apagado)" : "")
            : "LorvaZo";
    }

    public void Balloon(string title, string text)
    {
        // No balloons during a capture, matching the hidden icon. A failure to show one is
        // ignored.
        if (Capture.Active) return;
        try { _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None); } catch { }
    }

    public void Dispose()
    {
        try { _icon.Visible = false; _icon.Dispose(); } catch { }
    }
}
