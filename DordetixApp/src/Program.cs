using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Dordetix.App;

/// <summary>
/// Punto de entrada: una sola instancia, los argumentos de la línea de comandos y el arranque de la interfaz.
/// </summary>
internal static class Program
{
    public static string[] Args = [];
    private const string InstanceName = "LorvaZo.Launcher.v2";

    /// <summary>El valor de un parámetro `--nombre=valor`.</summary>
    public static string? Arg(string name) =>
        Args.FirstOrDefault(a => a.StartsWith($"--{name}=", System.StringComparison.OrdinalIgnoreCase))?.Substring(name.Length + 3);

    public static bool Flag(string name) => Args.Any(a => string.Equals(a, $"--{name}", System.StringComparison.OrdinalIgnoreCase));

    [System.STAThread]
    private static int Main(string[] args)
    {
        Args = args;

        AppPaths.Configure();
        Log.Init(AppPaths.LogDir, "dordetix");

        // Una copia de prueba usa su propio nombre de instancia: así puede coexistir con la
        // instalada sin robarle la instancia única.
        var scope = AppPaths.IsTestHub || System.Environment.GetEnvironmentVariable("DORDETIX_DATA_DIR") is not null
            ? ".pruebas"
            : "";

        // Only the creator gets first = true. The mutex is held for the life of the process, and
        // KeepAlive further down keeps it from being collected before app.Run returns.
        using var mutex = new System.Threading.Mutex(true, "Local\\" + InstanceName + scope, out var first);
        if (! first)
        {
            // Ya está abierta: se le pasan los argumentos y se le lleva al frente.
            try
            {
                using var pipe = new NamedPipeClientStream(".", InstanceName + scope, PipeDirection.Out);
                // Waits up to 2000 ms for the open copy's listener.
                pipe.Connect(2000);
                // Arguments are sent newline-joined, and the receiver drops empty entries. An
                // empty argument is lost, and one that contains a newline arrives split in two.
                var bytes = Encoding.UTF8.GetBytes(string.Join("\n", args));
                pipe.Write(bytes, 0, bytes.Length);
            }
            catch { /* si no respondió, igual hay una abierta y no abrimos otra */ }
            return 0;
        }

        // El instalador pide cerrar el launcher antes de reemplazarlo: sale en silencio.
        if (Flag("salir")) return 0;

        System.AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Log.Error("Error no controlado", e.ExceptionObject as System.Exception);

        // Closing the window doesn't end the process. Only an explicit Shutdown does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Error("Error en la interfaz", e.Exception);
            // Marking the error handled keeps the app running after a UI error.
            e.Handled = true;
        };
        app.Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Application.LoadComponent(
            new System.Uri("/LorvaZo;component/Themes/Theme.xaml", System.UriKind.Relative)));

        Svc.FakeAudio = Flag("qa-audio");
        Svc.Init();

        var window = new MainWindow();
        app.MainWindow = window;

        // Una copia que llega después le pasa sus argumentos a esta ventana.
        ListenForOtherInstances(scope, window);
        if (Arg("capturar") is { } captureDir) Capture.Start(window, captureDir);
        else if (Arg("qa-encima") is { } onScreenDir) Capture.StartOnScreen(window, onScreenDir);
        else if (! Flag("oculto")) window.Show();
        window.HandleArguments(args);

        Ui.Run(Svc.BootAsync);

        if (Flag("qa-actualizar"))
            Ui.Run(async () =>
            {
                // Waits for boot for up to 150 × 200 ms = 30 s, then another 800 ms, and proceeds
                // even if boot never finished.
                for (int i = 0; i < 150 && ! Svc.Booted; i++) await System.Threading.Tasks.Task.Delay(200);
                await System.Threading.Tasks.Task.Delay(800);
                Log.Info("Control de calidad: se pide la actualización del launcher (hay una nueva: " + (Updater.Available != null) + ").");
                Updater.Start();
            });

        app.Exit += (_, _) => Svc.Shutdown();
        var code = app.Run();
        System.GC.KeepAlive(mutex);
        // A nonzero code from Run wins. Otherwise the process exit code is used.
        return code != 0 ? code : System.Environment.ExitCode;
    }

    private static void ListenForOtherInstances(string scope, MainWindow window) => _ = Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                // Only one server instance is allowed, so a fresh one is created for each
                // connection and clients are served one at a time.
                using var server = new NamedPipeServerStream(
                    InstanceName + scope, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await Task.Factory.FromAsync(server.BeginWaitForConnection, server.EndWaitForConnection, null);
                using var reader = new StreamReader(server, Encoding.UTF8);
                // Reads until the other copy closes its end of the pipe.
                var text = await reader.ReadToEndAsync();
                var other = text.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                // The window is only touched on the UI thread.
                Ui.Post(() =>
                {
                    // La otra copia pidió cerrar para actualizarse: se cierra de verdad, si no la
                    // reabría al instante y el instalador nunca podía terminar.
                    if (other.Any(a => string.Equals(a, "--salir", System.StringComparison.OrdinalIgnoreCase)))
                    {
                        Log.Info("El instalador pidió cerrar la app.");
                        window.ExitApp();
                        return;
                    }

                    window.BringToFront();
                    window.HandleArguments(other);
                });
            }
            catch (System.Exception e)
            {
                Log.Warn("Instancia única: " + e.Message);
                // The pause keeps a repeating failure from turning into a tight loop.
                await Task.Delay(1000);
            }
        }
    });
}

/// <summary>
/// Las actualizaciones del propio launcher: se bajan como una descarga más y se aplican con el instalador.
/// </summary>
/// <remarks>
/// El ejecutable de la app está en uso mientras corre — no se reemplaza copiando encima —, así que
/// se lanza el instalador y la app se cierra en el momento.
/// </remarks>
internal static class Updater
{
    /// <summary>La versión nueva del propio launcher, si hay una ya lista para instalar.</summary>
    public static LorvaZo.LauncherRelease? Available
    {
        get
        {
            var release = Svc.Catalogs.Current.Launcher;
            if (release?.Download == null) return null;
            // Only a strictly newer version counts. An equal or older one gives null.
            return Text.CompareVersions(Svc.Version, release.Version) == -1 ? release : null;
        }
    }

    public static void Start()
    {
        var release = Available;
        // Also covers a release that has no download.
        if (release?.Download == null) { Svc.Toast("Ya tenés la última versión de LorvaZo.", false); return; }
        Svc.Downloads.Enqueue(new LorvaZo.Game { Id = "lorvazo", Name = "LorvaZo" }, release.Download, true);
    }

    /// <summary>Corre la actualización ya bajada y cierra la app para que el instalador reemplace.</summary>
    /// <remarks>
    /// /esperar= le pasa al instalador el id de este proceso, para que espere a que cierre.
    /// </remarks>
    public static Task RunAsync(Dordetix.Downloads.DownloadItem item)
    {
        if (item.File is null || ! File.Exists(item.File))
            throw new System.InvalidOperationException("No encontramos la actualización descargada.");

        // "/esperar=" carries this process id so the installer can wait for it to close.
        Process.Start(new ProcessStartInfo(item.File,
            "/actualizar /esperar=" + Process.GetCurrentProcess().Id) { UseShellExecute = true });

        // Shutdown is posted, so it runs after this call returns and the installer has already
        // started.
        Ui.Post(() => System.Windows.Application.Current.Shutdown());
        return Task.CompletedTask;
    }
}
