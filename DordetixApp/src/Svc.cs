/*
 * Holds the app's shared services in static fields and wires them together, so Init must run
 * before any other member. Init builds each service and subscribes Invalidate to their Changed
 * events. BootAsync then restores the session, loads the catalog and starts two dispatcher timers:
 * one polls the running game and one checks whether the catalog is stale. Every service change
 * goes through Invalidate, which merges bursts of changes into one Changed raised on the UI
 * dispatcher, and Toast reaches the view the same way. A catalog refresh compares update states
 * before and after a reload, so UpdateFound fires only for releases first seen in that round.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dordetix.Api;
using Dordetix.Downloads;
using LorvaZo;
using Dordetix.Social;
using Dordetix.Voice;

namespace Dordetix.App;

// Estado global de la app Windows. Para agregar una pantalla o una fuente de datos nueva,
// conectala acá y exponé lo que necesite la vista — los modelos ya viven en cada proyecto.
internal static class Svc
{
    public static Settings Settings = null!;
    public static HubClient Hub = null!;
    public static Account Account = null!;
    public static CatalogService Catalogs = null!;
    public static GameLibrary Library = null!;
    public static DownloadManager Downloads = null!;
    public static SocialService Social = null!;
    public static VoiceCall Voice = null!;
    public static bool FakeAudio;
    /// <summary>
    /// Set only after the first catalog load finishes, and RefreshCatalogIfStaleAsync does nothing
    /// until then.
    /// </summary>
    public static bool Booted { get; private set; }
    /// <summary>
    /// True while LoginAsync is running; it blocks a second login and lets the view show a pending
    /// state.
    /// </summary>
    public static bool LoginPending { get; private set; }
    public static string? SelectedGameId;

    static DispatcherTimer? _runningTimer;
    static DispatcherTimer? _catalogTimer;
    /// <summary>
    /// Stops timer ticks from starting a second refresh while one is still awaiting.
    /// </summary>
    static bool _catalogBusy;

    public static event Action? Changed;
    public static event Action<string, bool>? ToastRequested;
    public static event Action<string, string>? UpdateFound;

    /// <summary>
    /// Poll period in seconds, read from DORDETIX_CATALOGO_SEG with invariant culture. Values below
    /// 2, or text that does not parse, fall back to 20 minutes. For example "30" gives 30 s and "1"
    /// gives 20 min.
    /// </summary>
    static TimeSpan CatalogEvery =>
        double.TryParse(Environment.GetEnvironmentVariable("DORDETIX_CATALOGO_SEG"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 2
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.FromMinutes(20);

    /// <summary>
    /// Order matters: Settings must be loaded before Library and Voice, which take it. Hub must
    /// exist before the services built on it.
    /// </summary>
    public static void Init()
    {
        Settings = Settings.Load();
        Hub = new HubClient();
        Account = new Account(Hub);
        Catalogs = new CatalogService(Hub);
        Library = new GameLibrary(Settings);
        Downloads = new DownloadManager(Library);
        Social = new SocialService(Hub);
        // The factory is a lambda, so FakeAudio is read each time an engine is created, not once
        // here. Setting FakeAudio after Init still takes effect for later calls.
        Voice = new VoiceCall(Hub, Settings, () =>
            FakeAudio ? new AudioEngine(Settings.Voice, () => new ToneMic(), () => new RecordingSpeaker()) : new AudioEngine(Settings.Voice));
        SelectedGameId = Settings.LastGame;

        Account.Changed += Invalidate;
        Catalogs.Changed += Invalidate;
        Library.Changed += Invalidate;
        Downloads.Changed += Invalidate;
        Social.Changed += Invalidate;
        Voice.Changed += Invalidate;
        // Finished may arrive off the UI thread, so the handler is posted. The rescan runs before
        // the toast so installed state is current; a finished launcher download gets no
        // "installed" toast.
        Downloads.Finished += item => Ui.Post(() =>
        {
            Rescan();
            if (item.Status == DownloadStatus.Done && !item.IsLauncher)
                Toast($"{item.Game.Name} quedó instalado.");
            else if (item.Status == DownloadStatus.Failed)
                Toast($"{item.Title}: {item.Message}", error: true);
        });
        Downloads.LauncherReady = Updater.RunAsync;
        // Clearing Social drops lobby and friend state that belonged to the expired session.
        Hub.SessionExpired += () => Ui.Post(() =>
        {
            Social.Clear();
            Toast("Tu sesión venció. Volvé a entrar con tu Dordetix ID.", error: true);
        });
    }

    public static string Version => HubClient.Version;

    static bool _pending;
    /// <summary>
    /// Any number of calls made before the posted action runs collapse into one Changed. The flag
    /// is cleared before invoking, so a change raised during a redraw schedules another one. A
    /// handler's exception is logged and does not stop later redraws.
    /// </summary>
    public static void Invalidate()
    {
        if (_pending) return;
        _pending = true;
        Ui.Post(() =>
        {
            _pending = false;
            try { Changed?.Invoke(); } catch (Exception e) { Log.Error("Redibujando", e); }
        });
    }

    public static void Toast(string text, bool error = false) => Ui.Post(() => ToastRequested?.Invoke(text, error));

    /// <summary>
    /// A failed session restore is only logged, so the app starts signed out. An exception from the
    /// catalog load propagates, and then Booted stays false and neither timer starts.
    /// </summary>
    public static async Task BootAsync()
    {
        try { await Account.RestoreAsync(); } catch (Exception e) { Log.Warn($"Sesión: {e.Message}"); }
        await ReloadCatalogAsync();
        Booted = true;
        Social.Start();

        _runningTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // RefreshRunning yields the running state or null, so PlayingGame becomes the game id or
        // null every 5 s.
        _runningTimer.Tick += (_, _) => { var running = Library.RefreshRunning(); Social.PlayingGame = running?.Game.Id; };
        _runningTimer.Start();
        // The tick period is half the max age, clamped to 1 to 60 s. The default 20 min gives 600
        // s, clamped to 60; a setting of "30" gives 15 s; the minimum of 2 gives 1 s.
        _catalogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, Math.Min(60, CatalogEvery.TotalSeconds / 2))) };
        // The returned task is dropped; RefreshCatalogIfStaleAsync catches its own exceptions.
        _catalogTimer.Tick += (_, _) => RefreshCatalogIfStaleAsync(CatalogEvery);
        _catalogTimer.Start();
        Invalidate();
    }

    /// <summary>
    /// MinValue makes the first staleness check always pass.
    /// </summary>
    static DateTime _catalogAt = DateTime.MinValue;

    public static async Task ReloadCatalogAsync()
    {
        // The timestamp is taken before loading, so age counts from the start of the last attempt.
        // A load that throws still waits a full maxAge before the next try.
        _catalogAt = DateTime.UtcNow;
        var catalog = await Catalogs.LoadAsync();
        await Task.Run(() => Library.Scan(catalog));
        // If the selected game is no longer in the library, the choice falls back to DefaultGame.
        if (Library.Find(SelectedGameId) is null) SelectedGameId = DefaultGame();
        Invalidate();
    }

    // El catálogo cambia solo en el servidor — sin esto, salir un update no se enteraba
    // nadie hasta reiniciar la app. Cada vuelta se comparan las actualizaciones ya conocidas
    // contra las de ahora: si aparece una nueva, suena sola la notificación.
    public static async Task RefreshCatalogIfStaleAsync(TimeSpan maxAge)
    {
        // An early return here leaves _catalogBusy untouched, so only calls that pass this check
        // can ever clear it.
        if (!Booted || _catalogBusy || DateTime.UtcNow - _catalogAt < maxAge) return;
        _catalogBusy = true;
        try
        {
            // Las actualizaciones conocidas se toman ANTES de mirar arriba: así solo se
            // avisan las que aparecen en esta vuelta.
            var known = new HashSet<string>(Library.States
                .Where(x => x.Status == InstallStatus.UpdateAvailable)
                .Select(x => $"{x.Game.Id} {x.LatestText}"));
            // Read before the reload, which may replace Updater.Available.
            var launcherKnown = Updater.Available?.Version;
            await ReloadCatalogAsync();
            // An early return skips notifications, and finally still clears the busy flag.
            if (Catalogs.Current.Offline) return;  // el offline no es un lanzamiento
            // The key joins the id and the version text, so a newer version of a game that already
            // had an update counts as new.
            foreach (var state in Library.States.Where(x => x.Status == InstallStatus.UpdateAvailable
                                                            && !known.Contains($"{x.Game.Id} {x.LatestText}")))
            {
                Log.Info($"Catálogo: {state.Game.Name} {state.LatestText} disponible (instalada la {state.Installed?.Version.Display}).");
                UpdateFound?.Invoke(state.Game.Name, $"Ya salió la {state.LatestText}. Abrí LorvaZo para actualizar.");
            }
            if (Updater.Available is LauncherRelease rel && rel.Version != launcherKnown)
            {
                Log.Info($"Catálogo: LorvaZo {rel.Version} disponible.");
                UpdateFound?.Invoke("LorvaZo", $"Ya salió la {rel.Version}. Abrí LorvaZo para actualizar.");
            }
        }
        catch (Exception e) { Log.Warn($"Catálogo: {e.Message}"); }
        finally { _catalogBusy = false; }
    }

    public static void Rescan() => Task.Run(() =>
    {
        try { Library.Scan(Catalogs.Current); } catch (Exception e) { Log.Error("Revisando juegos", e); }
    });

    /// <summary>
    /// Preference order: a running game, then an installed one, then one not installed, then any
    /// game at all. The result is null when the library is empty.
    /// </summary>
    static string? DefaultGame()
    {
        var all = Library.States;
        return (all.FirstOrDefault(x => x.Running)
            ?? all.FirstOrDefault(x => x.Status == InstallStatus.Installed)
            ?? all.FirstOrDefault(x => x.Status == InstallStatus.NotInstalled)
            ?? all.FirstOrDefault())?.Game.Id;
    }

    /// <summary>
    /// Falls back to the first game when the stored id does not match any game.
    /// </summary>
    public static GameState? Selected => Library.Find(SelectedGameId) ?? Library.States.FirstOrDefault();

    public static void Select(string id)
    {
        SelectedGameId = id;
        // Also stored in Settings, so Init restores it on the next start.
        Settings.LastGame = id;
        Invalidate();
    }

    public static async Task LoginAsync()
    {
        // A second call made while a login is pending returns at once without waiting for it.
        if (LoginPending) return;
        LoginPending = true;
        Invalidate();
        try
        {
            var me = await Account.LoginAsync();
            Toast($"Hola, {me.Name}. Ya estás conectado.");
            // A HubException from the social refresh is ignored so a successful login still
            // counts. Login errors themselves propagate to the caller.
            try { await Social.RefreshAsync(); } catch (HubException) { }
        }
        finally { LoginPending = false; Invalidate(); }
    }

    public static async Task LogoutAsync()
    {
        // The call is stopped while the session is still valid, before logout.
        if (Voice.Active) await Voice.StopAsync();
        await Account.LogoutAsync();
        Social.Clear();
    }

    public static async Task PrimaryAsync(GameState state)
    {
        // Any other status does nothing.
        switch (state.Status)
        {
            case InstallStatus.Installed: Play(state); break;
            case InstallStatus.NotInstalled or InstallStatus.UpdateAvailable: Install(state); break;
            case InstallStatus.WebOnly: await PlayWebAsync(state.Game); break;
        }
    }

    public static void Play(GameState state)
    {
        if (state.Running) { Toast($"{state.Game.Name} ya está abierto."); return; }
        Library.Launch(state);
        Social.PlayingGame = state.Game.Id;
        Toast($"Abriendo {state.Game.Name}…");
    }

    public static void Install(GameState state)
    {
        if (state.Latest is null)
        {
            Toast("Este juego todavía no tiene descarga verificada para Windows.", error: true);
            return;
        }
        // A running game cannot be updated, so no download is queued.
        if (state.Running) { Toast($"Cerrá {state.Game.Name} para actualizarlo.", error: true); return; }
        Downloads.Enqueue(state.Game, state.Latest);
    }

    public static async Task PlayWebAsync(Game game)
    {
        // Si hay sesión, entramos firmados: algunos juegos web cobran o guardan progreso.
        string? url = game.PlayUrl ?? game.Origin;
        if (Hub.SignedIn)
        {
            try
            {
                var launch = await Hub.PostAsync("launch", new { game = game.Id });
                var signed = Json.Str(launch, "url");
                // The signed URL is used only if it starts with the game's own origin plus the
                // start path, compared by ordinal. Otherwise the unsigned URL is kept.
                if (signed is not null && signed.StartsWith(game.Origin + "/api/dordetix/start", StringComparison.Ordinal)) url = signed;
            }
            catch (HubException e) { Log.Warn($"Acceso web a {game.Id}: {e.Message}"); }
        }
        // The browser opens only if IsTrustedUrl passes, so a failed check and a failed open show
        // the same error toast.
        if (!Catalog.IsTrustedUrl(url) || !Account.OpenBrowser(url!))
            Toast($"No pudimos abrir {game.Name} en el navegador.", error: true);
        else
            Toast($"{game.Name} se abrió en tu navegador.");
    }

    public static void OpenFolder(GameState state)
    {
        if (state.Installed is null || !System.IO.Directory.Exists(state.Installed.Directory)) return;
        // The directory is quoted so paths with spaces reach Explorer as one argument. Failures
        // are silently ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{state.Installed.Directory}\"") { UseShellExecute = true }); }
        catch { }
    }

    public static async Task UninstallAsync(GameState state)
    {
        await Library.UninstallAsync(state);
        // The rescan runs before the check, so the toast shows only when no installed copy
        // remains.
        await Task.Run(() => Library.Scan(Catalogs.Current));
        if (Library.Find(state.Game.Id)?.Installed is null) Toast($"{state.Game.Name} se desinstaló.");
    }

    public static async Task JoinCallAsync()
    {
        var lobby = Social.State.Lobby;
        if (lobby is null) { Toast("Primero armá un lobby o aceptá una invitación.", error: true); return; }
        try
        {
            await Voice.StartAsync(lobby.Id);
        }
        catch (HubException e) when (e.Status == 409)
        {
            // Otro equipo ya tenía la llamada: la toma este.
            await Voice.StartAsync(lobby.Id, replace: true);
            Toast("La llamada pasó a este equipo.");
        }
        // Set only after a start succeeds on either path; any other exception skips it.
        Social.Attentive = true;
    }

    /// <summary>
    /// Each step has its own try, so a failure in one does not skip the rest. Settings are saved
    /// first.
    /// </summary>
    public static void Shutdown()
    {
        try { Settings.Save(); } catch { }
        try { Voice.Dispose(); } catch { }
        try { Social.Dispose(); } catch { }
    }
}
