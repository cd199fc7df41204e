using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Dordetix.Api;
using Dordetix.Downloads;
using LorvaZo;
using Dordetix.Social;

namespace Dordetix.App;

/// <summary>
/// La ventana principal de LorvaZo.
///
/// Es una ventana sin bordes, con sus propios botones de título, en tres columnas:
///   · Un carril de navegación a la izquierda, siempre de 72 px y mostrando solo íconos.
///   · Las páginas en el centro, con la barra de búsqueda arriba.
///   · Un panel de amigos a la derecha, que se abre y se cierra desde el carril.
///
/// El botón de abajo del carril abre el menú de la cuenta: el código para que te
/// agreguen, los ajustes y la salida de sesión.
///
/// Los avisos y las confirmaciones se muestran adentro de la misma ventana. Al cerrarla,
/// si así se eligió o si hay una llamada o descargas en curso, se esconde junto al reloj.
/// </summary>
internal sealed class MainWindow : Window
{
    // ---------------------------------------------------------------- lienzo

    readonly Grid _root = Ui.GridOf("72,*,auto", "");
    readonly Grid _pages = new();
    readonly Grid _modalHost = new() { Visibility = Visibility.Collapsed };
    readonly Border _toast = new() { Visibility = Visibility.Collapsed };
    readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(4.5) };
    /// <summary>
    /// Ticks every 140 ms, but the meters and overlay only update while a call is active.
    /// </summary>
    readonly DispatcherTimer _voiceTimer = new() { Interval = TimeSpan.FromMilliseconds(140) };
    readonly Dictionary<string, Button> _nav = new();
    readonly Dictionary<string, FrameworkElement> _views = new();
    readonly Dictionary<string, Border> _badges = new();
    readonly Button _accountButton, _maxButton, _updateButton;
    readonly TextBox _search = new() { Style = Ui.Style("Input"), Tag = "Buscar un juego", Width = 300, Height = 34 };
    readonly Border _offline;
    readonly Tray _tray;
    bool _reallyClosing, _trayHintShown;

    public readonly HomeView Home = new();
    public readonly LibraryView LibraryPage = new();
    public readonly DownloadsView DownloadsPage = new();
    public readonly SettingsView SettingsPage = new();
    public readonly SocialPanel Social = new();
    public readonly OverlayController Overlay = new();

    public string Page { get; private set; } = "inicio";

    public MainWindow()
    {
        var ws = Svc.Settings.Window;
        Title = "LorvaZo";
        Width = ws.Width;
        Height = ws.Height;
        MinWidth = 1040;
        MinHeight = 680;
        Background = Ui.Brush("Ink");
        Foreground = Ui.Brush("Text");
        FontFamily = Ui.Font;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Only restores the saved position when both Left and Top exist and are above -20000.
        // Windows parks minimized windows near -32000, so a position saved from that state falls
        // back to centering on screen.
        if (ws.Left is > -20000 && ws.Top is > -20000)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = ws.Left!.Value;
            Top = ws.Top!.Value;
        }
        if (ws.Maximized) WindowState = WindowState.Maximized;
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/dordetix.ico")); } catch { }

        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 46,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });

        _root.Background = Ui.Brush("Ink");

        // ---------- Carril izquierdo, siempre de 72 px.

        var rail = new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(226, 35, 42), Color.FromRgb(158, 18, 24), 90)
        };
        var railGrid = Ui.GridOf("*", "auto,*,auto");
        var logo = new Image
        {
            Source = Art.Logo,
            Width = 54, Height = 54,
            Margin = new Thickness(0, 10, 0, 14),
            ToolTip = "LorvaZo"
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

        var top = Ui.Col(logo, RailButton("inicio", "\uE80F", "Inicio"),
            RailButton("biblioteca", "\uE8F1", "Biblioteca"),
            RailButton("descargas", "\uE896", "Descargas"),
            RailButton("amigos", "\uE716", "Amigos y llamadas"));

        // El botón de abajo es la puerta a la cuenta: con un avatar ya puesto dice a
        // quién usando la app y, al apretarlo, se abre el panel con su código y sus
        // ajustes. No hay vista aparte de cuenta.
        _accountButton = new Button
        {
            Style = Ui.Style("Btn.Quiet"),
            Width = 52, Height = 52,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 6, 0, 12)
        };
        _accountButton.Click += (_, _) => AccountMenu();
        // The top 46 px are caption area under WindowChrome. Controls there must be marked
        // hit-testable, or clicks on them would drag the window instead.
        WindowChrome.SetIsHitTestVisibleInChrome(_accountButton, true);

        var bottom = Ui.Col(
            RailButton("ajustes", "\uE713", "Ajustes"),
            _accountButton);

        railGrid.Children.Add(Ui.At(top, 0, 0));
        railGrid.Children.Add(Ui.At(bottom, 0, 2));
        rail.Child = railGrid;
        _root.Children.Add(Ui.At(rail, 0, 0));

        // ---------- Columna del centro: barra superior y páginas.

        var mainGrid = Ui.GridOf("*", "46,*");
        var bar = Ui.GridOf("auto,*,auto,auto", "");

        WindowChrome.SetIsHitTestVisibleInChrome(_search, true);
        _search.TextChanged += (_, _) =>
        {
            // Typing jumps to the library before the text is passed on. Navigate clears the box on
            // any other page, so doing these in the other order would wipe the search.
            if (_search.Text.Trim().Length > 0 && Page != "biblioteca") Navigate("biblioteca");
            LibraryPage.SetSearch(_search.Text);
        };
        bar.Children.Add(Ui.At(Ui.M(_search, 24, 6, 0, 6), 0, 0));

        _offline = Ui.M(Ui.Chip("Sin conexión: se muestra lo último guardado",
            new SolidColorBrush(Color.FromArgb(64, 255, 107, 107)), size: 12), 16, 6, 0, 0);
        _offline.Visibility = Visibility.Collapsed;

        _updateButton = Ui.Button("Actualizar LorvaZo", "Btn.Primary", Updater.Start, icon: "\uE896");
        _updateButton.Height = 30;
        _updateButton.FontSize = 12.5;
        _updateButton.Visibility = Visibility.Collapsed;
        _updateButton.Margin = new Thickness(0, 0, 12, 0);
        WindowChrome.SetIsHitTestVisibleInChrome(_updateButton, true);

        bar.Children.Add(Ui.At(_offline, 1, 0));
        _offline.HorizontalAlignment = HorizontalAlignment.Left;
        bar.Children.Add(Ui.At(_updateButton, 2, 0));

        _maxButton = WindowButton("\uE922", "Maximizar", () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        var closeButton = WindowButton("\uE8BB", "Cerrar", Close);
        closeButton.Tag = "cerrar";
        bar.Children.Add(Ui.At(Ui.Row(WindowButton("\uE921", "Minimizar", () => WindowState = WindowState.Minimized), _maxButton, closeButton), 3, 0));
        ((StackPanel)bar.Children[bar.Children.Count - 1]).VerticalAlignment = VerticalAlignment.Top;

        mainGrid.Children.Add(Ui.At(bar, 0, 0));

        foreach (var (key, view) in new (string, FrameworkElement)[]
        {
            ("inicio", Home), ("biblioteca", LibraryPage), ("descargas", DownloadsPage), ("ajustes", SettingsPage),
        })
        {
            _views[key] = view;
            // Only the home view starts visible, which matches the initial Page value "inicio".
            view.Visibility = key == "inicio" ? Visibility.Visible : Visibility.Collapsed;
            _pages.Children.Add(view);
        }
        mainGrid.Children.Add(Ui.At(_pages, 0, 1));
        _root.Children.Add(Ui.At(mainGrid, 1, 0));

        // ---------- Panel de amigos a la derecha, y encima de todo lo demás.

        Social.Width = 328;
        // The friends panel opens or stays closed according to the saved setting. ToggleSocial
        // writes that setting back.
        Social.Visibility = ws.SocialOpen ? Visibility.Visible : Visibility.Collapsed;
        _root.Children.Add(Ui.At(Social, 2, 0));

        _modalHost.Background = new SolidColorBrush(Color.FromArgb(176, 8, 6, 11));
        _modalHost.MouseLeftButtonDown += (_, e) =>
        {
            // Clic sobre la oscuridad que envuelve el modal —no sobre el modal en sí— lo cierra.
            if (e.OriginalSource == _modalHost) CloseModal();
        };
        Grid.SetColumnSpan(_modalHost, 3);
        _root.Children.Add(_modalHost);

        _toast.HorizontalAlignment = HorizontalAlignment.Center;
        _toast.VerticalAlignment = VerticalAlignment.Bottom;
        _toast.Margin = new Thickness(0, 0, 0, 28);
        _toast.CornerRadius = new CornerRadius(12);
        _toast.Padding = new Thickness(18, 11, 18, 12);
        _toast.Background = Ui.Brush("SurfaceHi");
        _toast.BorderBrush = Ui.Brush("Stroke");
        _toast.BorderThickness = new Thickness(1);
        _toast.MaxWidth = 620;
        // Keeps the toast from swallowing clicks on whatever lies under it.
        _toast.IsHitTestVisible = false;
        Grid.SetColumnSpan(_toast, 3);
        _root.Children.Add(_toast);

        Content = _root;

        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            // The fade leaves the toast at opacity 0 while still Visible. It does not block clicks
            // because it is not hit-testable, and the next ShowToast animates it back from 0 to 1.
            _toast.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(220)));
        };
        _voiceTimer.Tick += (_, _) =>
        {
            // Durante una llamada se refrescan los medidores de voz sin repintar el
            // panel entero.
            if (Svc.Voice.Active)
            {
                Social.RefreshVoice();
                Overlay.Tick();
            }
        };
        _voiceTimer.Start();

        // Lo que cambia mientras tanto —un juego que termina, una descarga que avanza,
        // los amigos que se conectan— tiene que verse en vivo, estés donde estés, sin
        // que nadie tenga que ponerse a mover nada.
        Svc.Changed += Refresh;
        Svc.ToastRequested += ShowToast;
        Svc.Social.Notice += n => Ui.Post(() =>
        {
            // Un aviso nuevo se muestra encima del juego y, si la ventana no está
            // activa, también junto al reloj.
            Overlay.Notify(n.Title, n.Text);
            // The balloon by the clock is only used when the window is not active. Otherwise the
            // in-window notice is enough.
            if (!IsActive) _tray.Balloon(n.Title, n.Text);
        });
        StateChanged += (_, _) => OnStateChanged();
        Activated += (_, _) =>
        {
            // Focusing the window marks the user as attentive. The catalog refresh only fetches if
            // more than 3 minutes have passed since the last look.
            Svc.Social.Attentive = true;
            // Entrar a la app es la señal que dice "quiero ver qué hay de nuevo": si el
            // catálogo ya tiene un rato sin mirarse, va a buscar novedades en ese instante.
            Svc.RefreshCatalogIfStaleAsync(TimeSpan.FromMinutes(3));
        };
        Svc.UpdateFound += (t, b) =>
        {
            ShowToast(t + ": " + b, false);
            // Same rule as for social notices: the tray balloon only shows when the window is
            // inactive.
            if (!IsActive) _tray.Balloon(t, b);
        };
        Deactivated += (_, _) =>
        {
            // Estando en una llamada se sigue atento aunque la ventana pierda el foco.
            Svc.Social.Attentive = Svc.Voice.Active;
        };
        PreviewKeyDown += (_, e) =>
        {
            // Escape is consumed only while a modal is open. Otherwise the key goes on to the
            // focused control.
            if (e.Key == Key.Escape && _modalHost.Visibility == Visibility.Visible) { CloseModal(); e.Handled = true; }
        };

        // The tray has to exist before Navigate and Refresh run, because Refresh always calls
        // _tray.Refresh().
        _tray = new Tray(this);
        Overlay.Attach(this);
        Navigate("inicio");
        Refresh();
    }

    // ---------------------------------------------------------------- navegación

    Button RailButton(string page, string glyph, string tip)
    {
        var content = new Grid { Width = 72, Height = 54 };
        var indicator = new Border
        {
            Width = 4, Height = 26,
            CornerRadius = new CornerRadius(0, 3, 3, 0),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Hidden
        };
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = Ui.Icons,
            FontSize = 21,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.72
        };
        var badge = new Border
        {
            Background = Ui.Brush("Gold"),
            CornerRadius = new CornerRadius(9),
            MinWidth = 18, Height = 18,
            Padding = new Thickness(5, 0, 5, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 12, 0),
            Visibility = Visibility.Collapsed,
            Child = new TextBlock
            {
                FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush("GoldInk"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        content.Children.Add(indicator);
        content.Children.Add(icon);
        content.Children.Add(badge);

        var button = new Button
        {
            Style = Ui.Style("Btn.Quiet"),
            Content = content,
            Width = 72, Height = 54,
            Padding = new Thickness(0),
            ToolTip = tip,
            Tag = indicator
        };
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) =>
        {
            // No es una página: alterna el panel de amigos de siempre.
            if (page == "amigos") { ToggleSocial(); return; }
            Navigate(page);
        };
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        _nav[page] = button;
        _badges[page] = badge;
        return button;
    }

    Button WindowButton(string glyph, string tip, Action click)
    {
        var button = new Button
        {
            Style = Ui.Style("Btn.Window"),
            Content = glyph,
            ToolTip = tip
        };
        button.Click += (_, _) => click();
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        return button;
    }

    void SetBadge(string page, int count)
    {
        var badge = _badges[page];
        badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ((TextBlock)badge.Child!).Text = count > 99 ? "99+" : count.ToString();
    }

    public void Navigate(string page)
    {
        // Keys without a view, such as "amigos", are ignored, so Page never holds a value that has
        // no view.
        if (!_views.ContainsKey(page)) return;
        Page = page;
        foreach (var pair in _views) pair.Value.Visibility = pair.Key == page ? Visibility.Visible : Visibility.Collapsed;
        foreach (var pair in _nav)
        {
            // The friends indicator follows the panel's visibility, not the current page. That is
            // why ToggleSocial calls Navigate(Page) to repaint the rail.
            var active = pair.Key == page || (pair.Key == "amigos" && Social.Visibility == Visibility.Visible);
            ((Border)pair.Value.Tag).Visibility = active ? Visibility.Visible : Visibility.Hidden;
            ((TextBlock)((Grid)pair.Value.Content!).Children[1]).Opacity = active ? 1 : 0.72;
        }
        // Clearing the box fires TextChanged again. With empty text it does not navigate, and it
        // just resets the library search to "".
        if (page != "biblioteca" && _search.Text.Length > 0) _search.Text = "";
        Refresh();
    }

    public void ToggleSocial(bool? open = null)
    {
        var show = open ?? Social.Visibility != Visibility.Visible;
        Social.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Saving the panel state here lets the next start restore it.
        Svc.Settings.Window.SocialOpen = show;
        Navigate(Page);
    }

    void Refresh()
    {
        SetBadge("descargas", Svc.Downloads.Items.Count(i => i.Active));
        // Signed out, the friends badge is forced to 0 and stays hidden.
        SetBadge("amigos", Svc.Account.SignedIn ? Svc.Social.State.Pending : 0);
        var me = Svc.Account.User;
        _accountButton.Content = me is null ? Ui.Icon("\uE77B", 22, "Text") : Ui.Avatar(me.Name, 40);
        _accountButton.ToolTip = me is null ? "Entrar con Dordetix ID" : me.Name + " · " + me.Code;
        // The offline chip is only considered after boot, so the catalog state is not read before
        // then.
        _offline.Visibility = Svc.Booted && Svc.Catalogs.Current.Offline ? Visibility.Visible : Visibility.Collapsed;

        var update = Updater.Available;
        _updateButton.Visibility = update is not null
            && !Svc.Downloads.Items.Any(i => i.IsLauncher && i.Active) ? Visibility.Visible : Visibility.Collapsed;
        if (update is not null)
            _updateButton.ToolTip = "Tenés la " + Svc.Version + ". Ya salió la " + update.Version + ".";

        switch (Page)
        {
            case "inicio": Home.Refresh(); break;
            case "biblioteca": LibraryPage.Refresh(); break;
            case "descargas": DownloadsPage.Refresh(); break;
            case "ajustes": SettingsPage.Refresh(); break;
        }
        if (Social.Visibility == Visibility.Visible) Social.Refresh();
        Overlay.Refresh();
        _tray.Refresh();
    }

    // ---------------------------------------------------------------- cuenta

    /// <summary>
    /// El menú de la cuenta que sale del botón de abajo del carril: quién eres, tu
    /// código para que te agreguen, los ajustes y la salida de sesión.
    /// </summary>
    void AccountMenu()
    {
        // Si no hay sesión, apretar el avatarcito abre directo el inicio de sesión, en vez de un menú.
        if (Svc.Account.User is null) { Ui.Run(Svc.LoginAsync); return; }

        var me = Svc.Account.User;
        var body = new StackPanel { Width = 250 };
        body.Children.Add(Ui.M(Ui.Row(Ui.Avatar(me.Name, 42),
            Ui.M(Ui.Col(Ui.Text(me.Name, 15, "Text", FontWeights.SemiBold, false),
                Ui.Text("Tu código: " + me.Code, 12.5, "TextSoft", null, false)),
                12, 0, 0, 0)), 8, 8, 8, 10));

        Popup? popup = null;
        Button Row(string text, string icon, Action act)
        {
            // The popup variable is read when the button is clicked, not when it is built. It is
            // assigned further down, so it is set by the time any row can be pressed.
            var b = Ui.Button(text, "Btn.Row", () => { popup!.IsOpen = false; act(); }, icon);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            return b;
        }
        body.Children.Add(Row("Copiar mi código", "\uE8C8", () =>
        {
            // Clipboard access can throw. The failure is swallowed, and then no toast appears.
            try { Clipboard.SetText(me.Code); Svc.Toast("Código copiado: pasáselo a tus amigos para que te agreguen."); }
            catch { }
        }));
        body.Children.Add(Row("Ajustes de la cuenta", "\uE713", () => Navigate("ajustes")));
        body.Children.Add(Row("Cerrar sesión", "\uE7E8", () => Ui.Run(Svc.LogoutAsync)));

        popup = Ui.Flyout(_accountButton, body, PlacementMode.Right);
    }

    // ---------------------------------------------------------------- avisos y paneles

    void ShowToast(string text, bool error)
    {
        var row = Ui.Row(
            new Ellipse
            {
                Width = 8, Height = 8,
                Fill = Ui.Brush(error ? "Danger" : "Gold"),
                Margin = new Thickness(0, 1, 11, 0),
                VerticalAlignment = VerticalAlignment.Center
            },
            Ui.Text(text, 14, "Text", wrap: true));
        ((TextBlock)row.Children[1]).MaxWidth = 540;
        _toast.Child = row;
        _toast.Visibility = Visibility.Visible;
        _toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        // Restarting the timer gives each new toast its full time, even if an older one was still
        // on screen. Errors stay 6.5 s and others 4.5 s.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(error ? 6.5 : 4.5);
        _toastTimer.Start();
        AutomationProperties.SetName(_toast, text);
    }

    /// <summary>
    /// Abre un panel encima de todo. Se cierra con un clic afuera, con Escape o con la X.
    /// </summary>
    public void ShowModal(string title, UIElement body, double width = 440)
    {
        var close = Ui.IconButton("\uE8BB", "Cerrar", CloseModal, 32, "Btn.Quiet");
        var head = Ui.GridOf("*,auto", "");
        head.Children.Add(Ui.At(Ui.Text(title, 20, "Text", FontWeights.Bold), 0, 0));
        head.Children.Add(Ui.At(close, 1, 0));
        var panel = new Border
        {
            Background = Ui.Brush("Surface"),
            BorderBrush = Ui.Brush("Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(24, 20, 24, 24),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.Col(Ui.M(head, 0, 0, 0, 16), body)
        };
        // The host holds a single panel, so opening a modal replaces any modal already shown.
        _modalHost.Children.Clear();
        _modalHost.Children.Add(panel);
        _modalHost.Visibility = Visibility.Visible;
    }

    public void CloseModal()
    {
        _modalHost.Visibility = Visibility.Collapsed;
        _modalHost.Children.Clear();
    }

    /// <summary>La confirmación de siempre con Cancelar / la acción.</summary>
    public void Confirm(string title, string text, string action, Action onYes)
    {
        // The modal closes before onYes runs, so the action can open a new modal without having it
        // cleared right away.
        var danger = Ui.Button(action, "Btn.Danger", () => { CloseModal(); onYes(); });
        var cancel = Ui.Button("Cancelar", "Btn.Ghost", CloseModal);
        ShowModal(title, Ui.Col(
            Ui.M(Ui.Text(text, 14, "TextSoft", null, true), 0, 0, 0, 20),
            Ui.Row(danger, Ui.M(cancel, 10, 0, 0, 0))), 440);
    }

    // ---------------------------------------------------------------- ventana

    void OnStateChanged()
    {
        // A maximized window with WindowChrome spills past the monitor edges. The 7 px margin
        // pulls the content back into view, and it returns to 0 once the window is restored.
        _root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        _maxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        _maxButton.ToolTip = WindowState == WindowState.Maximized ? "Restaurar" : "Maximizar";
    }

    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Switching Topmost on and straight off lifts the window above others without leaving it
        // pinned there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    public void HandleArguments(string[] args)
    {
        // lorvazo://play/<id> llega como argumento.
        foreach (var arg in args)
        {
            if (arg.StartsWith("lorvazo://play/", StringComparison.OrdinalIgnoreCase))
            {
                var id = arg.Substring("lorvazo://play/".Length).Trim('/').ToLowerInvariant();
                if (id.Length > 0 && id.Length <= 40 && id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                {
                    Svc.SelectedGameId = id;
                    Navigate("inicio");
                }
            }
        }
    }

    public void ExitApp()
    {
        _reallyClosing = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        var s = Svc.Settings.Window;
        s.Maximized = WindowState == WindowState.Maximized;
        // Bounds are stored only in the Normal state. That way a maximized or minimized geometry
        // never replaces the size and position the window restores to.
        if (WindowState == WindowState.Normal)
        {
            s.Width = Width;
            s.Height = Height;
            s.Left = Left;
            s.Top = Top;
        }
        Svc.Settings.Save();

        // Con una llamada o descargas en curso, o si así se eligió, la ventana se
        // esconde junto al reloj en vez de cerrarse.
        var busy = Svc.Voice.Active || Svc.Downloads.Busy;
        // Hiding only happens when this is not a deliberate exit and Capture is not active. Then
        // either the close-to-tray setting or ongoing voice or download activity keeps the app
        // alive. Cancelling here means OnClosed, and with it the shutdown, never runs.
        if (!_reallyClosing && !Capture.Active && ((Svc.Settings.CloseToTray) || busy))
        {
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                // The tray hint is shown once per run, on the first close that hides the window.
                _trayHintShown = true;
                _tray.Balloon("LorvaZo sigue abierto",
                    busy ? "La llamada y las descargas siguen. Para salir del todo, usá el ícono junto al reloj."
                         : "Queda junto al reloj para avisarte de tus amigos. Para salir del todo, usá ese ícono.");
            }
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Reached only after a real close. The overlay and tray icon are disposed before the
        // application shuts down.
        Overlay.Dispose();
        _tray.Dispose();
        // Shuts the application down explicitly once the main window has really closed.
        System.Windows.Application.Current.Shutdown();
    }
}
