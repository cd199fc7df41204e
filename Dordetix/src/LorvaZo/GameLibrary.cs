/*
 * Cross-references a server catalog with what is on disk, builds a list of per-game states, and
 * installs, launches, uninstalls and checks games against that list. Games installed by this app
 * are found through a manifest file in each subfolder of the library folders. Other games are
 * found in the installed-programs list by normalized name and publisher. Scan stores its result in
 * States and raises Changed. Find, RefreshRunning, Launch, UninstallAsync and VerifyAsync all work
 * on those stored states, so Scan must run first. Processes started here are kept in a dictionary
 * behind a lock, with a lookup by process name as a fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dordetix.Downloads;

namespace LorvaZo;

/// <summary>El disco como registro de lo que ocurrió.</summary>
public sealed class GameLibrary(Settings settings, IInstalledPrograms? programs = null)
{
    /// <summary>
    /// The manifest name in a folder is what marks that folder as managed. ScanManaged looks for
    /// it, InstallAsync refuses to replace a folder without it, and UninstallAsync refuses to
    /// delete a folder without it.
    /// </summary>
    public const string ManifestName = "dordetix-juego.json";

    private readonly Settings _settings = settings;
    /// <summary>
    /// Falls back to RegistryPrograms when no source is passed in.
    /// </summary>
    private readonly IInstalledPrograms _programs = programs ?? new RegistryPrograms();
    /// <summary>
    /// Holds the processes that Launch started, keyed by game id. Every access locks the dictionary
    /// itself.
    /// </summary>
    private readonly Dictionary<string, Process> _running = [];

    /// <summary>La interfaz vuelve a pintar la biblioteca después.</summary>
    public event Action? Changed;

    /// <summary>La última lectura: el catálogo cruzado con lo que hay en el equipo.</summary>
    public IReadOnlyList<GameState> States { get; private set; } = new List<GameState>();

    /// <summary>
    /// Searches only the last Scan result, so it returns null before the first scan or for an id
    /// that is not in the catalog.
    /// </summary>
    public GameState? Find(string id) => States.FirstOrDefault(s => s.Game.Id == id);

    /// <summary>
    /// Lowercases the text and keeps only the ASCII letters a–z and digits. For example, "Star
    /// Quest: II" becomes "starquestii", and accented letters and punctuation are dropped.
    /// </summary>
    private static string Norm(string s)
    {
        var b = new StringBuilder();
        foreach (var c in s.ToLowerInvariant())
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
                b.Append(c);
        return b.ToString();
    }

    /// <summary>Lee el catálogo y le cruza el disco. El servidor manda el nombre.</summary>
    public IReadOnlyList<GameState> Scan(Catalog catalog)
    {
        List<UninstallEntry> programs;
        // If the installed-programs list cannot be read, it is treated as empty, so managed games
        // are still found.
        try { programs = _programs.Read(); }
        catch { programs = []; }

        var managed = ScanManaged();
        var states = new List<GameState>();

        // Each catalog game gets exactly one state. Folders or programs that belong to games
        // outside the catalog are never looked at.
        foreach (var game in catalog.Games)
        {
            var found = new List<InstalledGame>();
            found.AddRange(managed.Where(m => m.GameId == game.Id));

            var name = Norm(game.Name);
            var id = Norm(game.Id);
            foreach (var e in programs)
            {
                var disp = Norm(e.DisplayName);
                // Keeps an entry only if its normalized display name starts with the game's
                // normalized name or id. For example, "Star Quest 1.2.0" becomes "starquest120",
                // which matches the name "starquest".
                if (!disp.StartsWith(name) && !disp.StartsWith(id)) continue;
                var pub = Norm(e.Publisher);
                // The publisher must also contain one of these words or the game's own normalized
                // name. This keeps other programs whose names merely start the same way from being
                // counted.
                if (!pub.Contains("dordetix") && !pub.Contains(name) && !pub.Contains("weldatra")) continue;

                var dir = InstallDirectory(e);
                if (dir is null) continue;
                var exe = FindExecutable(game, dir, game.NativeWindows?.Executable);
                if (exe is null) continue;
                // Takes the version from DisplayVersion, or else from whatever follows the game
                // name in DisplayName. For example, "Star Quest 1.2.0" with the 10-character name
                // "Star Quest" gives " 1.2.0".
                var tail = e.DisplayVersion.Length > 0 ? e.DisplayVersion
                    : e.DisplayName.Substring(Math.Min(e.DisplayName.Length, game.Name.Length));
                var version = new GameVersion(tail);
                // If the text does not give a known version, the version stored in the
                // executable's file metadata is used instead.
                if (!version.Known) version = FileVersion(exe);
                found.Add(new InstalledGame
                {
                    GameId = game.Id,
                    Directory = dir,
                    Executable = exe,
                    Version = version,
                    UninstallCommand = e.UninstallString
                });
            }

            // The highest version wins. On equal versions, an entry from the installed-programs
            // list sorts ahead of a managed one, because Managed maps to 1 and the sort is
            // ascending.
            var installed = found.OrderByDescending(f => f.Version).ThenBy(f => f.Managed ? 1 : 0).FirstOrDefault();
            var download = game.WindowsDownload;
            var s = new GameState { Game = game, Installed = installed, Latest = download };
            // With nothing installed, the status is NotInstalled if a Windows download exists,
            // WebOnly if there is only a web version, and NotAvailable otherwise.
            if (installed is null)
                s.Status = download is not null ? InstallStatus.NotInstalled
                    : game.HasWeb ? InstallStatus.WebOnly : InstallStatus.NotAvailable;
            else
            {
                // The latest version comes from the Windows download, or else from the catalog's
                // native Windows record.
                var latest = download?.GameVersion ?? (game.NativeWindows is null ? null
                    : new GameVersion(game.NativeWindows.Version));
                // Reports UpdateAvailable only when both versions are known, the installed one is
                // older, and there is a download to fetch. An unknown version on either side
                // counts as Installed.
                s.Status = latest is { Known: true } && installed.Version.Known
                    && installed.Version.CompareTo(latest) < 0 && download is not null
                    ? InstallStatus.UpdateAvailable : InstallStatus.Installed;
            }
            s.Running = IsRunning(s);
            states.Add(s);
        }
        // The list is replaced as a whole before Changed fires, so anyone holding the previous
        // list keeps an unchanged snapshot.
        States = states;
        Changed?.Invoke();
        return states;
    }

    /// <summary>Los juegos guardados por esta app: la prueba segura de lo que la app puede tocar.</summary>
    private List<InstalledGame> ScanManaged()
    {
        var list = new List<InstalledGame>();
        // Looks only at the immediate subfolders of each library folder. An exception is logged
        // and ends the scan of that one folder only.
        foreach (var root in _settings.AllLibraryFolders())
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var manifest = Path.Combine(dir, ManifestName);
                    if (!File.Exists(manifest)) continue;
                    // Manifests larger than 64 KiB are skipped without being read.
                    if (new FileInfo(manifest).Length > 65536) continue;
                    var m = Json.Read<ManagedManifest>(File.ReadAllText(manifest, Encoding.UTF8));
                    if (m is null || m.Id.Length == 0) continue;
                    // El ejecutable es una ruta relativa: que no pueda escaparse.
                    if (m.Executable.Contains("..") || Path.IsPathRooted(m.Executable)) continue;
                    var exe = Path.Combine(dir, m.Executable);
                    // A manifest whose executable is missing does not count as an installed game.
                    if (!File.Exists(exe)) continue;
                    list.Add(new InstalledGame
                    {
                        GameId = m.Id,
                        Directory = dir,
                        Executable = exe,
                        Version = new GameVersion(m.Version, m.Revision),
                        Managed = true
                    });
                }
            }
            catch (Exception ex) { Log.Warn("Biblioteca " + root + ": " + ex.Message); }
        }
        return list;
    }

    /// <summary>La carpeta donde está un juego, según como se guardó.</summary>
    private static string? InstallDirectory(UninstallEntry e)
    {
        // Tries the candidates in this order: InstallLocation, then the executable in the
        // uninstall command, then the icon path. The first one that resolves to an existing
        // absolute folder wins.
        foreach (var c in new[] { e.InstallLocation, ExePath(e.UninstallString), ExePath(e.DisplayIcon) })
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            try
            {
                var p = c.Trim().Trim('"');
                var dir = Directory.Exists(p) ? p : Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir) && Path.IsPathRooted(dir) && Directory.Exists(dir))
                    return dir.TrimEnd('\\');
            }
            catch { /* Ruta basura: se prueba la otra. */ }
        }
        return null;
    }

    /// <summary>Lo que hay antes de .exe: nunca se parte por espacios.</summary>
    private static string ExePath(string? command)
    {
        command = (command ?? "").Trim();
        if (command.StartsWith("\""))
        {
            var end = command.IndexOf('"', 1);
            return end <= 1 ? "" : command.Substring(1, end - 1);
        }
        // For an unquoted command, keeps everything up to and including the first ".exe", ignoring
        // case. For example, "C:\SQ\game.exe,0" gives "C:\SQ\game.exe". No ".exe", or ".exe" at
        // position 0, gives "".
        var i = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return i > 0 ? command.Substring(0, i + 4) : "";
    }

    /// <summary>El ejecutable del juego: lo que anunció el catálogo, o el exe más grande de la carpeta.</summary>
    private static string? FindExecutable(Game g, string dir, string? hint)
    {
        try
        {
            // Tries, in order: the catalog's hint, the name plus ".exe", the name without spaces
            // plus ".exe", and the id plus ".exe". Any of these that contain characters invalid in
            // a file name, such as path separators, are skipped.
            foreach (var name in new[] { hint, g.Name + ".exe", g.Name.Replace(" ", "") + ".exe", g.Id + ".exe" })
            {
                if (string.IsNullOrEmpty(name)) continue;
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                var p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
            // As a fallback, looks only at top-level .exe files and excludes uninstallers, crash
            // reporters, helpers and updaters by their normalized names.
            var files = new DirectoryInfo(dir).GetFiles("*.exe")
                .Where(f =>
                {
                    var n = Norm(f.Name);
                    return !n.StartsWith("unins") && !n.Contains("uninstall") && !n.Contains("crash")
                        && !n.Contains("helper") && !n.Contains("updater");
                });
            var key = Norm(g.Name);
            // Files whose normalized name starts with the game's normalized name come first (true
            // sorts before false when descending), then larger files. The result is null when no
            // file is left.
            return files.OrderByDescending(f => Norm(f.Name).StartsWith(key)).ThenByDescending(f => f.Length)
                .Select(f => f.FullName).FirstOrDefault();
        }
        catch { return null; }
    }

    private static GameVersion FileVersion(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // Prefers ProductVersion, then FileVersion. Any failure gives a version built from
            // empty text.
            return new GameVersion(info.ProductVersion ?? info.FileVersion ?? "");
        }
        catch { return new GameVersion(""); }
    }

    /// <summary>¿Sigue abierto?</summary>
    bool IsRunning(GameState state)
    {
        // First checks the process this instance started. An entry that has exited, or that can no
        // longer be queried, is removed and disposed.
        lock (_running)
        {
            if (_running.TryGetValue(state.Game.Id, out var p))
            {
                try { if (!p.HasExited) return true; }
                catch { /* Ya no se sabe de él. */ }
                _running.Remove(state.Game.Id);
                p.Dispose();
            }
        }
        if (state.Installed is null) return false;
        // Una instancia anterior de la app no deja el Process: se pregunta al sistema.
        try
        {
            // Falls back to every process with the executable's file name. A process counts only
            // if its main module path equals the installed executable, ignoring case.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(state.Installed.Executable)))
            {
                try
                {
                    if (!p.HasExited && string.Equals(p.MainModule?.FileName, state.Installed.Executable,
                            StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { /* Sin permiso: no se cuenta como corriendo. */ }
                finally { p.Dispose(); }
            }
        }
        catch { /* Ni siquiera se pudo mirar la lista de procesos. */ }
        return false;
    }

    /// <summary>El que esté abierto, o null. Para comprobar antes de actualizar.</summary>
    public GameState? RefreshRunning()
    {
        // Sets each state's Running flag, raises Changed at most once, and returns the first
        // running game in States order.
        GameState? busy = null;
        var changed = false;
        foreach (var s in States)
        {
            var now = s.Installed is not null && IsRunning(s);
            if (now != s.Running) { s.Running = now; changed = true; }
            if (now && busy is null) busy = s;
        }
        if (changed) Changed?.Invoke();
        return busy;
    }

    public void Launch(GameState state)
    {
        var installed = state.Installed ?? throw new InvalidOperationException("El juego no está instalado.");
        if (!File.Exists(installed.Executable))
            throw new InvalidOperationException("No encontramos el ejecutable. Reinstalá el juego.");
        // The process is started through the shell, with the install folder as its working folder.
        // If no Process object comes back, nothing is tracked, and later checks rely on the lookup
        // by process name.
        var p = Process.Start(new ProcessStartInfo(installed.Executable)
        {
            WorkingDirectory = installed.Directory,
            UseShellExecute = true
        });
        if (p is not null)
            lock (_running)
            {
                // A handle left over from an earlier launch of the same game is disposed before it
                // is replaced.
                if (_running.Remove(state.Game.Id, out var previous)) previous.Dispose();
                _running[state.Game.Id] = p;
            }
        state.Running = true;
        Changed?.Invoke();
    }

    /// <summary>Dónde cae una instalación nueva: la última carpeta de juegos.</summary>
    public string InstallFolder
    {
        // Uses the last configured library folder, so at least one folder must exist; with an
        // empty list, the indexing throws.
        get { var all = _settings.AllLibraryFolders(); return all[all.Count - 1]; }
    }

    /// <summary>Instala lo que ya está guardado en sitio temporal, sin descargar nada.</summary>
    public async Task InstallAsync(Game game, GameDownload download, string file,
        Action<double, string>? progress, CancellationToken ct)
    {
        if (!File.Exists(file))
            throw new InvalidOperationException("La descarga ya no está. Volvé a bajarla.");

        // For an installer, the file is run and polled every 400 ms until it exits. Cancellation
        // ends the wait with OperationCanceledException, but the started process is not stopped
        // here.
        if (download.IsInstaller)
        {
            progress?.Invoke(-1, "Instalando " + game.Name + "…");
            // Searches the start of the file for a marker string to decide whether to pass the
            // silent-install arguments.
            var inno = LooksLikeInno(file);
            var psi = new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file)! };
            // Si es de Inno, se pide el modo silencioso. Si no, se abre como siempre.
            if (inno) psi.Arguments = "/SILENT /SP- /SUPPRESSMSGBOXES /NORESTART";
            Process p;
            try { p = Process.Start(psi) ?? throw new InvalidOperationException("Windows no pudo abrir el instalador."); }
            catch (Win32Exception) { throw new InvalidOperationException("Se canceló el permiso de Windows para instalar."); }
            using (p)
            {
                while (!p.HasExited)
                {
                    if (ct.IsCancellationRequested) throw new OperationCanceledException();
                    await Task.Delay(400).ConfigureAwait(false);
                }
                // Any nonzero exit code counts as a failed install. Nothing here deletes the
                // downloaded file.
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("El instalador se cerró sin terminar (código " + p.ExitCode + ").");
            }
            // El desinstalador abre su propio registro: no hay nada propio que escribir.
            return;
        }

        // The target is the install folder plus the sanitized name, and the work happens in a
        // sibling ".instalando" folder. Any staging folder left over from an interrupted run is
        // removed first.
        var target = Path.Combine(InstallFolder, SafeName(game.Name));
        var staging = target + ".instalando";
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        try
        {
            string executable;
            if (download.IsZip)
            {
                // Extraction runs on a thread-pool thread. The same token is passed to both
                // Task.Run and ExtractZip.
                await Task.Run(() => ExtractZip(file, staging, progress, ct), ct).ConfigureAwait(false);
                // Looks for the executable at the top level first, then inside the first eight
                // subfolders.
                var exe = FindExecutable(game, staging, null) ?? FindNested(game, staging);
                if (exe is null) throw new InvalidOperationException("El paquete no trae un ejecutable de Windows.");
                // The path is stored relative to the staging folder, so
                // "…\SQ.instalando\bin\sq.exe" is stored as "bin\sq.exe". It stays valid after the
                // folder is renamed to the target.
                executable = exe.Substring(staging.Length + 1);
            }
            else
            {
                progress?.Invoke(-1, "Copiando " + game.Name + "…");
                // A single-file download is copied under its download file name, and that name
                // becomes the manifest's executable.
                executable = download.Filename;
                await Task.Run(() => File.Copy(file, Path.Combine(staging, executable), true), ct)
                    .ConfigureAwait(false);
            }

            // The manifest is written inside the staging folder, so the target has it from the
            // moment it is moved into place. ScanManaged later reads Version and Revision from it.
            var manifest = new ManagedManifest
            {
                Id = game.Id,
                Version = download.Version,
                Revision = download.VersionCode,
                Executable = executable,
                Filename = download.Filename,
                Sha256 = download.Sha256,
                InstalledAt = DateTime.UtcNow.ToString("o")
            };
            File.WriteAllText(Path.Combine(staging, ManifestName), Json.Write(manifest, true),
                new UTF8Encoding(false));

            // The swap moves the existing target to ".anterior", renames the staging folder into
            // place, and then deletes the old copy. A target without a manifest is refused, so the
            // app never replaces a folder it did not create.
            var old = target + ".anterior";
            if (Directory.Exists(old)) Directory.Delete(old, recursive: true);
            if (Directory.Exists(target))
            {
                if (!File.Exists(Path.Combine(target, ManifestName)))
                    throw new InvalidOperationException("La carpeta " + target + " ya existe y no es de Dordetix Games.");
                Directory.Move(target, old);
            }
            Directory.Move(staging, target);
            // A failure to delete the old copy is ignored. The next install removes any leftover
            // ".anterior" folder before swapping.
            try { if (Directory.Exists(old)) Directory.Delete(old, recursive: true); }
            catch { /* Dentro de todo, da igual. */ }
        }
        catch
        {
            // On any failure, the staging folder is removed if possible and the original exception
            // is rethrown.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); }
            catch { /* Nada. */ }
            throw;
        }
    }

    private static string? FindNested(Game g, string root)
    {
        // Searches only the first eight subfolders, and only one level deep.
        foreach (var d in Directory.GetDirectories(root).Take(8))
        {
            var exe = FindExecutable(g, d, null);
            if (exe != null) return exe;
        }
        return null;
    }

    /// <summary>El paquete se revisa entrada por entrada: un ZIP puede escaparse de la carpeta.</summary>
    private static void ExtractZip(string file, string destination, Action<double, string>? progress, CancellationToken ct)
    {
        // The root ends with a backslash so that "C:\G\SQ" does not accept "C:\G\SQ2\x". Every
        // entry's full path must start with this root.
        var root = Path.GetFullPath(destination).TrimEnd('\\') + "\\";
        using var zip = ZipFile.OpenRead(file);
        // The total comes from the uncompressed sizes in the entry headers. The limits are 100000
        // entries or 64L << 30 = 68,719,476,736 bytes.
        var total = zip.Entries.Sum(e => e.Length);
        long done = 0;
        // Un paquete de cientos de miles de entradas es un ataque, no un juego.
        if (zip.Entries.Count > 100000 || total > 64L << 30)
            throw new InvalidOperationException("El paquete es demasiado grande.");
        var buffer = new byte[256 * 1024];
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El paquete tiene rutas no permitidas.");
            // Entries ending in a slash are folders and carry no data.
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
            {
                Directory.CreateDirectory(path);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var src = entry.Open();
            using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length);
            int n;
            while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                dst.Write(buffer, 0, n);
                done += n;
                // Reports progress after each chunk of up to 256 KiB as a percentage of the total.
                // For example, 64 MiB done of 256 MiB gives 25. The value is -1 when the total is
                // 0.
                progress?.Invoke(total > 0 ? done * 100d / total : -1, "Descomprimiendo…");
            }
        }
    }

    /// <summary>El marcador aparece al principio del instalador y la app lo lee sola.</summary>
    private static bool LooksLikeInno(string file)
    {
        try
        {
            var mark = Encoding.ASCII.GetBytes("Inno Setup");
            using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Reads up to 2 << 20 = 2 MiB, or the whole file if it is smaller. Only the n bytes
            // actually read are searched.
            var head = new byte[(int)Math.Min(s.Length, 2 << 20)];
            int n = s.Read(head, 0, head.Length);
            // A plain byte-by-byte search. The loop stops at n minus the marker length, so head[i
            // + j] stays in range.
            for (int i = 0; i <= n - mark.Length; i++)
            {
                int j = 0;
                while (j < mark.Length && head[i + j] == mark[j]) j++;
                if (j == mark.Length) return true;
            }
        }
        catch { /* Se asume lo de siempre: abrirlo normal. */ }
        return false;
    }

    private static string SafeName(string name)
    {
        var b = new StringBuilder();
        // Characters invalid in a file name, and every dot, become spaces. For example, "Star
        // Quest: II" becomes "Star Quest  II". An empty result falls back to "Juego".
        foreach (var c in name) b.Append(Path.GetInvalidFileNameChars().Contains(c) || c == '.' ? ' ' : c);
        var s = b.ToString().Trim();
        return s.Length > 0 ? s : "Juego";
    }

    /// <summary>
    /// Desinstala un juego. Solo los juegos guardados por esta app se borran
    /// directamente; los que trae el instalador completo se entregan a su propio
    /// desinstalador, que es como se sacan limpios.
    /// </summary>
    public async Task UninstallAsync(GameState state)
    {
        var installed = state.Installed ?? throw new InvalidOperationException("El juego no está instalado.");
        // Refuses to uninstall while the game is running, whether it was launched here or found by
        // process name.
        if (IsRunning(state))
            throw new InvalidOperationException("Cerrá el juego antes de desinstalarlo.");

        if (installed.Managed)
        {
            // A managed folder is deleted only when it lies inside a library folder (the
            // comparison includes the trailing separator) and still contains the manifest.
            var under = _settings.AllLibraryFolders().Any(root =>
                installed.Directory.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
            if (!under || !File.Exists(Path.Combine(installed.Directory, ManifestName)))
                throw new InvalidOperationException("Esa carpeta no es de la biblioteca de Dordetix Games.");
            await Task.Run(() => Directory.Delete(installed.Directory, recursive: true)).ConfigureAwait(false);
            return;
        }

        // Lo que trae el programa completo: sale por su desinstalador.
        var exe = ExePath(installed.UninstallCommand);
        // The executable in the stored uninstall command must exist; otherwise the user is sent to
        // the system's app settings.
        if (exe.Length == 0 || !File.Exists(exe))
            throw new InvalidOperationException("Este juego no trae desinstalador. Quitalo desde «Aplicaciones» de Windows.");
        var args = installed.UninstallCommand.Trim();
        args = args.StartsWith("\"") ? args.Substring(Math.Min(args.Length, exe.Length + 2)) : args.Substring(Math.Min(args.Length, exe.Length));
        using var p = Process.Start(new ProcessStartInfo(exe, args.Trim()) { UseShellExecute = true });
        // If the shell returns no process, the method returns at once without waiting.
        if (p is null) return;
        // Waits on a thread-pool thread for up to 900000 ms, which is 15 minutes. A timeout
        // returns without an error.
        await Task.Run(() => p.WaitForExit(900000)).ConfigureAwait(false);
    }

    /// <summary>
    /// Comprueba huellas. No hace falta firma: COMPARAR contra el catálogo es lo
    /// que garantiza que el juego no cambió entre el anuncio y la instalación.
    /// </summary>
    public async Task<string> VerifyAsync(GameState state, CancellationToken ct = default)
    {
        var installed = state.Installed ?? throw new InvalidOperationException("El juego no está instalado.");
        var native = state.Game.NativeWindows;
        // Without a native Windows record there are no hashes to compare, so only the executable's
        // presence is reported.
        if (native is null)
            return File.Exists(installed.Executable)
                ? "El ejecutable está en su lugar. Este juego no publica huellas para comparar."
                : "Falta el ejecutable. Conviene reinstalar.";

        var exeHash = await HashAsync(installed.Executable, ct).ConfigureAwait(false);
        var asar = Path.Combine(installed.Directory, "resources", "app.asar");
        // A missing archive hashes as "", which can match only records that publish no archive
        // hash.
        var asarHash = File.Exists(asar) ? await HashAsync(asar, ct).ConfigureAwait(false) : "";
        // Checks the current record first, then the previous ones. A record matches when the
        // executable hash is equal and the archive hash is equal or not published; the first match
        // supplies the version reported.
        var match = new[] { native }.Concat(native.Previous)
            .FirstOrDefault(r => r.ExecutableSha256 == exeHash
                && (r.AsarSha256.Length == 0 || r.AsarSha256 == asarHash));
        return match is not null
            ? "Instalación verificada: coincide con la versión " + match.Version + " publicada."
            : "Los archivos no coinciden con ninguna versión publicada. Conviene reparar la instalación.";
    }

    /// <summary>En un hilo: hashear pesa y congelaría la interfaz.</summary>
    public static Task<string> HashAsync(string file, CancellationToken ct, Action<long>? onBytes = null) =>
        Task.Run(() =>
        {
            // Hashes the file in 1 MiB blocks and reports the running byte count after each block.
            // Cancellation is checked once per block, and the empty final block completes the
            // hash.
            using var sha = SHA256.Create();
            using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            var buffer = new byte[1 << 20];
            int n;
            long seen = 0;
            while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, n, null, 0);
                seen += n;
                onBytes?.Invoke(seen);
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            return Text.Hex(sha.Hash!);
        }, ct);
}
