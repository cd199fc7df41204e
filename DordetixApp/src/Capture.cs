using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dordetix.Downloads;
using Dordetix.Social;
using Dordetix.Voice;

namespace Dordetix.App;

/// <summary>
/// Recorre la app sola y guarda una captura de cada pantalla. También prueba en pantalla
/// la tira de la llamada sobre otras ventanas.
/// </summary>
internal static class Capture
{
    static string _dir = "";
    static MainWindow _window = null!;
    /// <summary>
    /// Bot processes are shared by both runs and killed at exit. Entries are never removed.
    /// </summary>
    static readonly List<Process> Bots = new();
    /// <summary>The on-screen run's test game, so it is killed even when the script throws.</summary>
    static Process? _game;

    public static bool Active { get; private set; }

    public static void Start(MainWindow window, string directory)
    {
        Active = true;
        _dir = directory;
        _window = window;
        Directory.CreateDirectory(directory);

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.WindowState = WindowState.Normal;
        // The window is placed far off any monitor so it is laid out and rendered for
        // RenderTargetBitmap while staying out of view. ShowInTaskbar and ShowActivated keep it
        // from showing in the taskbar or taking focus.
        window.Left = -30000;
        window.Top = 0;
        window.Width = 1360;
        window.Height = 860;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.Show();

        RunAsync();
    }

    /// <summary>
    /// This is async void, so the catch below is the only thing that sees failures from Script.
    /// Bots and the voice call are always cleaned up and the app exits with 0 or 1 whatever the
    /// script did.
    /// </summary>
    static async void RunAsync()
    {
        var code = 0;
        try
        {
            await Script();
        }
        catch (Exception e)
        {
            Log.Error("Capturas", e);
            File.WriteAllText(Path.Combine(_dir, "ERROR.txt"), e.ToString());
            code = 1;
        }
        foreach (var b in Bots)
            try { if (!b.HasExited) b.Kill(); } catch { }
        try { if (Svc.Voice.Active) await Svc.Voice.StopAsync(); } catch { }
        Environment.ExitCode = code;
        _window.ExitApp();
    }

    static async Task<bool> Until(Func<bool> condition, double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (condition()) return true;
            await Task.Delay(150);
        }
        // Check one last time after the deadline, so a condition that turns true during the final
        // delay is not missed. This never throws on timeout. It returns false, and callers decide
        // whether that matters.
        return condition();
    }

    static async Task Shot(string name, int settle = 600)
    {
        await Task.Delay(settle);
        Save(_window.Content as Visual, (int)_window.ActualWidth, (int)_window.ActualHeight, name, null);
    }

    static void Save(Visual? visual, int width, int height, string name, Brush? background)
    {
        if (visual is null || width <= 0 || height <= 0) return;
        // At 96 DPI the bitmap pixels equal WPF device-independent units, so the shot matches
        // ActualWidth and ActualHeight. A zero size would throw, which is why the check above
        // returns early.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        if (background is not null)
        {
            var canvas = new DrawingVisual();
            // The background is rendered first because the visual may have transparent areas that
            // would otherwise come out see-through in the PNG.
            using (var c = canvas.RenderOpen()) c.DrawRectangle(background, null, new Rect(0, 0, width, height));
            bitmap.Render(canvas);
        }
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(_dir, name + ".png"));
        encoder.Save(file);
        Log.Info("Captura guardada: " + name);
    }

    static void Note(string text) => File.AppendAllText(Path.Combine(_dir, "notas.txt"), text + Environment.NewLine);

    static async Task Script()
    {
        // Sin «solo» se hacen todos los pasos; con él, sólo los que lista separados por comas.
        var only = Program.Arg("solo");
        // Step names must match exactly as split on commas. No spaces are trimmed, so "chat,
        // ajustes" only runs "chat".
        bool Wants(string step) => only == null || only.Split(',').Contains(step);

        // Con sesión guardada la ventana ya arrancó con InicioPage, y eso carga el
        // catálogo aunque no se lo espere a mano.
        await Until(() => Svc.Booted && Svc.Library.States.Count > 0, 25);
        // An extra pause after the catalog appears so the first screenshot shows loaded content.
        await Task.Delay(1500);
        Note($"Juegos en el catálogo: {Svc.Library.States.Count}. Sin conexión: {Svc.Catalogs.Current.Offline}");

        if (Wants("inicio"))
        {
            Svc.Select("argenverso");
            await Shot("01-inicio-sin-sesion", 900);
        }

        await Svc.LoginAsync();
        await Until(() => Svc.Social.Available, 12);
        Note($"Sesión: {Svc.Account.User?.Name} {Svc.Account.User?.Code}. Amigos: {Svc.Social.State.Friends.Count}, invitaciones: {Svc.Social.State.Invites.Count}");

        if (Wants("inicio"))
        {
            Svc.Select("afterhorde");
            await Shot("02-inicio-afterhorde", 900);
            Svc.Select("argenverso");
            await Shot("03-inicio-argenverso", 900);
            Svc.Select("trikko");
            await Shot("04-juego-de-navegador", 900);
        }

        if (Wants("biblioteca"))
        {
            _window.Navigate("biblioteca");
            await Shot("05-biblioteca", 900);
        }

        if (Wants("descarga"))
        {
            var demo = Svc.Library.Find("demo");
            if (demo?.Latest is not null)
            {
                Svc.Select("demo");
                _window.Navigate("inicio");
                Svc.Install(demo);

                await Until(() =>
                {
                    var item = Svc.Downloads.For("demo");
                    // Wait until the download is past 25 percent so the shot shows real progress
                    // instead of an empty bar. After 20 seconds the shot is taken anyway.
                    return item is not null && item.Status == DownloadStatus.Downloading && item.Percent > 25;
                }, 20);
                await Shot("06-descargando", 200);

                _window.Navigate("descargas");
                await Shot("07-descargas", 300);

                // Installed alone isn't enough. The download queue must also be idle, or the next
                // screen could still show a running job.
                var ok = await Until(() => Svc.Library.Find("demo")?.Installed is not null && !Svc.Downloads.Busy, 90);
                Note($"Demo instalado: {ok} · {Svc.Library.Find("demo")?.Summary}");
                _window.Navigate("inicio");
                await Shot("08-recien-instalado", 900);
            }
            else
            {
                Note("El juego de prueba no está en el catálogo simulado (falta qa\\preparar-demo.ps1).");
            }
        }

        if (Wants("llamada"))
        {
            // Primero se contesta la invitación y sólo después se carga el lobby desde el
            // hub: son cosas que en la app ocurren al mismo tiempo, pero acá se ordena así.
            var invite = Svc.Social.State.Invites.FirstOrDefault();
            if (invite is not null)
                await Svc.Social.RespondInviteAsync(invite.LobbyId, true);

            // Bots reales que se conectan al lobby del hub desde fuera de la app. Es lo
            // único que prueba la cadena entera: el hub, el de subir la voz, el del bajarla
            // y la mezcla de los audios.
            var lobby = Svc.Social.State.Lobby;
            var bot = Program.Arg("qa-bots");
            if (lobby is not null && bot is not null && File.Exists(bot))
            {
                var tone = 500;
                foreach (var member in lobby.Members.Where(m => m.Id != Svc.Social.State.Me.Id).Take(3))
                {
                    Bots.Add(Process.Start(new ProcessStartInfo(bot,
                        new[] { "voz-bot", $"--hub={AppPaths.HubUrl}", $"--nombre={member.Name}", $"--lobby={lobby.Name}", $"--tono={tone}", "--segundos=90" })
                    { UseShellExecute = false, CreateNoWindow = true })!);
                    // Each bot gets its own tone, 140 apart: 500, 640 and 780 for the three bots
                    // at most.
                    tone += 140;
                }
            }

            Svc.Select("afterhorde");
            _window.Navigate("inicio");
            // The long settle gives the external bots time to show up in the lobby before the
            // shot.
            await Shot("09-lobby-antes-de-entrar", 2500);

            if (lobby is not null)
            {
                await Svc.JoinCallAsync();
                // With fewer than two bots the target drops to the bot count, and with none it is
                // 0, so the wait passes at once. The result is ignored here, and a timeout just
                // carries on to the notes and shots.
                await Until(() => Svc.Voice.Snapshot().Connected >= Math.Min(2, Bots.Count), 30);
                await Task.Delay(2500);

                var snap = Svc.Voice.Snapshot();
                // The peer list is shown minus one against the connected count.
                Note($"Llamada: {snap.Message}, conectados {snap.Connected} de {snap.Peers.Count - 1}, hablando: {string.Join(", ", snap.Peers.Where(p => p.Speaking).Select(p => p.Name))}");

                await Shot("10-en-llamada", 400);

                // La tira dibujada sobre un fondo que hace las veces de juego.
                var hud = new HudWindow { Left = -30000, Top = 900 };
                // The strip is shown off screen, like the main window, only so it gets laid out
                // for SaveOverlay.
                hud.Show();
                hud.Update(true);
                await Task.Delay(500);

                var game = new LinearGradientBrush(
                    Color.FromRgb(24, 52, 78), Color.FromRgb(70, 26, 64), 35);

                SaveOverlay(hud, "11-tira-sobre-el-juego", game);
                hud.SetInteractive(true);
                await Task.Delay(700);
                SaveOverlay(hud, "12-controles-sobre-el-juego", game);
                hud.SetInteractive(false);
                hud.Close();

                Svc.Voice.SetMuted(true);
                await Shot("13-en-llamada-silenciado", 900);
                Svc.Voice.SetMuted(false);
            }
        }

        if (Wants("chat"))
        {
            var friend = Svc.Social.State.Friends.OrderByDescending(f => f.Unread).FirstOrDefault();
            if (friend is not null)
            {
                _window.Social.OpenChat(friend.Id, false);
                await Task.Delay(1200);
                await Svc.Social.SendAsync(friend.Id, "¿Entrás a la llamada?");
                await Shot("14-chat", 3200);
            }
        }

        if (Wants("ajustes"))
        {
            _window.Navigate("ajustes");
            await Shot("15-ajustes", 900);
        }

        var test = Svc.Library.Find("demo");
        // Only uninstall when the install is marked Managed, so a copy that was already on disk
        // before the run is left in place.
        if (test?.Installed is { Managed: true })
            await Svc.Library.UninstallAsync(test);
    }

    // La tira dibujada sobre un fondo cualquiera, tal como está su contenido.
    static void SaveOverlay(HudWindow hud, string name, Brush background)
    {
        // Without laid-out content there is nothing to size the brush from, so no file is written.
        if (hud.Content is not FrameworkElement el) return;
        const int w = 640, h = 420;
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        var canvas = new DrawingVisual();
        using (var c = canvas.RenderOpen())
        {
            c.DrawRectangle(background, null, new Rect(0, 0, w, h));
            // Stretch None with top-left alignment draws the strip at its real size, offset 20,24.
            // Anything past 640x420 is cut off.
            c.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                null, new Rect(20, 24, el.ActualWidth, el.ActualHeight));
        }
        bitmap.Render(canvas);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(_dir, name + ".png"));
        encoder.Save(file);
    }

    // -------------------------------------------------------- pruebas de la ventana

    static int _failed;

    /// <summary>La ventana aparece bien y hay que poder mirarla: va sobre el escritorio de verdad.</summary>
    public static void StartOnScreen(MainWindow window, string directory)
    {
        _dir = directory;
        _window = window;
        Directory.CreateDirectory(directory);

        RunOnScreenAsync();
    }

    static void Verify(bool ok, string what)
    {
        // Failures are only counted, never thrown, so every check runs and notas.txt lists each as
        // "bien" or "MAL". The exit code becomes 1 if any failed.
        if (!ok) _failed++;
        Note((ok ? "  bien  " : "  MAL   ") + what);
    }

    static async void RunOnScreenAsync()
    {
        Process? game = null;
        try
        {
            game = await OnScreenScript();
        }
        catch (Exception e)
        {
            Log.Error("Prueba en pantalla", e);
            File.WriteAllText(Path.Combine(_dir, "ERROR.txt"), e.ToString());
            _failed++;
            game = _game;
        }
        // The game is stopped here rather than in the script, so it also ends when a check throws
        // halfway.
        try { if (game is not null && !game.HasExited) game.Kill(); } catch { }
        foreach (var b in Bots)
            try { if (!b.HasExited) b.Kill(); } catch { }
        try { if (Svc.Voice.Active) await Svc.Voice.StopAsync(); } catch { }
        Environment.ExitCode = _failed > 0 ? 1 : 0;
        _window.ExitApp();
    }

    static async Task<Process?> OnScreenScript()
    {
        // La ventana se va a usar, así que esto no se llama capturar y no se le corta.
        await Until(() => Svc.Booted, 25);
        await Svc.LoginAsync();
        await Until(() => Svc.Social.Available, 12);

        var invite = Svc.Social.State.Invites.FirstOrDefault();
        if (invite is not null)
            await Svc.Social.RespondInviteAsync(invite.LobbyId, true);

        var lobby = Svc.Social.State.Lobby ?? throw new InvalidOperationException("El hub simulado no dio un lobby.");
        var bot = Program.Arg("qa-bots") ?? "";
        var demo = Program.Arg("qa-juego") ?? "";

        var tone = 500;
        if (bot.Length > 0)
            foreach (var member in lobby.Members.Where(m => m.Id != Svc.Social.State.Me.Id).Take(3))
            {
                Bots.Add(Process.Start(new ProcessStartInfo(bot,
                    new[] { "voz-bot", $"--hub={AppPaths.HubUrl}", $"--nombre={member.Name}", $"--lobby={lobby.Name}", $"--tono={tone}", "--segundos=90" })
                { UseShellExecute = false, CreateNoWindow = true })!);
                tone += 140;
            }

        await Svc.JoinCallAsync();
        // This is the same threshold as the capture run, but here a timeout is recorded as a
        // failed check instead of being ignored.
        var connected = await Until(() => Svc.Voice.Snapshot().Connected >= Math.Min(2, Bots.Count), 30);
        Verify(connected, $"la llamada conecta con los otros {Bots.Count}");

        // El hud ya corre aparte: aparece y se arma con lo que su sonda le confirma,
        // así que no se lo crea acá ni se lo muestra a la fuerza.
        Verify(_window.Overlay.HotkeysReady, "los atajos globales quedaron registrados");
        // Hwnd stays zero until the strip's native window exists, so wait for both the object and
        // its handle.
        await Until(() => _window.Overlay.Hud is not null && _window.Overlay.Hud.Hwnd != IntPtr.Zero, 6);
        var hud = _window.Overlay.Hud ?? throw new InvalidOperationException("La tira de la llamada no apareció.");
        var strip = hud.Hwnd;

        // Sobre un juego de verdad, a pantalla completa: de ahí sale todo.
        Process? game = null;
        IntPtr front;
        string what;
        if (demo.Length > 0)
        {
            game = _game = Process.Start(new ProcessStartInfo(demo, "--segundos=45") { UseShellExecute = false })!;
            // Refresh is needed because Process caches MainWindowHandle. Without it the loop would
            // keep seeing the first value, which is zero.
            await Until(() => { game.Refresh(); return game.MainWindowHandle != IntPtr.Zero; }, 12);
            await Task.Delay(1500);
            Native.ForceForeground(game.MainWindowHandle);
            await Task.Delay(1800);
            front = game.MainWindowHandle;
            what = "el juego";
            Verify(Native.GetForegroundWindow() == front, "el juego a pantalla completa tiene el foco");
        }
        else
        {
            // Sin juego, la ventana que esté usando el que prueba.
            await Task.Delay(1500);
            front = Native.GetForegroundWindow();
            what = "la ventana en uso";
            Note("Sin juego de prueba: se compara contra la ventana que está en uso ahora mismo. No se sacan fotos de la pantalla.");
        }

        var order = Native.TopLevelOrder();
        // Order runs top to bottom, so a lower index is higher on screen. If the front window is
        // absent from the list, only the strip's presence is checked.
        Verify(order.IndexOf(strip) >= 0 && (order.IndexOf(front) < 0 || order.IndexOf(strip) < order.IndexOf(front)),
            $"la tira de la llamada está por encima de {what}");

        var ex = Native.GetExStyle(strip);
        // These bits are the Win32 extended styles WS_EX_TOPMOST (0x8), WS_EX_TRANSPARENT (0x20)
        // and WS_EX_NOACTIVATE (0x08000000). All three must be set for the strip to stay on top,
        // let clicks through and never take focus.
        Verify((ex & Native.WS_EX_TOPMOST) != 0 && (ex & Native.WS_EX_TRANSPARENT) != 0 && (ex & Native.WS_EX_NOACTIVATE) != 0,
            "la tira no toma el foco y es transparente a los clics");

        // Un clic apuntado a la tira lo tiene que recibir la ventana de debajo.
        Native.GetWindowRect(strip, out var box);
        // Hit-test the strip's centre point. GetAncestor with 2 (GA_ROOT) climbs to the top-level
        // window, so a child control of the game still counts as the game.
        var under = Native.GetAncestor(Native.WindowFromPoint(
            new Native.POINT { X = (box.Left + box.Right) / 2, Y = (box.Top + box.Bottom) / 2 }),
            2u);
        Verify(under != strip && under != IntPtr.Zero, "un clic en el lugar de la tira la atraviesa");
        if (game is not null)
            Verify(under == front, "y le llega al juego");

        // Sólo con el juego tapando la pantalla entera se saca foto de la pantalla; lo
        // que manda es el orden de las ventanas, no la foto.
        var covered = game is not null && Native.GetForegroundWindow() == front && CoversScreen(front);
        // Only a game covering the whole primary screen makes a screen grab show the strip over
        // it. Without one the file is skipped and the verdict rests on window order alone.
        if (covered) Screenshot("encima-1-tira");

        // Los controles globales del silencio: desde AFUERA de la ventana.
        var before = Svc.Voice.Muted;
        // The keys are sent while another window is in front, which proves the hotkey is global
        // rather than a shortcut of the app window.
        Native.PressCtrlShift(Key.M);
        await Task.Delay(600);
        Verify(Svc.Voice.Muted != before, "Ctrl+Shift+M silencia el micrófono desde otra ventana");
        if (front != IntPtr.Zero)
            Verify(Native.GetForegroundWindow() == front, $"y {what} sigue con el foco");

        // Pressing again must restore the original state, so the run leaves the microphone as it
        // found it.
        Native.PressCtrlShift(Key.M);
        await Task.Delay(600);
        Verify(Svc.Voice.Muted == before, "Ctrl+Shift+M otra vez lo vuelve a abrir");

        // Remember the foreground window before opening the controls, so the check after closing
        // them can confirm focus came back to it.
        var focused = Native.GetForegroundWindow();
        Native.PressCtrlShift(Key.F8);
        await Task.Delay(1100);
        Verify(hud.Interactive, "Ctrl+Shift+F8 abre los controles de la llamada");
        // Opening the controls is the one case where the strip is expected to take focus.
        Verify(Native.GetForegroundWindow() == strip, "los controles toman el foco para poder usarlos");
        order = Native.TopLevelOrder();
        Verify(order.IndexOf(front) < 0 || order.IndexOf(strip) < order.IndexOf(front),
            $"y siguen encima de {what}");
        if (covered) Screenshot("encima-2-controles");

        // Y con los controles abiertos también puede venir por la tecla global.
        Native.PressCtrlShift(Key.F8);
        await Task.Delay(1100);
        Verify(!hud.Interactive, "Ctrl+Shift+F8 de nuevo los cierra");
        if (focused != IntPtr.Zero)
            Verify(Native.GetForegroundWindow() == focused, $"y el foco vuelve a {what}");

        return game;
    }

    /// <summary>Si la ventana tapa entera la pantalla principal.</summary>
    static bool CoversScreen(IntPtr window)
    {
        // Only the primary screen is compared. A window on a second monitor never counts as
        // covering.
        var screen = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        return Native.GetWindowRect(window, out var box)
            && box.Left <= screen.Left && box.Top <= screen.Top
            && box.Right >= screen.Right && box.Bottom >= screen.Bottom;
    }

    /// <summary>La pantalla como la ve el que mira, no cada ventana por separado.</summary>
    static void Screenshot(string name)
    {
        var bounds = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        // The grab is capped at 1100x680 from the top-left corner, so larger screens give a
        // cropped picture, not a scaled one.
        var width = Math.Min(bounds.Width, 1100);
        var height = Math.Min(bounds.Height, 680);
        using var bitmap = new System.Drawing.Bitmap(width, height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, new System.Drawing.Size(width, height));
        bitmap.Save(Path.Combine(_dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
    }
}
