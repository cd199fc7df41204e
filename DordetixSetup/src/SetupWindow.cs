/*
 * A WPF setup wizard built entirely in code. The constructor lays out a red side band and a stage
 * with two cross-fading background pictures under gradient veils, plus a bottom-left column
 * holding the title, lead, options card, action buttons, progress and note. Each Show step method
 * fills in the texts and buttons and then calls Arrange, which decides what is visible and how
 * large the title is. StartInstall and StartUninstall set _busy, hand the Installer work to
 * Installer.RunAsync with Report as the progress callback, and end on the done or the failed step.
 * OnClosing refuses to close the window while _busy is set. CaptureAsync walks every step with
 * sample data and saves a PNG of each one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
namespace Dordetix.Setup;

internal sealed class SetupWindow : Window
{
    /// <summary>
    /// Handed to Installer.Install and Installer.Uninstall; ShowDone also reads its DesktopDir to
    /// see whether a shortcut was created.
    /// </summary>
    private readonly Places _places;
    /// <summary>
    /// Passed to Installer.Uninstall with a null-forgiving operator, so it must be non-null
    /// whenever StartUninstall runs.
    /// </summary>
    private readonly string? _uninstallDir;
    /// <summary>
    /// Shared with the option toggles, which write straight into it, and with the install call that
    /// reads it afterwards.
    /// </summary>
    public readonly Options Options;
    /// <summary>
    /// Null means no installation was detected. ShowReady compares its Version with the
    /// installer's, and BuildOptions hides the folder-change button when it is set.
    /// </summary>
    public Existing? Existing;

    /// <summary>
    /// Decides the first step in ShowStart and switches BuildOptions, the failure title and Arrange
    /// to their uninstall variants; ShowConfirmUninstall also forces it on.
    /// </summary>
    private bool _uninstall;
    private bool _removeData;
    private bool _optionsOpen;
    /// <summary>
    /// Set for the whole install or uninstall run. It blocks a second start and makes OnClosing
    /// cancel any close.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Result of the last install. ShowDone reads OldLeft from it and Launch reads Dir.
    /// </summary>
    private Outcome? _outcome;

    /// <summary>
    /// Set to 0 by ShowDone and ShowUninstalled and to 1 on failure, so it reflects the last
    /// finished step.
    /// </summary>
    public int ExitCode = 0;

    // ---------- fondo: fotos rotando despacio ----------

    private int _artIndex = 0;

    /// <summary>
    /// The first entry only changes wording and labels in ShowReady. The first PerMachine entry
    /// adds the removal toggle in BuildOptions.
    /// </summary>
    public List<OldLauncher> Old = new();

    private readonly TextBlock _title;
    private readonly TextBlock _lead;
    private readonly TextBlock _note;
    private readonly TextBlock _percent;
    private readonly Border _optionCard;

    /// <summary>
    /// Two stacked picture layers that swap the roles of incoming and outgoing on every timer tick.
    /// </summary>
    private readonly Image _artA = new();
    private readonly Image _artB = new();
    /// <summary>
    /// Holds between zero and three decoded pictures, because resources that fail to load are
    /// skipped.
    /// </summary>
    private readonly List<ImageSource> _art = new();
    private readonly DispatcherTimer _artTimer = new() { Interval = TimeSpan.FromSeconds(7) };

    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 24, 0, 0) };
    private readonly StackPanel _progress = new() { Margin = new Thickness(0, 22, 0, 6) };
    private readonly StackPanel _optionList = new();
    /// <summary>
    /// Maximum 1 makes Value the same 0–1 fraction that ShowProgress and Report receive.
    /// </summary>
    private readonly ProgressBar _bar = new() { Maximum = 1, Height = 8, Width = 460, HorizontalAlignment = HorizontalAlignment.Left };

    public SetupWindow(Places places, Options options, bool uninstall, string? uninstallDir)
    {
        _places = places;
        Options = options;
        _uninstall = uninstall;
        _uninstallDir = uninstallDir;

        Title = uninstall ? "Desinstalar LorvaZo" : "Instalar LorvaZo";
        Width = 920;
        Height = 560;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = B("Ink");
        Foreground = B("Text");
        // Segoe UI Variable no trae negrita ni cursiva: WPF elige solo entre los
        // pesos que existen, y queda tan plana como en Flash. Segoe UI entera
        // se negrita de verdad y se cursiva con su mirada de itálica.
        FontFamily = new FontFamily("Segoe UI");
        // Todo del asistente está en píxeles enteros: sin esto, los bordes más
        // finos (los toggles y sus encabezados) vuelven a arrastrarlo a 0,96 px.
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // ClearType pensado para texto de pantalla, no para texto que además
        // pasa por una animación: así no chispea.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // La barra la dibujamos nosotros. Los botones de Windows se anulan y se
        // pintan a mano abajo, en vez de venir de pequeños dos tamaños.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        // A missing or unreadable icon resource just leaves the default window icon.
        try
        {
            using var s = typeof(SetupWindow).Assembly.GetManifestResourceStream("dordetix.ico");
            if (s != null) Icon = System.Windows.Media.Imaging.BitmapFrame.Create(s,
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        }
        catch { /* sin icono */ }

        // ---------- composición ----------

        var root = new Grid { Background = B("Ink") };
        // A fixed 84 px column for the side band; the stage takes the rest of the width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        // banda lateral roja
        var side = new Grid { Background = new LinearGradientBrush(Color.FromRgb(0xE2, 0x23, 0x2A),
                                                                   Color.FromRgb(0x9E, 0x12, 0x18), 90) };
        var logo = new Image
        {
            Source = Picture("logo.png", 256),
            Width = 62,
            Height = 62,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 0, 0),
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        side.Children.Add(logo);

        side.Children.Add(new TextBlock
        {
            Text = Installer.Version,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 14),
            ToolTip = $"Versión {Installer.Version}",
        });
        root.Children.Add(side);

        // panel derecho
        var stage = new Grid { ClipToBounds = true, Background = B("Ink") };
        Grid.SetColumn(stage, 1);

        // Both images share the same cell. The ScaleTransform set here is required, because Zoom
        // casts RenderTransform to ScaleTransform, and the centre origin makes the zoom grow
        // outward evenly.
        foreach (var art in new[] { _artA, _artB })
        {
            art.Stretch = Stretch.UniformToFill;
            art.HorizontalAlignment = HorizontalAlignment.Center;
            art.VerticalAlignment = VerticalAlignment.Center;
            art.RenderTransformOrigin = new Point(0.5, 0.5);
            art.RenderTransform = new ScaleTransform(1, 1);
            RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.HighQuality);
            stage.Children.Add(art);
        }
        // The opacity of B is what the timer tick uses to tell which layer is currently hidden, so
        // B has to start at 0 while A shows first.
        _artB.Opacity = 0;

        // Requires the application resource C.Ink to be a Color. C returns that same colour with
        // the given alpha, so the veils fade into the window background.
        var ink = (Color)Application.Current.Resources["C.Ink"];
        Color C(byte alpha) => Color.FromArgb(alpha, ink.R, ink.G, ink.B);

        // Dos velos que solo se ponen de acuerdo en como la foto es muy blanca:
        // uno viene de la izquierda, donde están el titular y los botones, y
        // otro por debajo, donde están el estado y las notas.
        var curtain = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            {
                new GradientStop(C(244), 0.00),
                new GradientStop(C(204), 0.40),
                new GradientStop(C(26), 0.84),
                new GradientStop(C(0), 1.00),
            },
        };
        // Fully transparent down to 35% of the height, then darkening almost to opaque at the
        // bottom edge.
        var floor = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop(C(0), 0.35),
                new GradientStop(C(238), 1.00),
            },
        };
        // Added after the two images so the veils draw over them and under the text column added
        // next.
        stage.Children.Add(new System.Windows.Shapes.Rectangle { Fill = curtain });
        stage.Children.Add(new System.Windows.Shapes.Rectangle { Fill = floor });

        // The size passed here is temporary, because Arrange resets FontSize from the text length
        // on every step.
        _title = T("", 54, weight: FontWeights.Black);
        _title.FontFamily = new FontFamily("Segoe UI");
        _title.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        TextOptions.SetTextFormattingMode(_title, TextFormattingMode.Ideal);
        _title.Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 2, Opacity = .55, Color = Colors.Black };

        _lead = T("", 16.5, wrap: true);
        _lead.MaxWidth = 500;
        _lead.HorizontalAlignment = HorizontalAlignment.Left;
        _lead.Margin = new Thickness(0, 10, 0, 0);
        _lead.LineHeight = 24;

        _note = T("", 12.5, "TextSoft", wrap: true);
        _note.MaxWidth = 520;
        _note.HorizontalAlignment = HorizontalAlignment.Left;
        _note.Margin = new Thickness(0, 14, 0, 0);

        _percent = T("", 13, "TextSoft", FontWeights.SemiBold, wrap: false);
        _percent.Margin = new Thickness(0, 8, 0, 0);
        _progress.Children.Add(_bar);
        _progress.Children.Add(_percent);

        // En vez de abrir otra ventana, las casillas se despliegan dentro del
        // panel, sobre la misma foto.
        _optionCard = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE8, 28, 25, 33)),
            BorderBrush = B("Stroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 14, 18, 16),
            Margin = new Thickness(0, 16, 0, 0),
            Width = 520,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _optionList,
            Visibility = Visibility.Collapsed,
        };

        // Anchored to the bottom left. The order of its children is the on-screen order: title,
        // lead, options, actions, progress and note.
        var col = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(48, 0, 40, 40),
            MaxWidth = 560,
        };
        col.Children.Add(_title);
        col.Children.Add(_lead);
        col.Children.Add(_optionCard);
        col.Children.Add(_actions);
        col.Children.Add(_progress);
        col.Children.Add(_note);
        stage.Children.Add(col);

        // Los botones de Windows.
        var min = new Button { Style = S("Btn.Window"), Content = "\uE921", ToolTip = "Minimizar" };
        min.Click += (_, _) => WindowState = WindowState.Minimized;
        var close = new Button { Style = S("Btn.Window"), Content = "\uE8BB", ToolTip = "Cerrar", Tag = "cerrar" };
        close.Click += (_, _) => Close();
        AutomationProperties.SetName(min, "Minimizar");
        AutomationProperties.SetName(close, "Cerrar");
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        buttons.Children.Add(min);
        buttons.Children.Add(close);
        // Added last, so the window buttons sit above the pictures and the text column.
        stage.Children.Add(buttons);

        root.Children.Add(stage);
        Content = root;

        // The chrome has a caption height of 0, so the window can only be dragged by pressing
        // anywhere on the background.
        root.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { /* ya no estaba apretado */ }
            }
        };

        // Decoded at 1400 px wide; each picture that returns null is simply left out of the
        // rotation.
        foreach (var f in new[] { "arte1.jpg", "arte2.jpg", "arte3.jpg" })
        {
            var img = Picture(f, 1400);
            if (img != null) _art.Add(img);
        }

        // The rotation starts only after the window has loaded, and the timer is stopped on Closed
        // so ticks don't keep running.
        Loaded += (_, _) => StartArt();
        Closed += (_, _) => _artTimer.Stop();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // This covers every close path, including the close button and the Close calls bound to
        // step buttons.
        if (_busy) e.Cancel = true;   // escribir en medio arruina la instalación
        base.OnClosing(e);
    }

    // ---------- el fondo ----------

    private void StartArt()
    {
        // With no pictures, both images stay empty.
        if (_art.Count == 0) return;
        // A single picture, disabled client-area animation or capture mode leaves this first
        // picture still, and the timer is never started.
        _artA.Source = _art[0];

        // Si la animación está desactivada dejamos la foto quieta y no pasa
        // nada más.
        if (_art.Count < 2 || !SystemParameters.ClientAreaAnimation || Program.Capturing) return;

        Zoom(_artA);
        _artTimer.Tick += (_, _) =>
        {
            // Wraps around the list: with three pictures, the index runs 0, 1, 2, 0.
            _artIndex = (_artIndex + 1) % _art.Count;

            // Aparece la imagen que no se está viendo y la otra se desvanece: el
            // zoom corre para cada una sin parar en el cambio.
            bool incomingIsB = _artB.Opacity < 0.5;
            var incoming = incomingIsB ? _artB : _artA;
            var outgoing = incomingIsB ? _artA : _artB;

            incoming.Source = _art[_artIndex];
            Zoom(incoming);
            incoming.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(1.4)));
            outgoing.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromSeconds(1.4)));
        };
        _artTimer.Start();
    }

    private static void Zoom(Image image)
    {
        var t = (ScaleTransform)image.RenderTransform;
        // The 9 s zoom outlasts the 7 s interval, so the outgoing picture is still moving while it
        // fades. Each incoming picture restarts the zoom from a scale of 1.
        var anim = new DoubleAnimation(1, 1.07, TimeSpan.FromSeconds(9));
        t.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        t.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    // ---------- estructura ----------

    private void SetActions(params Button[] buttons)
    {
        // Buttons are recreated on every step. All except the first get a 10 px left gap, and the
        // first one becomes the Enter default.
        _actions.Children.Clear();
        foreach (var b in buttons)
        {
            if (_actions.Children.Count > 0) b.Margin = new Thickness(10, 0, 0, 0);
            _actions.Children.Add(b);
        }
        // El default responde al pulsar Enter; lo dejamos en el primer botón
        // de cada paso.
        if (buttons.Length > 0) buttons[0].IsDefault = true;
    }

    private void Arrange(bool working)
    {
        // While working, only the progress is shown; the actions, the options card and the note
        // are hidden.
        _progress.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        _actions.Visibility = working ? Visibility.Collapsed : Visibility.Visible;
        _optionCard.Visibility = (!working && _optionsOpen) ? Visibility.Visible : Visibility.Collapsed;
        // Con opciones abiertas el lead ya no cuenta nada y solo dejaba un
        // hueco.
        _lead.Visibility = (!working && _optionsOpen && !_uninstall) ? Visibility.Collapsed : Visibility.Visible;
        _note.Visibility = working || _note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // El titular se reduce solo según cuántas letras trae, para que los
        // más largos entren.
        _title.FontSize = _title.Text.Length switch
        {
            <= 13 => 54,
            <= 20 => 44,
            _ => 34,
        };
        // Example: a 12-letter title gets 54, a 16-letter title gets 44 and a 22-letter title gets
        // 34. The line height is 1.08 times the size, so 54 gives 58.32.
        _title.LineHeight = _title.FontSize * 1.08;
    }

    // ---------- pasos ----------

    private static string Short(string version)
    {
        // For example, "1.2.3" becomes "1.2", while a string with no dot is returned unchanged.
        var parts = version.Split('.');
        return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : version;
    }

    private static int Compare(string a, string b)
    {
        // Text that fails to parse, including a single number with no dot, counts as 0.0. So "abc"
        // compared with "1.0" returns a negative value.
        Version.TryParse(a, out var va);
        Version.TryParse(b, out var vb);
        return (va ?? new Version(0, 0)).CompareTo(vb ?? new Version(0, 0));
    }

    /// <summary>
    /// Rounds to whole mebibytes with a minimum of 1. For example, 300 KB shows as 1 MB and
    /// 52,428,800 bytes as 50 MB.
    /// </summary>
    private static string Megabytes(long bytes)
        => Math.Max(1, (int)Math.Round(bytes / 1048576d)) + " MB";

    public void ShowStart()
    {
        if (_uninstall) ShowConfirmUninstall();
        else ShowReady();
    }

    internal void ShowReady()
    {
        bool hasExisting = Existing != null;
        // The -1 is never read, because every use of cmp is guarded by hasExisting.
        int cmp = hasExisting ? Compare(Existing!.Version, Installer.Version) : -1;
        var oldLauncher = Old.FirstOrDefault();

        _title.Text = "LorvaZo";

        if (hasExisting)
        {
            // 0 means the same version is installed, negative means an older one, and positive
            // means the installed one is newer than this installer.
            _lead.Text = cmp switch
            {
                0 => $"Ya tenés la versión {Installer.Version}. Si algo anda mal, reinstalala: tus juegos y tus ajustes no se tocan.",
                < 0 => $"Tenés la versión {Existing!.Version}. Esta es la {Installer.Version}.",
                _ => $"Tenés la versión {Existing!.Version}, más nueva que la de este instalador ({Installer.Version}).",
            };
        }
        else if (oldLauncher != null)
        {
            _lead.Text = $"La versión {Short(Installer.Version)} está hecha para Windows: abre al instante, mantiene tus juegos al día y deja la llamada del grupo encima de la partida.";
        }
        else
        {
            _lead.Text = "Tus juegos, tus amigos y las llamadas del grupo, en un solo lugar.";
        }

        // Maps those three cases to reinstall, update or install anyway. Without an existing
        // install, a detected old launcher turns the label into an update to the short version.
        var primaryLabel = hasExisting
            ? (cmp == 0 ? "Reinstalar" : cmp < 0 ? "Actualizar" : "Instalar igual")
            : (oldLauncher != null ? $"Actualizar a la {Short(Installer.Version)}" : "Instalar");
        var primary = Btn(primaryLabel, "Btn.Primary", StartInstall);
        primary.MinWidth = 220;
        primary.FontSize = 18;
        SetActions(primary, Btn("Opciones", "Btn.Ghost", ToggleOptions));

        // The old launcher is only named when nothing newer is installed. Otherwise the note shows
        // the payload size from Installer.PayloadSize.
        _note.Text = oldLauncher != null && hasExisting == false
            ? $"Reemplaza a {oldLauncher.Name}. Tus juegos instalados y tu sesión siguen como están."
            : $"Se instala para tu usuario de Windows, sin pedir permisos de administrador. Ocupa {Megabytes(Installer.PayloadSize())}.";

        // Rebuilt on every visit, so the toggles and the path match the current Options.
        BuildOptions();
        Arrange(false);
    }

    internal void ToggleOptions()
    {
        _optionsOpen = !_optionsOpen;
        Arrange(false);
    }

    private void BuildOptions()
    {
        // Cleared first because PickFolder and ShowConfirmUninstall call this again.
        _optionList.Children.Clear();

        if (_uninstall)
        {
            // Uses top 0 because it is the only row in the uninstall card.
            _optionList.Children.Add(Toggle("Borrar también mis ajustes y la sesión guardada",
                "Si lo dejás apagado, al volver a instalar seguís donde estabas.",
                _removeData, v => _removeData = v, top: 0));
            return;
        }

        var pathRow = new Grid();
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // La ruta ocupa lo que sobra y el botón Cambiar conserva su ancho.
        var pathText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        pathText.Children.Add(T("Carpeta", 13.5, "Text", FontWeights.SemiBold));
        var path = T(Options.InstallDir, 12, "TextSoft", wrap: false);
        path.ToolTip = Options.InstallDir;
        pathText.Children.Add(path);
        pathRow.Children.Add(pathText);

        // The folder can only be changed when no existing installation was detected.
        if (Existing == null)
        {
            var change = Btn("Cambiar", "Btn.Ghost", PickFolder, height: 34);
            change.Margin = new Thickness(14, 0, 0, 0);
            change.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(change, 1);
            pathRow.Children.Add(change);
        }
        _optionList.Children.Add(pathRow);

        _optionList.Children.Add(Toggle("Acceso directo en el escritorio", null,
            Options.DesktopShortcut, v => Options.DesktopShortcut = v));
        _optionList.Children.Add(Toggle("Abrir LorvaZo cuando inicia Windows",
            "Queda junto al reloj, sin abrir la ventana.",
            Options.Autostart, v => Options.Autostart = v));

        // The version text is appended only when it is non-empty.
        var permachine = Old.FirstOrDefault(o => o.PerMachine);
        if (permachine != null)
            _optionList.Children.Add(Toggle($"Quitar la versión anterior{(permachine.Version.Length > 0 ? $" ({permachine.Version})" : "")}",
                "Windows te va a pedir permiso una vez: estaba instalada para todos los usuarios.",
                Options.RemoveOld, v => Options.RemoveOld = v));
    }

    /// <summary>
    /// Una fila con su título, una aclaración opcional y el interruptor a la
    /// derecha.
    /// </summary>
    private static FrameworkElement Toggle(string label, string? hint, bool value,
        Action<bool> changed, double top = 13)
    {
        // The first column is star-sized for the text; the second auto-sizes to the switch.
        var row = new Grid { Margin = new Thickness(0, top, 0, 0), ColumnDefinitions = { new() } };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(T(label, 13.5, "Text", FontWeights.SemiBold));
        if (hint != null) text.Children.Add(T(hint, 12, "TextSoft", wrap: true));
        row.Children.Add(text);

        var toggle = new CheckBox
        {
            Style = S("Switch"),
            IsChecked = value,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
        };
        AutomationProperties.SetName(toggle, label);
        // IsChecked is set in the initializer before these handlers are attached, so building the
        // row never triggers changed.
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        row.Children.Add(toggle);
        Grid.SetColumn(toggle, 1);

        return row;
    }

    private void PickFolder()
    {
        // Starts the picker in InstallDir if it exists, otherwise in its parent folder, otherwise
        // with an empty string.
        var start = Directory.Exists(Options.InstallDir) ? Options.InstallDir : Path.GetDirectoryName(Options.InstallDir) ?? "";
        var dir = FolderPicker.Pick(new WindowInteropHelper(this).Handle,
            "Dónde instalar LorvaZo", start);
        if (dir == null) return;
        // If NormalizeChoice throws, the previous folder is kept. On success, BuildOptions runs
        // again to show the new path.
        try { Options.InstallDir = Installer.NormalizeChoice(dir); }
        catch { return; /* carpeta inválida o ajena: nos quedamos con la que había */ }
        BuildOptions();
    }

    internal void ShowProgress(double fraction, string step)
    {
        // Desde cero no animamos: daría un tirón visible que no es progreso real.
        _bar.BeginAnimation(RangeBase.ValueProperty, null);
        // The animation is cleared first because a running Report animation would override this
        // local Value. For example, 0.424 shows as "42 %".
        _bar.Value = fraction;
        _percent.Text = Math.Round(fraction * 100) + " %";
        _lead.Text = step;
        Arrange(true);
    }

    private void Report(double fraction, string step)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Each report animates the bar from its current value over 160 ms. BeginInvoke lets
            // any thread call Report.
            _bar.BeginAnimation(RangeBase.ValueProperty,
                new DoubleAnimation(fraction, TimeSpan.FromMilliseconds(160)));
            _percent.Text = Math.Round(fraction * 100) + " %";
            _lead.Text = step;
        }));
    }

    public async void StartInstall()
    {
        if (_busy) return;
        _busy = true;
        _optionsOpen = false;
        // Shows "Actualizando" when something is already installed, an old launcher exists or
        // Options.Update is set.
        _title.Text = (Existing != null || Old.Count > 0 || Options.Update) ? "Actualizando" : "Instalando";
        // Also resets the bar to 0 and switches the layout to progress.
        ShowProgress(0, "Preparando");

        try
        {
            // Copied into locals that the lambda run by Installer.RunAsync reads on the worker.
            var places = _places;
            // Copied into locals that the lambda run by Installer.RunAsync reads.
            var options = Options;
            // _busy is cleared before the next step so the Close calls that follow are not
            // cancelled by OnClosing.
            _outcome = await Installer.RunAsync(() => Installer.Install(places, options, Report));
            _busy = false;

            // In update mode with Launch set, the done screen is skipped: the app starts and the
            // window closes.
            if (Options.Update && Options.Launch)
            {
                Launch();
                Close();
                return;
            }
            ShowDone();
        }
        catch (Exception e)
        {
            _busy = false;
            ExitCode = 1;
            Log.Write("ERROR: " + e);
            // Retry works because _busy was cleared above, so the guard in StartInstall lets the
            // new run start.
            ShowFailed(Installer.Explain(e), () => StartInstall());
        }
    }

    internal void ShowDone()
    {
        ExitCode = 0;
        _title.Text = "Listo para jugar";
        _lead.Text = $"LorvaZo {Short(Installer.Version)} quedó instalado." +
            (_outcome?.OldLeft == true ? " La versión anterior sigue en el equipo: podés quitarla desde Configuración, en Aplicaciones." : "");

        var open = Btn("Abrir LorvaZo", "Btn.Primary", () => { Launch(); Close(); });
        open.MinWidth = 240;
        open.FontSize = 18;
        SetActions(open, Btn("Cerrar", "Btn.Ghost", Close));

        // Mentions the desktop only if the shortcut file actually exists after the install.
        bool shortcut = File.Exists(Path.Combine(_places.DesktopDir, Places.ShortcutName));
        _note.Text = "Lo encontrás en el menú Inicio" + (shortcut ? " y en el escritorio" : "") + ".";
        Arrange(false);
    }

    internal void ShowFailed(string message, Action retry)
    {
        _title.Text = _uninstall ? "No se pudo desinstalar" : "No se pudo instalar";
        _lead.Text = message;
        SetActions(
            Btn("Reintentar", "Btn.Primary", retry),
            Btn("Cerrar", "Btn.Ghost", Close),
            Btn("Ver el detalle", "Btn.Quiet", () =>
            {
                // Any failure to open the log is ignored.
                try { Process.Start("notepad.exe", $"\"{Log.Location}\""); } catch { }
            }));
        // An empty note is collapsed by Arrange.
        _note.Text = "";
        _optionsOpen = false;
        Arrange(false);
    }

    private void Launch()
    {
        try
        {
            // Falls back to the chosen InstallDir when no outcome is recorded.
            var exe = Path.Combine(_outcome?.Dir ?? Options.InstallDir, Places.ExeName);
            // Shell execute is used, with the working directory set to the folder of the exe.
            // Failures are only logged.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        }
        catch (Exception e)
        {
            Log.Write("No se pudo abrir la app: " + e.Message);
        }
    }

    // ---------- desinstalar ----------

    internal void ShowConfirmUninstall()
    {
        // Turning _uninstall on and opening the options card makes the data-removal toggle visible
        // right away.
        _uninstall = true;
        _title.Text = "¿Desinstalar LorvaZo?";
        _lead.Text = "Se quita el launcher de este equipo. Los juegos que instalaste quedan como están.";
        _optionsOpen = true;
        BuildOptions();
        SetActions(Btn("Desinstalar", "Btn.Danger", StartUninstall), Btn("Cancelar", "Btn.Ghost", Close));
        _note.Text = "";
        Arrange(false);
    }

    private async void StartUninstall()
    {
        if (_busy) return;
        _busy = true;
        _optionsOpen = false;
        _title.Text = "Desinstalando";
        ShowProgress(0, "Preparando");

        try
        {
            var places = _places;
            var dir = _uninstallDir!;
            // Read once at the start; later toggle changes don't affect this run.
            var removeData = _removeData;
            // Returns true only so the lambda produces a value for RunAsync.
            await Installer.RunAsync(() => { Installer.Uninstall(places, dir, removeData, Report); return true; });
            _busy = false;
            ShowUninstalled();
        }
        catch (Exception e)
        {
            _busy = false;
            ExitCode = 1;
            Log.Write("ERROR: " + e);
            ShowFailed(Installer.Explain(e), () => StartUninstall());
        }
    }

    internal void ShowUninstalled()
    {
        ExitCode = 0;
        _title.Text = "LorvaZo se desinstaló";
        // Reads the same _removeData that was passed to the uninstall.
        _lead.Text = _removeData ? "También se borraron tus ajustes y la sesión de este equipo." : "Tus ajustes quedaron guardados por si volvés a instalarlo.";
        SetActions(Btn("Cerrar", "Btn.Primary", Close));
        _note.Text = "";
        _optionsOpen = false;
        Arrange(false);
    }

    // ---------- modo captura (pruebas automáticas) ----------

    /// <summary>
    /// Recorre los nueve pasos con datos de ejemplo y guarda un PNG de cada uno
    /// en la carpeta indicada.
    /// </summary>
    public async Task CaptureAsync(string dir)
    {
        // The real Old and Existing are saved here and restored after the sample data is used.
        Directory.CreateDirectory(dir);
        var realOld = Old;
        var realExisting = Existing;

        async Task Shot(string name)
        {
            // The 450 ms wait gives layout and rendering time to catch up before the snapshot.
            await Task.Delay(450);
            // Renders the window content at its actual size and 96 DPI into a premultiplied BGRA
            // bitmap.
            var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render((Visual)Content);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var f = File.Create(Path.Combine(dir, name + ".png"));
            enc.Save(f);
        }

        Old = new(); Existing = null;
        ShowReady();
        await Shot("01-instalar");

        ToggleOptions();
        await Shot("02-opciones");
        ToggleOptions();

        // A sample per-machine launcher with a version, so the next options shot includes the
        // removal toggle.
        Old = new() { new OldLauncher { Name = "LorvaZo 1.1.6", Version = "1.1.6", PerMachine = true } };
        ShowReady();
        await Shot("03-actualizar-desde-la-1-1");

        ToggleOptions();
        await Shot("04-opciones-al-actualizar");
        ToggleOptions();

        Old = new();
        _title.Text = "Instalando";
        ShowProgress(.42, "Copiando archivos");
        await Shot("05-instalando");

        // A sample outcome so ShowDone and Launch have a Dir to use.
        _outcome = new Outcome { Dir = Options.InstallDir };
        ShowDone();
        await Shot("06-listo-para-jugar");

        // Retry is a no-op because this screen is only captured.
        ShowFailed("No pudimos reemplazar la versión instalada porque alguno de sus archivos sigue en uso. Cerrá LorvaZo (fijate también junto al reloj) y probá de nuevo.", () => { });
        await Shot("07-no-se-pudo");

        ShowConfirmUninstall();
        await Shot("08-desinstalar");
        ShowUninstalled();
        await Shot("09-desinstalado");

        Old = realOld; Existing = realExisting;
        // Resets any code left by the sample steps before closing.
        ExitCode = 0;
        Close();
    }

    // ---------- recursos ----------

    private static Brush B(string key) => (Brush)Application.Current.Resources[key];
    private static Style S(string key) => (Style)Application.Current.Resources[key];

    public static BitmapSource? Picture(string name, int width)
    {
        try
        {
            // Returns null both when the resource is missing and when decoding throws.
            using var s = typeof(SetupWindow).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = s;
            // OnLoad decodes everything during EndInit, so the stream can be disposed at the end
            // of the using block. Freeze makes the bitmap immutable and shareable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes straight to the requested width, for example 256 for the logo and 1400 for
            // the background pictures; 0 keeps the full size.
            if (width > 0) bmp.DecodePixelWidth = width;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Defaults to the Text brush, normal weight and wrapping. Overflow is always cut with an
    /// ellipsis.
    /// </summary>
    private static TextBlock T(string text, double size, string brush = "Text", FontWeight? weight = null, bool wrap = true)
        => new()
        {
            Text = text,
            FontSize = size,
            Foreground = B(brush),
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// Heights of 50 or more get 15.5 pt text and 24 px side padding, otherwise 13 pt and 14 px. So
    /// the default 56 uses the large values and the 34 px folder button the small ones.
    /// </summary>
    private static Button Btn(string text, string style, Action click, double height = 56)
    {
        var b = new Button
        {
            Style = S(style),
            Content = text,
            Height = height,
            FontSize = height >= 50 ? 15.5 : 13,
            Padding = new Thickness(height >= 50 ? 24 : 14, 0, height >= 50 ? 24 : 14, 0),
        };
        AutomationProperties.SetName(b, text);
        // Each press calls the given action; SetActions replaces these buttons on every step.
        b.Click += (_, _) => click();
        return b;
    }
}
