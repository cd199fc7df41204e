/*
 * Lists every catalogue game that matches the search text as a 240-wide card with its summary; a
 * click selects the game and moves to the inicio page. Refresh fingerprints the boot flag, the
 * library size, the search text and each shown game's id, summary and art presence, and rebuilds
 * only when that string changes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using LorvaZo;

namespace Dordetix.App;

/// <summary>La página Biblioteca: todos los juegos del catálogo como tarjetas, con la búsqueda de arriba.</summary>
internal sealed class LibraryView : Border
{
    private MainWindow Window => (MainWindow)Application.Current.MainWindow;

    private readonly StackPanel _page = new() { Margin = new Thickness(32, 8, 26, 32) };
    private string _search = "";
    private string _key = "";

    public LibraryView()
    {
        Child = Ui.Scroll(_page, false);
    }

    public void SetSearch(string text)
    {
        // Trimmed, so a search of spaces alone counts as empty and shows every game.
        _search = text.Trim();
        Refresh();
    }

    /// <summary>Matches the name, the id or any tag, ignoring case.</summary>
    private bool Matches(GameState state) =>
        _search.Length == 0
        || state.Game.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase)
        || state.Game.Id.Contains(_search, StringComparison.OrdinalIgnoreCase)
        || state.Game.Tags.Any(t => t.Contains(_search, StringComparison.CurrentCultureIgnoreCase));

    public void Refresh()
    {
        var all = Svc.Library.States;
        var shown = all.Where(Matches).ToList();
        // Including all.Count keeps the "n juegos" header right even when the filtered list itself
        // is unchanged.
        var key = new StringBuilder().Append(Svc.Booted).Append(all.Count).Append('|').Append(_search).Append('|');
        foreach (var s in shown)
        {
            key.Append(s.Game.Id).Append(s.Summary).Append(Art.Get(s.Game) is not null).Append(',');
        }
        if (key.ToString() == _key)
        {
            return;
        }
        _key = key.ToString();
        _page.Children.Clear();

        _page.Children.Add(Ui.M(Ui.Col(
            Ui.Text("Biblioteca", 28, "Text", FontWeights.Black),
            Ui.Text(all.Count == 1 ? "1 juego" : $"{all.Count} juegos", 13, "TextSoft")), 0, 16, 0, 16));

        // An empty catalogue is checked before the search, so it never reads as a search with no
        // results.
        if (all.Count == 0)
        {
            _page.Children.Add(Ui.Text(Svc.Booted
                ? "Todavía no hay juegos en el catálogo. Probá de nuevo en un rato."
                : "Cargando el catálogo…", 14, "TextSoft", null, true));
            return;
        }
        if (shown.Count == 0)
        {
            _page.Children.Add(Ui.Text($"No encontramos juegos para «{_search}». Probá con otro nombre o un género.", 14, "TextSoft", null, true));
            return;
        }

        var cards = new WrapPanel();
        foreach (var state in shown)
        {
            // The click selects by id first, then navigates to inicio, so the home page is reached
            // with this game already selected.
            var id = state.Game.Id;
            cards.Children.Add(HomeView.GameCard(state, 240, () =>
            {
                Svc.Select(id);
                Window.Navigate("inicio");
            }, summary: true));
        }
        _page.Children.Add(cards);
    }
}
