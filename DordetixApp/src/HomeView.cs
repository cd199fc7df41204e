/*
 * Draws the home page for the selected game. It shows a large cover with the game's name, tagline
 * and badge, then its tags and description, and a status line followed by either a download box or
 * a main action button. Installed games also get folder, verify and uninstall links, and the other
 * games appear below as cards. Refresh fingerprints what is shown into a string. A match only
 * updates the tracked download bar and detail text, and anything else clears and rebuilds the
 * page. DownloadBox stores the item, bar and text it creates in three fields, which a rebuild
 * resets first. GameCard is shared with the library page.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dordetix.Downloads;
using LorvaZo;

namespace Dordetix.App;

/// <summary>La página Inicio: el juego elegido, su estado y su acción principal, y los demás para elegir.</summary>
internal sealed class HomeView : Border
{
    /// <summary>
    /// Casts the application's main window on each use; the cast throws if that window is not a
    /// MainWindow.
    /// </summary>
    private MainWindow Window => (MainWindow)Application.Current.MainWindow;

    private readonly StackPanel _page = new();
    private string _key = "";
    /// <summary>
    /// These three point to the download box of the last rebuild, or are all null when the page has
    /// none; the fast path touches them only when all three are set.
    /// </summary>
    private DownloadItem? _download;
    private ProgressBar? _bar;
    private TextBlock? _detail;

    public HomeView()
    {
        Child = Ui.Scroll(_page, false);
    }

    public void Refresh()
    {
        var state = Svc.Selected;
        // download stays null when nothing is selected or when no download item is returned for
        // the game's id.
        var download = state is null ? null : Svc.Downloads.For(state.Game.Id);
        // The key holds the boot flag, the selected game's id, status, running flag, summary, art
        // presence, download item and download status, plus the id and art presence of every
        // library game; download progress is left out.
        var key = new StringBuilder().Append(Svc.Booted).Append('|');
        if (state is not null)
        {
            key.Append(state.Game.Id).Append(state.Status).Append(state.Running).Append(state.Summary)
                .Append(Art.Get(state.Game) is not null).Append(download?.GetHashCode()).Append(download?.Status).Append('|');
        }
        foreach (var other in Svc.Library.States)
        {
            key.Append(other.Game.Id).Append(Art.Get(other.Game) is not null).Append(',');
        }
        // Progress alone only moves the bar and its sentence; anything else rebuilds the page.
        if (key.ToString() == _key)
        {
            if (_download is not null && _bar is not null && _detail is not null)
            {
                DownloadsView.SetBar(_bar, _download);
                _detail.Text = _download.Detail;
            }
            return;
        }
        _key = key.ToString();
        // Reset before rebuilding, so that if the new page has no download box, the fast path no
        // longer updates a bar that is gone.
        _download = null;
        _bar = null;
        _detail = null;
        _page.Children.Clear();

        if (state is null)
        {
            // With nothing selected, the message depends on the boot flag: before boot the
            // catalogue is still loading, and after it the catalogue is empty.
            _page.Children.Add(Ui.M(Ui.Text(Svc.Booted
                    ? "Todavía no hay juegos en el catálogo. Revisá tu conexión y probá de nuevo en un rato."
                    : "Cargando el catálogo…", 15, "TextSoft", null, true), 32, 32, 32, 0));
            return;
        }

        var game = state.Game;
        // The game's colour string becomes the accent for the badge, the fallback cover gradient,
        // the status dot and the download bar.
        var accent = new SolidColorBrush(Ui.ParseColor(game.Color));

        // Portada: la imagen del juego bajo un velo que se funde con el fondo.
        var hero = new Grid { Height = 380 };
        var picture = Art.Get(game);
        // Three layers share one cell: the picture, or without one a gradient from the accent at
        // alpha 140 to transparent at 35 degrees; then a top-to-bottom fade from clear to Ink;
        // then a left-to-right fade from Ink at alpha 200 to clear behind the title.
        hero.Children.Add(new Border
        {
            Background = picture is not null
                ? new ImageBrush(picture) { Stretch = Stretch.UniformToFill }
                : new LinearGradientBrush(Color.FromArgb(140, accent.Color.R, accent.Color.G, accent.Color.B), Colors.Transparent, 35)
        });
        // If the Ink resource is not a solid brush, black is used for both fades.
        var ink = Ui.Brush("Ink") is SolidColorBrush s ? s.Color : Colors.Black;
        hero.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Color.FromArgb(0, ink.R, ink.G, ink.B), ink, 90)
        });
        hero.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Color.FromArgb(200, ink.R, ink.G, ink.B), Color.FromArgb(0, ink.R, ink.G, ink.B), 0)
        });
        Border? badge = null;
        if (!string.IsNullOrEmpty(game.Badge))
        {
            // The badge text uses GoldInk on a light accent and Text on a dark one, as judged by
            // Light.
            badge = Ui.M(Ui.Chip(game.Badge!, accent, Ui.Brush(Light(accent.Color) ? "GoldInk" : "Text")), 0, 0, 0, 8);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
        }
        var title = Ui.Col(
            badge,
            Ui.Text(game.Name, 44, "Text", FontWeights.Black),
            game.Tagline.Length > 0 ? Ui.M(Ui.Text(game.Tagline, 17, "TextSoft", null, true), 0, 4, 0, 0) : null);
        title.VerticalAlignment = VerticalAlignment.Bottom;
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.MaxWidth = 640;
        hero.Children.Add(Ui.M(title, 32, 0, 32, 8));
        _page.Children.Add(hero);

        // Datos a la izquierda, acciones a la derecha.
        var tags = new WrapPanel();
        foreach (var tag in game.Tags)
        {
            tags.Children.Add(Ui.Chip(tag));
        }
        var info = Ui.Col(
            tags,
            game.Description.Length > 0 ? Ui.M(Ui.Text(game.Description, 14, "TextSoft", null, true), 0, 6, 0, 0) : null);

        var summary = Ui.GridOf("auto,*", "");
        summary.Children.Add(Ui.At(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = accent, Margin = new Thickness(0, 1, 9, 0) }, 0, 0, 1, 1));
        summary.Children.Add(Ui.At(Ui.Text(state.Summary, 13.5, "Text", FontWeights.SemiBold, true), 1, 0, 1, 1));
        var actions = Ui.Col(summary);
        actions.Width = 320;
        // A download item for the game replaces the main button. Without one, Primary still
        // returns null for NotAvailable, leaving only the status line.
        if (download is not null)
        {
            actions.Children.Add(Ui.M(DownloadBox(download, accent), 0, 14, 0, 0));
        }
        else if (Primary(state) is { } primary)
        {
            actions.Children.Add(Ui.M(primary, 0, 14, 0, 0));
        }
        // The folder, verify and uninstall links appear only when state.Installed is set and no
        // download item exists for the game.
        if (state.Installed is not null && download is null)
        {
            actions.Children.Add(Ui.M(Ui.Col(
                Link("Abrir la carpeta", "\uE838", () => Svc.OpenFolder(state)),
                Link("Verificar los archivos", "\uE73E", () => _ = Ui.Run(async () =>
                {
                    // Verifying shows two toasts: one as it starts, and one with the text that
                    // VerifyAsync returns.
                    Svc.Toast($"Revisando los archivos de {game.Name}…");
                    Svc.Toast(await Svc.Library.VerifyAsync(state));
                })),
                Link("Desinstalar", "\uE74D", () => Window.Confirm(
                    $"¿Desinstalar {game.Name}?", "Se borran sus archivos de este equipo. Podés volver a instalarlo cuando quieras.",
                    "Desinstalar", () => _ = Ui.Run(() => Svc.UninstallAsync(state))))), 0, 12, 0, 0));
        }

        var body = Ui.GridOf("*,auto", "");
        body.Margin = new Thickness(32, 18, 32, 0);
        body.Children.Add(Ui.At(Ui.M(info, 0, 0, 32, 0), 0, 0, 1, 1));
        body.Children.Add(Ui.At(actions, 1, 0, 1, 1));
        _page.Children.Add(body);

        // Los demás juegos, para elegir otro.
        var others = Svc.Library.States.Where(x => x.Game.Id != game.Id).ToList();
        if (others.Count > 0)
        {
            var row = new WrapPanel();
            foreach (var other in others)
            {
                row.Children.Add(GameCard(other, 200, () => Svc.Select(other.Game.Id)));
            }
            _page.Children.Add(Ui.M(Ui.Text("Más juegos", 16, "Text", FontWeights.Bold), 32, 28, 32, 10));
            _page.Children.Add(Ui.M(row, 26, 0, 26, 28));
        }
    }

    /// <summary>
    /// Weighs the channels by 0.299, 0.587 and 0.114 and compares the result with 150 on the 0–255
    /// scale; pure red gives 76.2 and counts as dark, while pure yellow gives 225.9 and counts as
    /// light.
    /// </summary>
    private static bool Light(Color c) => c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 150;

    private static Button Link(string text, string icon, System.Action click)
    {
        var b = Ui.Button(text, "Btn.Row", click, icon);
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Foreground = Ui.Brush("TextSoft");
        return b;
    }

    /// <summary>The main button by status; NotAvailable has none.</summary>
    private static Button? Primary(GameState state)
    {
        // NotAvailable and any status not listed map to an empty text, which means no button.
        var (text, icon) = state.Status switch
        {
            InstallStatus.Installed => ("Jugar", "\uE768"),
            InstallStatus.NotInstalled => ("Instalar", "\uE896"),
            InstallStatus.UpdateAvailable => ("Actualizar", "\uE896"),
            InstallStatus.WebOnly => ("Jugar en el navegador", "\uE774"),
            _ => ("", ""),
        };
        if (text.Length == 0)
        {
            return null;
        }
        var button = Ui.Button(text, "Btn.Primary", () => _ = Ui.Run(() => Svc.PrimaryAsync(state)), icon);
        button.Height = 48;
        button.FontSize = 16;
        return button;
    }

    private FrameworkElement DownloadBox(DownloadItem item, Brush accent)
    {
        // Records what it builds, so the next progress-only Refresh can update this bar and text
        // in place.
        _download = item;
        _bar = DownloadsView.Bar(item, accent);
        _detail = Ui.Text(item.Detail, 12.5, item.Status == DownloadStatus.Failed ? "Danger" : "TextSoft", null, true);
        // Picks at most one button with the downloads page's rules: Pausar when CanPause, else
        // Reanudar or Reintentar when CanResume, else none.
        var button = DownloadsView.CanPause(item)
            ? Ui.Button("Pausar", "Btn.Ghost", () => Svc.Downloads.Pause(item), "\uE769")
            : DownloadsView.CanResume(item)
                ? Ui.Button(item.Status == DownloadStatus.Failed ? "Reintentar" : "Reanudar", "Btn.Primary", () => Svc.Downloads.Resume(item), "\uE768")
                : null;
        return Ui.Col(_bar, Ui.M(_detail, 0, 8, 0, 0), button is null ? null : Ui.M(button, 0, 10, 0, 0));
    }

    /// <summary>Una tarjeta con la imagen y el nombre del juego; la usa también la Biblioteca.</summary>
    internal static Button GameCard(GameState state, double width, System.Action click, bool summary = false)
    {
        var picture = Art.Get(state.Game);
        var color = Ui.ParseColor(state.Game.Color);
        // The cover keeps 16:9 to the width, so a 200-wide card gets a 112.5-high cover; without
        // art, a gradient runs from the game colour to that colour at alpha 60.
        var cover = new Border
        {
            Height = width * 9 / 16,
            CornerRadius = new CornerRadius(12),
            Background = picture is not null
                ? new ImageBrush(picture) { Stretch = Stretch.UniformToFill }
                : new LinearGradientBrush(color, Color.FromArgb(60, color.R, color.G, color.B), 35)
        };
        var card = Ui.Col(cover,
            Ui.M(Ui.Text(state.Game.Name, 14, "Text", FontWeights.SemiBold), 2, 8, 2, 0),
            summary ? Ui.M(Ui.Text(state.Summary, 12, "TextSoft", null, true), 2, 2, 2, 0) : null);
        // 12 wider than the cover to leave room for the 6 of padding on each side.
        var button = new Button
        {
            Style = Ui.Style("Btn.Row"),
            Content = card,
            Width = width + 12,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 8, 8),
            VerticalContentAlignment = VerticalAlignment.Top,
            ToolTip = state.Game.Name
        };
        // Assistive technology gets the name and the summary together, while the tooltip carries
        // only the name.
        System.Windows.Automation.AutomationProperties.SetName(button, state.Game.Name + ", " + state.Summary);
        button.Click += (_, _) => click();
        return button;
    }
}
