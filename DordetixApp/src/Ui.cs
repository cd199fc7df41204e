/*
 * Helpers for the WPF views, which are built in code rather than markup. Post marshals work onto
 * the application dispatcher, and Run wraps async UI actions so errors become toasts through Svc.
 * The remaining members create text, buttons, chips, avatars, grids and popups from Segoe fonts
 * and from brushes and styles looked up by key in the application resources. Layout helpers return
 * the element they were given, so calls can be chained while building a tree.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Dordetix.Api;

namespace Dordetix.App;

internal static class Ui
{
    public static readonly FontFamily Font = new("Segoe UI");
    public static readonly FontFamily Icons = new("Segoe MDL2 Assets");

    /// <summary>
    /// The lookup goes through the Application.Current resource dictionary; a missing key yields
    /// null, and a resource of another type makes the cast throw.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    public static void Post(Action action)
    {
        var d = Application.Current?.Dispatcher;
        // Posting is silently dropped when there is no application or the dispatcher is shutting
        // down, so late events after exit are not run.
        if (d is null || d.HasShutdownStarted) return;
        // Background priority runs the action after input and rendering work already queued.
        d.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, action);
    }

    /// <summary>
    /// Entry point for UI handlers, so no exception may escape. Cancellation is silent.
    /// HubException and InvalidOperationException show their own message; anything else is logged
    /// and shown as a generic error.
    /// </summary>
    public static async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            var expected = e is HubException or InvalidOperationException;
            if (!expected) Log.Error("Acción", e);
            Svc.Toast(expected ? e.Message : "Algo salió mal. Probá de nuevo.", error: true);
        }
    }

    public static Color ParseColor(string hex, string fallback = "#FFC533")
    {
        // An unparsable hex falls back to the default colour; an invalid fallback would throw from
        // the catch block.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return (Color)ColorConverter.ConvertFromString(fallback); }
    }

    // --- Controles ------------------------------------------------------------

    public static TextBlock Text(string text, double size = 14, string brush = "Text", FontWeight? weight = null, bool wrap = false)
    {
        var t = new TextBlock
        {
            Text = text,
            FontFamily = Font,
            FontSize = size,
            Foreground = Brush(brush),
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Large text (size 20 and up) uses Ideal formatting instead of the default mode.
        if (size >= 20) TextOptions.SetTextFormattingMode(t, TextFormattingMode.Ideal);
        return t;
    }

    public static TextBlock Icon(string glyph, double size = 16, string brush = "Text") => new()
    {
        Text = glyph,
        FontFamily = Icons,
        FontSize = size,
        Foreground = Brush(brush),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    public static Button Button(string text, string style = "Btn", Action? click = null, string? icon = null, string? tip = null)
    {
        var btn = new Button { Style = Style(style) };
        if (icon is null) btn.Content = text;
        else
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock
            {
                Text = icon, FontFamily = Icons, FontSize = 15, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, text.Length > 0 ? 9 : 0, 0),
            });
            // An icon with empty text shows only the glyph, and the icon's right margin is then 0
            // instead of 9.
            if (text.Length > 0) stack.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            btn.Content = stack;
        }
        if (tip is not null)
        {
            btn.ToolTip = tip;
            // The tip also becomes the accessible name; without a tip the text is used, and an
            // icon-only button without a tip gets none.
            System.Windows.Automation.AutomationProperties.SetName(btn, tip);
        }
        else if (text.Length > 0) System.Windows.Automation.AutomationProperties.SetName(btn, text);
        if (click is not null) btn.Click += (_, _) => click();
        return btn;
    }

    public static Button IconButton(string glyph, string tip, Action click, double size = 36, string style = "Btn.Quiet")
    {
        // The text is empty, so the content is only the glyph and the accessible name comes from
        // the tip.
        var btn = Button("", style, click, glyph, tip: tip);
        btn.Width = size; btn.Height = size; btn.Padding = new Thickness(0);
        return btn;
    }

    /// <summary>
    /// The default background is white at alpha 38 of 255, and a corner radius of 999 rounds any
    /// chip into a pill.
    /// </summary>
    public static Border Chip(string text, Brush? background = null, Brush? foreground = null, double size = 12) => new()
    {
        Background = background ?? new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 3, 10, 4),
        Margin = new Thickness(0, 0, 6, 6),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontFamily = Font, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = foreground ?? Brush("Text") },
    };

    // Avatar con iniciales sobre un color estable por persona, con dot de estado y
    // opcionalmente un anillo verde cuando habla — el mismo lenguaje que el hub.
    public static Grid Avatar(string name, double size, bool? online = null, bool speaking = false, bool micOff = false)
    {
        // The hue is derived from the name, so the same name always gets the same colour. Overflow
        // wraps by design of unchecked, and Math.Abs handles the negative remainder C# gives. For
        // "A": 17*31+65 = 592, 592 % 360 = 232.
        int hash = 17;
        foreach (var c in name) hash = unchecked(hash * 31 + c);
        var hue = Math.Abs(hash % 360);

        var grid = new Grid { Width = size, Height = size };
        // Children are added in drawing order: ring, fill, initials, status dot, mute badge. The
        // ring's negative margin lets it draw outside the avatar's bounds.
        if (speaking) grid.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Stroke = Brush("Green"), StrokeThickness = Math.Max(2.5, size / 14), Margin = new Thickness(-4),
        });
        grid.Children.Add(new System.Windows.Shapes.Ellipse { Fill = new SolidColorBrush(FromHsl(hue, 0.52, 0.42)) });
        grid.Children.Add(new TextBlock
        {
            Text = Dordetix.Text.Initials(name),
            FontFamily = Font, FontWeight = FontWeights.Bold, FontSize = size * 0.38,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        // A null value means no status dot at all; false draws a faint one.
        if (online.HasValue)
        {
            grid.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = size * 0.3, Height = size * 0.3,
                Fill = online.Value ? Brush("Green") : Brush("TextFaint"),
                Stroke = Brush("Surface"), StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -2, -2),
            });
        }
        if (micOff)
        {
            var mute = new Grid { Width = size * 0.42, Height = size * 0.42, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -4, -4) };
            mute.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Brush("Danger"), Stroke = Brush("Surface"), StrokeThickness = 1.5 });
            mute.Children.Add(new TextBlock { Text = "\uEC54", FontFamily = Icons, FontSize = size * 0.22, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(mute);
        }
        return grid;
    }

    /// <summary>
    /// Standard HSL to RGB conversion with h in 0 to 360 and s and l in 0 to 1. For hue 232 with s
    /// 0.52 and l 0.42: c = 0.4368, x ≈ 0.0582 and m = 0.2016, which gives RGB 51, 66, 162.
    /// </summary>
    public static Color FromHsl(double h, double s, double l)
    {
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = l - c / 2;
        double r = 0, g = 0, b = 0;
        if (h < 60) { r = c; g = x; }
        else if (h < 120) { r = x; g = c; }
        else if (h < 180) { g = c; b = x; }
        else if (h < 240) { g = x; b = c; }
        else if (h < 300) { r = x; b = c; }
        else { r = c; b = x; }
        // The byte cast truncates instead of rounding; for example 162.8 becomes 162.
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    // --- Atajos de layout -----------------------------------------------------

    public static StackPanel Row(params UIElement?[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        // Null children are skipped, so callers can pass a conditional element or null inline.
        foreach (var c in children) if (c is not null) s.Children.Add(c);
        return s;
    }

    public static StackPanel Col(params UIElement?[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) if (c is not null) s.Children.Add(c);
        return s;
    }

    public static T M<T>(this T element, double left, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    public static T At<T>(this T element, int column, int row = 0, int columnSpan = 1, int rowSpan = 1) where T : UIElement
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        // Spans are set only when they are greater than 1, so the Grid default of 1 is left
        // untouched.
        if (columnSpan > 1) Grid.SetColumnSpan(element, columnSpan);
        if (rowSpan > 1) Grid.SetRowSpan(element, rowSpan);
        return element;
    }

    /// <summary>
    /// Specs are comma-separated, such as "auto,*,120" or "2*,1*". An empty rows string adds no row
    /// definitions.
    /// </summary>
    public static Grid GridOf(string columns, string rows = "")
    {
        var grid = new Grid();
        foreach (var c in columns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Length(c) });
        foreach (var r in rows.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            grid.RowDefinitions.Add(new RowDefinition { Height = Length(r) });
        return grid;
    }

    static GridLength Length(string s)
    {
        s = s.Trim();
        if (s == "*") return new GridLength(1, GridUnitType.Star);
        // "auto" must be lowercase; any other text goes to double.Parse with invariant culture and
        // throws FormatException if it is not a number.
        if (s == "auto") return GridLength.Auto;
        if (s.EndsWith("*")) return new GridLength(double.Parse(s.TrimEnd('*'), System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The cross axis scrollbar is disabled, so content is measured to the viewport width (or
    /// height when horizontal). Focusable is false so the viewer itself takes no keyboard focus.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content, bool horizontal = false) => new()
    {
        Content = content,
        Focusable = false,
        VerticalScrollBarVisibility = horizontal ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = horizontal ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
    };

    // Menú flotante con fondo propio (un Popup no hereda el fondo de la ventana).
    public static Popup Flyout(UIElement anchor, UIElement content, PlacementMode placement = PlacementMode.Top)
    {
        // Opens immediately, and StaysOpen=false closes it on an outside click. AllowsTransparency
        // lets the rounded corners show. Top placement moves it 8 px up; any other placement moves
        // it 8 px down.
        return new Popup
        {
            PlacementTarget = anchor,
            Placement = placement,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = placement == PlacementMode.Top ? -8 : 8,
            Child = new Border
            {
                Background = Brush("SurfaceHi"),
                BorderBrush = Brush("Stroke"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(6),
                Child = content,
            },
            IsOpen = true,
        };
    }

    /// <summary>
    /// Returns an empty string when the id is not in the current catalog.
    /// </summary>
    public static string GameName(string id) => Svc.Catalogs.Current.Find(id)?.Name ?? "";
}
