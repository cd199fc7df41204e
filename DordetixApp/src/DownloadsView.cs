/*
 * Shows the download queue as one card per item, each with a title, a detail line, a progress bar
 * and the buttons its status allows. Refresh builds a key from every item's hash code and status.
 * When the key matches the one last drawn, it only updates the bars and detail texts stored in
 * _rows. Otherwise it clears and rebuilds the whole list. SetBar, Bar, CanPause and CanResume are
 * static, and the home page reuses them for its own download box.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Dordetix.Downloads;

namespace Dordetix.App;

/// <summary>La página Descargas: la cola con su progreso, para pausar, reanudar o quitar.</summary>
internal sealed class DownloadsView : Border
{
    private readonly StackPanel _list = new() { Margin = new Thickness(32, 8, 32, 32) };
    /// <summary>
    /// One entry per card drawn by the last full rebuild, so that progress-only refreshes can reach
    /// each bar and detail text without rebuilding.
    /// </summary>
    private readonly List<(DownloadItem Item, ProgressBar Bar, TextBlock Detail)> _rows = new();
    /// <summary>
    /// Fingerprint of the items and statuses last drawn, compared on each Refresh.
    /// </summary>
    private string _key = "";

    public DownloadsView()
    {
        Child = Ui.Scroll(_list, false);
    }

    /// <summary>
    /// Percent while downloading, InstallPercent while installing; -1 (or verifying) draws the bar
    /// as indeterminate.
    /// </summary>
    internal static void SetBar(ProgressBar bar, DownloadItem item)
    {
        // Picks the value by status: Verifying gives -1, Done forces 100 whatever Percent says,
        // Installing uses InstallPercent, and every other status uses Percent; for example,
        // Installing with InstallPercent -1 gives an indeterminate bar.
        var value = item.Status switch
        {
            DownloadStatus.Installing => item.InstallPercent,
            DownloadStatus.Verifying => -1,
            DownloadStatus.Done => 100,
            _ => item.Percent,
        };
        bar.IsIndeterminate = value < 0;
        // A negative value leaves the previous Value in place; only the indeterminate flag
        // changes.
        if (value >= 0)
        {
            bar.Value = value;
        }
    }

    internal static ProgressBar Bar(DownloadItem item, System.Windows.Media.Brush fill)
    {
        var bar = new ProgressBar
        {
            Height = 6, Minimum = 0, Maximum = 100, BorderThickness = new Thickness(0),
            Background = Ui.Brush("Stroke"), Foreground = fill
        };
        SetBar(bar, item);
        return bar;
    }

    /// <summary>
    /// Pause is offered for Queued, Downloading and Verifying, and resume for Paused and Failed, so
    /// Installing and Done items get neither button.
    /// </summary>
    internal static bool CanPause(DownloadItem item) =>
        item.Status is DownloadStatus.Queued or DownloadStatus.Downloading or DownloadStatus.Verifying;

    internal static bool CanResume(DownloadItem item) =>
        item.Status is DownloadStatus.Paused or DownloadStatus.Failed;

    public void Refresh()
    {
        var items = Svc.Downloads.Items;
        var key = new StringBuilder();
        foreach (var i in items)
        {
            // Percent and Detail are not part of the key, so progress alone never causes a
            // rebuild, while any added, removed or reordered item or any status change does.
            key.Append(i.GetHashCode()).Append(i.Status).Append('|');
        }
        // With the same items in the same states only the bars and texts move, so the buttons
        // under the mouse are not rebuilt on every progress tick.
        if (key.ToString() == _key)
        {
            // The rows still refer to the same item objects, so reading them again picks up the
            // new progress and detail.
            foreach (var (item, bar, detail) in _rows)
            {
                SetBar(bar, item);
                detail.Text = item.Detail;
            }
            return;
        }
        _key = key.ToString();
        // _rows and the panel are emptied together, so _rows never holds bars that are no longer
        // shown.
        _rows.Clear();
        _list.Children.Clear();

        _list.Children.Add(Ui.M(Ui.Text("Descargas", 28, "Text", FontWeights.Black), 0, 16, 0, 16));
        if (items.Count == 0)
        {
            _list.Children.Add(Ui.Text("No hay descargas en curso. Instalá un juego desde Inicio o la Biblioteca y lo vas a ver acá.",
                14, "TextSoft", null, true));
            return;
        }

        foreach (var item in items)
        {
            // Failed items show their detail in the Danger colour; the launcher's own download
            // gets a Gold bar and games a Green one.
            var detail = Ui.Text(item.Detail, 13, item.Status == DownloadStatus.Failed ? "Danger" : "TextSoft", null, true);
            var bar = Bar(item, Ui.Brush(item.IsLauncher ? "Gold" : "Green"));
            _rows.Add((item, bar, detail));

            // A null slot means no button; Quitar is shown for every status except Installing.
            var buttons = Ui.Row(
                CanPause(item) ? Ui.Button("Pausar", "Btn.Ghost", () => Svc.Downloads.Pause(item), "\uE769") : null,
                CanResume(item) ? Ui.Button(item.Status == DownloadStatus.Failed ? "Reintentar" : "Reanudar", "Btn.Primary", () => Svc.Downloads.Resume(item), "\uE768") : null,
                // DownloadManager refuses to remove an item while it installs.
                item.Status != DownloadStatus.Installing ? Ui.M(Ui.Button("Quitar", "Btn.Quiet", () => Svc.Downloads.Remove(item), "\uE711"), 6, 0, 0, 0) : null);

            // The title and detail take the remaining width, and the buttons take only what they
            // need.
            var head = Ui.GridOf("*,auto", "");
            head.Children.Add(Ui.At(Ui.Col(
                Ui.Text(item.Title, 16, "Text", FontWeights.Bold),
                Ui.M(detail, 0, 3, 0, 0)), 0, 0, 1, 1));
            head.Children.Add(Ui.At(Ui.M(buttons, 12, 0, 0, 0), 1, 0, 1, 1));
            _list.Children.Add(new Border
            {
                Background = Ui.Brush("Surface"),
                BorderBrush = Ui.Brush("Stroke"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 16),
                Margin = new Thickness(0, 0, 0, 10),
                Child = Ui.Col(head, Ui.M(bar, 0, 12, 0, 0))
            });
        }
    }
}
