/*
 * Installs and uninstalls the app for the current user. Install closes any running copy and
 * removes older launcher versions found in the uninstall registry. It then unpacks the zip
 * embedded in this assembly into a side folder, swaps that folder into place, writes the
 * uninstall, protocol and autostart registry entries, and creates shortcuts. Uninstall undoes
 * these steps, but touches shortcuts and registry values only when they point inside the install
 * folder. Registry keys and the shortcut and data folders come from a Places instance, and
 * progress goes out through a callback as a fraction from 0 to 1 plus a label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Dordetix.Setup
{
    /* La app comprimida viaja dentro del propio instalador y se descomprime a disco,
       con el progreso a la vista. */
    static class Installer
    {
        /// <summary>
        /// Reads the assembly's informational version attribute and falls back to the fixed string
        /// when the attribute is absent; the result is logged and written as DisplayVersion by
        /// Register.
        /// </summary>
        public static string Version
        {
            get
            {
                var info = typeof(Installer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

                return info?.InformationalVersion ?? "2.0.0";
            }
        }

        // El propio instalador: se copia junto a la app y hace de desinstalador.
        public static string SelfPath
        {
            // Path of the running executable's main module; Install copies this file into the new
            // folder as UninstallerName, which is what the registered uninstall strings launch.
            get { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it. A missing resource throws
        /// InvalidOperationException, whose message Explain shows to the user unchanged.
        /// </summary>
        static Stream Payload()
        {
            return typeof(Installer).Assembly.GetManifestResourceStream("app.zip")
                ?? throw new InvalidOperationException("A este instalador le falta la app. Bajalo de nuevo.");
        }

        /* Peso descomprimido de la app: sirve para el tope de la barra. */
        public static long PayloadSize()
        {
            // Sums the uncompressed Length of every entry. A missing resource or unreadable zip
            // yields 0 instead of an exception, so callers must accept 0 as a bar maximum.
            try
            {
                using (var payload = Payload())
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                    return zip.Entries.Sum(e => e.Length);
            }
            catch
            {
                return 0;
            }
        }

        // Si el instalador corre con permisos de administrador.
        public static bool IsElevated
        {
            get
            {
                // Any failure while querying the identity counts as not elevated, which makes
                // RemoveOld ask Windows for permission.
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs work on a new dedicated thread and relays its result or exception through a
        /// TaskCompletionSource. Because the thread is a background thread, it does not keep the
        /// process alive at exit.
        /// </summary>
        public static Task<T> RunAsync<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    done.SetResult(work());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }) { IsBackground = true, Name = "Instalador" };
            // The apartment state must be set before Start; setting it after the thread has
            // started throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return done.Task;
        }

        /* ---- lo que trae este equipo ---- */

        public static Existing FindExisting(Places p)
        {
            // An installation is reported only when InstallLocation is set and the exe actually
            // exists there, so a leftover key with a deleted folder returns null. Any registry
            // error also returns null. For example, "C:\X\LorvaZo Launcher\" becomes Dir
            // "C:\X\LorvaZo Launcher", and a missing DisplayVersion becomes an empty Version.
            try
            {
                using (var key = p.OpenUser(Places.UninstallKey))
                {
                    var dir = key?.GetValue("InstallLocation") as string;

                    if (string.IsNullOrWhiteSpace(dir) || !File.Exists(Path.Combine(dir, Places.ExeName)))
                        return null;

                    return new Existing
                    {
                        Dir = dir.TrimEnd('\\'),
                        Version = key.GetValue("DisplayVersion") as string ?? ""
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scans each uninstall root for entries whose name starts with "LorvaZo" and whose
        /// uninstall string contains "Uninstall LorvaZo.exe". This installer's own entry points at
        /// Desinstalar.exe, so that filter skips it. An error in one root is logged and the other
        /// roots are still scanned.
        /// </summary>
        public static List<OldLauncher> FindOld(Places p)
        {
            var found = new List<OldLauncher>();
            var roots = p.UninstallRoots();

            foreach (var root in roots)
            {
                try
                {
                    foreach (var sub in root.Key.GetSubKeyNames())
                    {
                        using (var key = root.Key.OpenSubKey(sub))
                        {
                            var name = key?.GetValue("DisplayName") as string ?? "";
                            var cmd = key?.GetValue("UninstallString") as string ?? "";

                            if (!name.StartsWith("LorvaZo", StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (cmd.IndexOf("Uninstall LorvaZo.exe", StringComparison.OrdinalIgnoreCase) < 0)
                                continue;

                            var quiet = key.GetValue("QuietUninstallString") as string;
                            // A quiet uninstall string is preferred; otherwise " /S" is appended
                            // to the regular one.
                            var command = !string.IsNullOrWhiteSpace(quiet) ? quiet : cmd + " /S";

                            // Entries with the same command, such as one entry reached through
                            // both the 64-bit and 32-bit machine views, are kept only once.
                            if (found.Any(o => string.Equals(o.Command, command, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            // Dir is the folder of the uninstaller executable; RemoveOld later
                            // looks for processes running from there.
                            SplitCommand(command, out var exe, out _);

                            found.Add(new OldLauncher
                            {
                                Name = name,
                                Version = key.GetValue("DisplayVersion") as string ?? "",
                                Command = command,
                                Dir = Path.GetDirectoryName(exe) ?? "",
                                KeyName = sub,
                                PerMachine = root.Value
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Buscando la versión anterior: " + ex.Message);
                }
                finally
                {
                    // Each root key is disposed here, even after an exception, because the list
                    // from UninstallRoots is not used again.
                    root.Key.Dispose();
                }
            }

            return found;
        }

        // La orden viene de Windows tal cual quedó anotada: a veces entre comillas y a veces
        // con los argumentos atados al ejecutable.
        public static void SplitCommand(string command, out string exe, out string args)
        {
            command = command.Trim();

            // Quoted form: exe is the text between the first pair of quotes. For example, "\"C:\A
            // b\Uninstall LorvaZo.exe\" /S" gives exe C:\A b\Uninstall LorvaZo.exe and args "/S".
            // Without a closing quote, the whole string with its quotes trimmed is the exe and
            // args is empty.
            if (command.StartsWith("\""))
            {
                var end = command.IndexOf('"', 1);

                exe = end > 0 ? command.Substring(1, end - 1) : command.Trim('"');
                args = end > 0 ? command.Substring(end + 1).Trim() : "";

                return;
            }

            // Unquoted form: the split falls after the first ".exe " match. Because the search
            // includes the trailing space, spaces earlier in the folder name stay in the path. For
            // example, "C:\A b\Uninstall LorvaZo.exe /S" gives exe "C:\A b\Uninstall LorvaZo.exe"
            // and args "/S".
            var ext = command.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);

            if (ext > 0)
            {
                exe = command.Substring(0, ext + 4);
                args = command.Substring(ext + 4).Trim();

                return;
            }

            // With no ".exe " after the first character, the whole command is treated as the
            // executable and there are no arguments.
            exe = command;
            args = "";
        }

        /* La carpeta que elige la persona es la carpeta contenedora: ahí adentro queda
           la subcarpeta de la app, así no se mezclan los archivos con los de otros programas.
           Elegir dentro de la propia app sigue funcionando: no se anida nada de más. */
        public static string NormalizeChoice(string picked)
        {
            // GetFullPath resolves relative input. For example, "D:\Juegos" becomes
            // "D:\Juegos\LorvaZo Launcher", while "D:\Juegos\LorvaZo Launcher" is returned as is.
            picked = Path.GetFullPath(picked).TrimEnd('\\');

            // A bare drive like "C:" turns into "C:\" so that Combine below gives "C:\LorvaZo
            // Launcher" and not a drive-relative path.
            if (picked.Length <= 3)
                picked = Path.GetPathRoot(picked + "\\") ?? picked;

            // A folder counts as the app folder itself either by its name or by already holding
            // LorvaZo.exe, whatever it is called.
            var sameFolder = string.Equals(Path.GetFileName(picked), Places.AppFolder, StringComparison.OrdinalIgnoreCase) ||
                             File.Exists(Path.Combine(picked, Places.ExeName));

            return sameFolder ? picked : Path.Combine(picked, Places.AppFolder);
        }

        /* ---- instalar ---- */

        public static Outcome Install(Places p, Options o, Action<double, string> report)
        {
            // Trimming the trailing backslash lets the staging and backup names be formed by
            // appending a suffix. For example, "C:\X\LorvaZo Launcher" gives "C:\X\LorvaZo
            // Launcher.nuevo".
            var dir = Path.GetFullPath(o.InstallDir).TrimEnd('\\');
            var outcome = new Outcome { Dir = dir };

            Log.Write("Instalación " + Version + " en " + dir + (o.Update ? " (actualización)" : "") + (p.Test ? " [prueba]" : ""));
            report(0.02, "Preparando");

            /* Si se indicó un proceso anterior, esperar a que termine
               y suelte la carpeta. */
            if (o.WaitPid > 0)
            {
                try
                {
                    // Waits at most 20 seconds. A process that has already exited makes
                    // GetProcessById throw, which is ignored.
                    using (var proc = Process.GetProcessById(o.WaitPid))
                        proc.WaitForExit(20000);
                }
                catch
                {
                }
            }

            // Closing the app must come before the swap, because files still held by a running
            // copy would make Directory.Move fail.
            CloseApp(dir);

            foreach (var old in FindOld(p))
            {
                // Machine-wide old versions are removed only when the RemoveOld option is set;
                // otherwise they stay and OldLeft tells the caller.
                if (old.PerMachine && !o.RemoveOld)
                {
                    outcome.OldLeft = true;
                    Log.Write("Se deja la versión anterior (" + old.Name + ").");
                    continue;
                }

                report(0.06, "Quitando la versión " + (old.Version.Length > 0 ? old.Version : "anterior"));

                // A failed removal (permission refused, missing uninstaller, or an entry that
                // stays) is recorded but does not stop the install.
                if (!RemoveOld(p, old))
                    outcome.OldLeft = true;
            }

            /* Trabajamos sobre una carpeta aparte: si se corta a la mitad, la instalación
               que ya funcionaba no se toca. */
            report(0.12, "Copiando archivos");

            var staging = dir + ".nuevo";
            // A staging folder left by an earlier interrupted run is cleared before a fresh one is
            // created.
            DeleteDirectory(staging, 4);
            Directory.CreateDirectory(staging);

            try
            {
                // Maps extraction progress from 0–1 onto 0.12–0.82 of the overall bar; for
                // example, half extracted reports 0.12 + 0.5 × 0.7 = 0.47.
                Extract(staging, v => report(0.12 + v * 0.7, "Copiando archivos"));

                // The copied installer becomes the uninstaller that the registry entries written
                // by Register point at, overwriting any previous copy.
                File.Copy(SelfPath, Path.Combine(staging, Places.UninstallerName), true);

                report(0.84, "Acomodando la instalación");
                Swap(staging, dir);
            }
            catch
            {
                // On any failure the staging folder is removed and the exception is passed on, so
                // registration and shortcuts never run for an incomplete install.
                DeleteDirectory(staging, 4);
                throw;
            }

            report(0.9, "Registrando en Windows");
            // Register has no guard of its own, so a registry failure here propagates to the
            // caller after the files are already in place.
            Register(p, o, dir);

            report(0.96, "Creando los accesos directos");
            Shortcuts(p, o, dir);

            Native.NotifyShell();
            report(1, "Listo");

            Log.Write("Instalación terminada." + (outcome.OldLeft ? " La versión anterior quedó instalada." : ""));

            return outcome;
        }

        /* El nombre del proceso no alcanza: se mira desde dónde está corriendo. */
        static List<Process> RunningIn(string dir, string processName)
        {
            // Matches by the main module path, not just the name. The trailing backslash keeps
            // "C:\X\LorvaZo Launcher2" from matching "C:\X\LorvaZo Launcher". This process is
            // excluded, and processes whose module cannot be read count as not running there. The
            // caller must dispose the returned processes; non-matches are disposed here.
            var list = new List<Process>();
            var self = Process.GetCurrentProcess().Id;

            foreach (var proc in Process.GetProcessesByName(processName))
            {
                var mine = false;

                try
                {
                    mine = proc.Id != self &&
                           (proc.MainModule?.FileName ?? "").StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }

                if (mine)
                    list.Add(proc);
                else
                    proc.Dispose();
            }

            return list;
        }

        static bool AnyRunning(string dir, string processName)
        {
            // Only the count is needed, so every returned process is disposed at once.
            var list = RunningIn(dir, processName);
            foreach (var proc in list) proc.Dispose();
            return list.Count > 0;
        }

        /* Le pide a la app que cierre sola; lo que siga vivo al cabo de un rato se baja.
           El motivo queda anotado: ahí se ve quién cerró qué. */
        public static void CloseApp(string dir)
        {
            // Returns immediately when the exe is missing or nothing runs from dir. Otherwise it
            // runs the exe with --salir and waits up to 5 s for that call, polls every 250 ms for
            // up to 8 s, and then kills anything left, waiting up to 5 s for each. Kill failures
            // are ignored; Swap's retries then meet any locked files.
            var exe = Path.Combine(dir, Places.ExeName);

            if (!File.Exists(exe) || !AnyRunning(dir, "LorvaZo"))
                return;

            Log.Write("La app está abierta: se le pide que cierre.");

            try
            {
                var psi = new ProcessStartInfo(exe, "--salir") { UseShellExecute = false, CreateNoWindow = true };

                using (var p = Process.Start(psi))
                    p?.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                Log.Write("No se pudo pedir el cierre: " + ex.Message);
            }

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 8000 && AnyRunning(dir, "LorvaZo"))
                Thread.Sleep(250);

            foreach (var proc in RunningIn(dir, "LorvaZo"))
            {
                try
                {
                    Log.Write("No cerró a tiempo: se cierra el proceso " + proc.Id + ".");
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
                catch
                {
                }

                proc.Dispose();
            }
        }

        static bool StillThere(Places p, OldLauncher old)
        {
            // Rescans the registry and matches both the subkey name and the machine flag, since
            // the same subkey name can exist in the per-user and machine roots.
            return FindOld(p).Any(o => o.KeyName == old.KeyName && o.PerMachine == old.PerMachine);
        }

        /* Se corre el desinstalador de la versión anterior: la señal de que terminó
           es que su entrada deje de estar. */
        static bool RemoveOld(Places p, OldLauncher old)
        {
            try
            {
                // Copies of the old app running from its folder are killed first, without asking
                // them to close.
                foreach (var proc in RunningIn(old.Dir, "LorvaZo"))
                {
                    try
                    {
                        proc.Kill();
                        proc.WaitForExit(4000);
                    }
                    catch
                    {
                    }

                    proc.Dispose();
                }

                SplitCommand(old.Command, out var exe, out var args);

                // If the recorded uninstaller no longer exists, nothing is launched and the old
                // version counts as still installed.
                if (!File.Exists(exe))
                {
                    Log.Write("No está el desinstalador de la versión anterior: " + exe);
                    return false;
                }

                // UseShellExecute is required for the runas verb. The working directory is the
                // temp folder, outside the folder being removed.
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath()
                };

                // Elevation is requested only for machine-wide entries, outside test mode, and
                // when not already elevated.
                if (old.PerMachine && !p.Test && !IsElevated)
                    psi.Verb = "runas";

                Log.Write("Desinstalando " + old.Name + (psi.Verb == "runas" ? " (Windows pide permiso)" : "") + ".");

                // Waits up to 2 minutes for the launched uninstaller. Success is then judged only
                // by its registry entry disappearing, polled every 500 ms for up to 90 s.
                using (var proc = Process.Start(psi))
                    proc?.WaitForExit(120000);

                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 90000 && StillThere(p, old))
                    Thread.Sleep(500);

                var gone = !StillThere(p, old);
                Log.Write(gone ? "La versión anterior se quitó." : "La versión anterior sigue instalada.");

                return gone;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // This error code is the case the code reports as permission not granted, raised
                // when Windows' permission prompt is declined.
                Log.Write("No se dio el permiso para quitar la versión anterior.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Write("No se pudo quitar la versión anterior: " + ex.Message);
                return false;
            }
        }

        /* Se revisa cada entrada: ninguna puede escribir fuera de la carpeta que se eligió. */
        static void Extract(string target, Action<double> report)
        {
            // Before writing, each entry's resolved path must start with the target folder plus a
            // backslash. An entry such as "..\x.dll" resolves outside it and aborts the whole
            // install with the damaged-installer message.
            using (var payload = Payload())
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                // Math.Max keeps the divisor at least 1, so an empty archive cannot divide by
                // zero.
                var total = Math.Max(1, zip.Entries.Sum(e => e.Length));
                long done = 0;
                var buffer = new byte[128 * 1024];
                var root = target.TrimEnd('\\') + "\\";

                foreach (var entry in zip.Entries)
                {
                    var rel = entry.FullName.Replace('/', '\\');
                    var full = Path.GetFullPath(Path.Combine(target, rel));

                    if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("El instalador está dañado. Bajalo de nuevo.");

                    // Names ending in a slash (now a backslash) are folder entries and only create
                    // the folder.
                    if (rel.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(full);
                        continue;
                    }

                    // Parent folders are created here too, because an archive need not list folder
                    // entries before their files.
                    Directory.CreateDirectory(Path.GetDirectoryName(full));

                    using (var src = entry.Open())
                    using (var dst = File.Create(full))
                    {
                        int read;

                        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dst.Write(buffer, 0, read);
                            done += read;
                            // Progress is reported after every 128 KB chunk as bytes written over
                            // the total uncompressed size; for example, 64 MB of 128 MB reports
                            // 0.5. The callback runs on this worker thread.
                            report(done / (double)total);
                        }
                    }

                    try
                    {
                        // Copies the archive's timestamp as local time; a failure only leaves the
                        // extraction time in place.
                        File.SetLastWriteTime(full, entry.LastWriteTime.LocalDateTime);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /* La instalación anterior se aparta y vuelve a su lugar si la nueva
           no puede ocupar el suyo. */
        static void Swap(string staging, string dir)
        {
            // The current installation is moved to a ".anterior" backup, and any backup left from
            // an earlier run is cleared first.
            var previous = dir + ".anterior";
            DeleteDirectory(previous, 4);

            if (Directory.Exists(dir))
            {
                Exception last = null;

                /* Algún archivo puede seguir tomado un momento: se reintenta. */
                for (var i = 0; i < 12; i++)
                {
                    try
                    {
                        Directory.Move(dir, previous);
                        last = null;
                        break;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        last = ex;
                        Thread.Sleep(400);
                    }
                }

                if (last != null)
                    throw new InvalidOperationException("No pudimos reemplazar la versión instalada porque alguno de sus archivos sigue en uso. Cerrá LorvaZo (fijate también junto al reloj) y probá de nuevo.", last);
            }

            try
            {
                // The backup is deleted only after the new folder is in place; until then it is
                // the only copy of the previous installation.
                Directory.Move(staging, dir);
            }
            catch
            {
                // Rollback happens only if the install folder is missing and a backup
                // is there, so a good installation is never overwritten.
                if (!Directory.Exists(dir) && Directory.Exists(previous))
                {
                    try { Directory.Move(previous, dir); }
                    catch { }
                }

                throw;
            }

            DeleteDirectory(previous, 4);
        }

        static void Register(Places p, Options o, string dir)
        {
            var exe = Path.Combine(dir, Places.ExeName);
            var uninstaller = Path.Combine(dir, Places.UninstallerName);

            long size = 0;

            try
            {
                // Size in KB of everything now in the folder; any error while enumerating leaves
                // it at 0.
                size = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
            }
            catch
            {
            }

            // The uninstall entry runs the copied installer with /desinstalar, with /silencioso
            // added for quiet removal. EstimatedSize is capped to fit a DWORD.
            using (var key = p.CreateUser(Places.UninstallKey))
            {
                key.SetValue("DisplayName", "LorvaZo");
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", "LorvaZo");
                key.SetValue("InstallLocation", dir);
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /desinstalar");
                key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /desinstalar /silencioso");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // Registers the lorvazo: URL protocol under the user's Classes key; the open command
            // passes the full URL to the exe as its single argument.
            using (var key = p.CreateUser(Places.ProtocolKey))
            {
                key.SetValue("", "URL:LorvaZo");
                key.SetValue("URL Protocol", "");
            }

            using (var key = p.CreateUser(Places.ProtocolKey + "\\DefaultIcon"))
                key.SetValue("", exe + ",0");

            using (var key = p.CreateUser(Places.ProtocolKey + "\\shell\\open\\command"))
                key.SetValue("", "\"" + exe + "\" \"%1\"");

            using (var run = p.CreateUser(Places.RunKey))
            {
                // On an update, a Run value that is present is rewritten with the new exe path and
                // an absent one stays absent; a fresh install follows the Autostart option.
                // DeleteValue with false does not fail when the value is missing.
                var wasOn = run.GetValue(Places.RunValue) is string;

                /* En una actualización se respeta lo que ya estaba. */
                if (o.Update ? wasOn : o.Autostart)
                    run.SetValue(Places.RunValue, "\"" + exe + "\" --oculto");
                else
                    run.DeleteValue(Places.RunValue, false);
            }
        }

        static void Shortcuts(Places p, Options o, string dir)
        {
            // The Start menu shortcut is always created. The desktop one is refreshed on an update
            // only if it already exists, and otherwise follows the option. Each failure is logged
            // and not thrown.
            var exe = Path.Combine(dir, Places.ExeName);

            try
            {
                Directory.CreateDirectory(p.StartMenuDir);
                ShellLink.Create(Path.Combine(p.StartMenuDir, Places.ShortcutName), exe, dir,
                    "Tus juegos, tus amigos y tu Dordetix ID");
            }
            catch (Exception ex)
            {
                Log.Write("Acceso del menú Inicio: " + ex.Message);
            }

            var lnk = Path.Combine(p.DesktopDir, Places.ShortcutName);

            try
            {
                if (o.Update ? File.Exists(lnk) : o.DesktopShortcut)
                {
                    Directory.CreateDirectory(p.DesktopDir);
                    ShellLink.Create(lnk, exe, dir, "Tus juegos, tus amigos y tu Dordetix ID");
                }
            }
            catch (Exception ex)
            {
                Log.Write("Acceso del escritorio: " + ex.Message);
            }
        }

        /* ---- desinstalar ---- */

        public static void Uninstall(Places p, string dir, bool removeData, Action<double, string> report)
        {
            // Order matters: the app is closed before its files are deleted. Shortcuts and
            // registry values are removed only when they point inside this folder, so ones
            // belonging to another location survive.
            dir = Path.GetFullPath(dir).TrimEnd('\\');

            Log.Write("Desinstalación de " + dir + (removeData ? ", con los ajustes" : "") + (p.Test ? " [prueba]" : ""));
            report(0.05, "Cerrando LorvaZo");
            CloseApp(dir);

            report(0.25, "Quitando los accesos directos");

            foreach (var lnk in new[] { Path.Combine(p.StartMenuDir, Places.ShortcutName), Path.Combine(p.DesktopDir, Places.ShortcutName) })
            {
                try
                {
                    // A shortcut whose target lies outside dir is kept.
                    if (File.Exists(lnk) && Inside(ShellLink.Target(lnk), dir))
                        File.Delete(lnk);
                }
                catch (Exception ex)
                {
                    Log.Write("Acceso directo: " + ex.Message);
                }
            }

            report(0.45, "Quitando el registro en Windows");
            // The app's own uninstall key is deleted without any check; DeleteUser logs failures
            // instead of throwing.
            p.DeleteUser(Places.UninstallKey);

            try
            {
                string command;

                using (var key = p.OpenUser(Places.ProtocolKey + "\\shell\\open\\command"))
                    command = key?.GetValue("") as string ?? "";

                // The protocol key is removed only while its open command still points inside this
                // folder.
                if (command.IndexOf(dir + "\\", StringComparison.OrdinalIgnoreCase) >= 0)
                    p.DeleteUser(Places.ProtocolKey);

                using (var run = p.OpenUser(Places.RunKey, true))
                {
                    var mine = (run?.GetValue(Places.RunValue) as string ?? "")
                                  .IndexOf(dir + "\\", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (mine)
                        run.DeleteValue(Places.RunValue, false);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Registro: " + ex.Message);
            }

            report(0.6, "Borrando los archivos");

            // Deletion needs a path longer than 8 characters that also holds the app exe or the
            // uninstaller. For example, a drive root such as "C:\" trimmed to "C:" is refused.
            // Twenty attempts allow about 7 s of 350 ms pauses.
            if (dir.Length > 8 && (File.Exists(Path.Combine(dir, Places.ExeName)) ||
                                   File.Exists(Path.Combine(dir, Places.UninstallerName))))
            {
                DeleteDirectory(dir, 20);
            }
            else
            {
                Log.Write("La carpeta no parece de LorvaZo: no se borra.");
            }

            // Roaming and local user data are deleted only on request.
            if (removeData)
            {
                report(0.85, "Borrando tus ajustes");
                DeleteDirectory(p.RoamingData, 4);
                DeleteDirectory(p.LocalData, 4);
            }

            Native.NotifyShell();
            report(1, "Listo");

            Log.Write("Desinstalación terminada." + (Directory.Exists(dir) ? " Quedaron archivos en la carpeta." : ""));
        }

        static bool Inside(string file, string dir)
        {
            // Prefix match with a trailing backslash, so a sibling folder whose name merely starts
            // the same does not count as inside.
            return file.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /* Borrado parejo: quita lo que suelta en cada pasada y reintenta lo que sigue. */
        public static void DeleteDirectory(string dir, int attempts = 4)
        {
            // Never throws. A missing folder does nothing; each pass clears attributes, tries a
            // recursive delete, and waits 350 ms on failure. Only the final failure is logged.
            for (var i = 0; i < attempts && Directory.Exists(dir); i++)
            {
                try
                {
                    /* Algún archivo marcado solo-lectura trabaría el borrado de todo. */
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); }
                        catch { }
                    }

                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    if (i == attempts - 1)
                        Log.Write("No se pudo borrar " + dir + ": " + ex.Message);

                    Thread.Sleep(350);
                }
            }
        }

        /* Lo que se le muestra a una persona, sin la jerga con la que Windows responde. */
        public static string Explain(Exception e)
        {
            // Unwraps one level of AggregateException, as task failures arrive wrapped.
            if (e is AggregateException ae && ae.InnerException != null)
                e = ae.InnerException;

            // The installer's own InvalidOperationException messages are already written for
            // people and are shown as is.
            if (e is InvalidOperationException)
                return e.Message;

            if (e is UnauthorizedAccessException)
                return "No tenemos permiso para escribir en esa carpeta. Elegí otra en Opciones y probá de nuevo.";

            // The disk-space check must come before the general IOException branch. The low 16
            // bits of HResult equal to 112 is the case mapped to the out-of-space message.
            if (e is IOException && (e.HResult & 0xFFFF) == 112)
                return "No hay espacio suficiente en el disco. Liberá un poco y probá de nuevo.";

            if (e is IOException)
                return "Windows no nos dejó copiar los archivos. Cerrá LorvaZo si está abierto y probá de nuevo.";

            return "Algo salió mal mientras trabajábamos. Probá de nuevo.";
        }
    }
}
