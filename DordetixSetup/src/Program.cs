/*
 * Reads slash- or dash-prefixed command-line switches and routes to an uninstall, a diagnostic
 * report, a silent install or a WPF setup window. An uninstall started without a /desde value
 * copies the running executable to the temp folder and relaunches that copy with /desde set to the
 * install folder; the copy then removes that folder and schedules its own deletion. Main assigns
 * Args once, and Arg and Flag read it from then on. Any exception escaping Run is logged, shown
 * unless silent, and becomes exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Dordetix.Setup
{
    static class Program
    {
        /// <summary>
        /// Starts empty, so Arg returns null and Flag returns false until Main assigns the real
        /// arguments.
        /// </summary>
        public static string[] Args = new string[0];
        public static bool Capturing;

        /// <summary>
        /// Returns the value of the first argument shaped like name=value, matched
        /// case-insensitively, with surrounding quotes removed; for example /destino="C:\X" with
        /// name "destino" yields C:\X. Returns null when nothing matches.
        /// </summary>
        public static string Arg(string name)
        {
            foreach (var a in Args)
            {
                // TrimStart removes every leading '/' and '-', so "/x", "-x" and "--x" are treated
                // alike.
                var t = a.TrimStart('/', '-');
                if (t.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return t.Substring(name.Length + 1).Trim('"');
            }
            return null;
        }

        /// <summary>
        /// True only when a whole argument equals the name after prefix stripping, so
        /// "/silencioso=1" does not count as the flag.
        /// </summary>
        public static bool Flag(string name)
            => Args.Any(a => string.Equals(a.TrimStart('/', '-'), name, StringComparison.OrdinalIgnoreCase));

        [STAThread]
        static int Main(string[] args)
        {
            Args = args;
            Log.Write("---- Instalador " + Installer.Version + (args.Length > 0 ? "  " + string.Join(" ", args) : ""));

            try { return Run(); }
            catch (Exception e)
            {
                Log.Write("ERROR: " + e);
                // In silent mode the error is only logged, and the returned 1 is the only signal.
                if (!Flag("silencioso"))
                    MessageBox.Show(Installer.Explain(e) + "\n\nDetalle: " + Log.Location,
                        "LorvaZo", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return 1;
            }
        }

        static int Run()
        {
            // An explicit /prueba value wins over the environment variable, and null from both is
            // passed on to Places.
            var places = new Places(Arg("prueba") ?? Environment.GetEnvironmentVariable("DORDETIX_SETUP_PRUEBA"));
            bool silent = Flag("silencioso");
            bool uninstall = Flag("desinstalar");
            string desde = Arg("desde");

            // First stage of an uninstall: find the folder to remove, then hand the work to a
            // temporary copy of this executable.
            if (uninstall && desde == null)
            {
                string self = Installer.SelfPath;
                string ownDir = Path.GetDirectoryName(self);
                // Prefer the folder this executable runs from when it holds LorvaZo.exe;
                // otherwise fall back to whatever installation is found, and report nothing to
                // remove when neither exists.
                string dir = File.Exists(Path.Combine(ownDir, Places.ExeName))
                    ? ownDir : Installer.FindExisting(places)?.Dir;
                if (dir == null)
                {
                    Log.Write("No hay ninguna instalación para quitar.");
                    if (!silent) MessageBox.Show("LorvaZo no está instalado en este equipo.",
                        "LorvaZo", MessageBoxButton.OK, MessageBoxImage.Information);
                    return 0;
                }

                // El programa no puede borrar su propia carpeta: se copia a temporal y se relanza
                var tmp = Path.Combine(Path.GetTempPath(),
                    "LorvaZo-Desinstalar-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(self, tmp, true);
                // Every original argument is requoted and /desde is appended, so the relaunched
                // copy takes the second uninstall branch instead of copying itself again.
                string args = string.Join(" ", Args.Select(a => "\"" + a + "\"")) + " \"/desde=" + dir + "\"";
                // This process returns at once without waiting for the copy.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp, args) { UseShellExecute = false });
                return 0;
            }

            if (uninstall)
            {
                int code;
                if (silent)
                {
                    Installer.Uninstall(places, desde, Flag("borrar-datos"), (_, __) => { });
                    // A silent uninstall reports its result by checking the folder afterwards: 1
                    // if desde still exists, otherwise 0.
                    code = Directory.Exists(desde) ? 1 : 0;
                }
                else
                {
                    code = ShowWindow(places, new Options(), true, desde);
                }
                // Runs after both uninstall paths; RemoveSelfLater does nothing unless this
                // executable lives under the temp folder.
                RemoveSelfLater();
                return code;
            }

            // Lo que ya hay instalado manda: la carpeta y la versión se respetan
            var existing = Installer.FindExisting(places);
            var old = Installer.FindOld(places);

            // The folder is chosen in this order: /destino, then the existing installation's
            // folder, then the default.
            var options = new Options
            {
                InstallDir = Arg("destino") != null ? Installer.NormalizeChoice(Arg("destino"))
                           : (existing?.Dir ?? places.DefaultInstallDir),
                Update = Flag("actualizar"),
                Launch = !Flag("sin-abrir"),
            };
            // A missing or non-numeric /esperar leaves WaitPid at 0, because TryParse writes 0
            // when it fails.
            int.TryParse(Arg("esperar") ?? "", out options.WaitPid);

            // Lo que ya está hecho se conserva y se puede cambiar en la ventana
            if (existing != null)
            {
                // Presets the shortcut and autostart options from the current desktop file and Run
                // registry value, so the window shows what is already set up.
                options.DesktopShortcut = File.Exists(Path.Combine(places.DesktopDir, Places.ShortcutName));
                try
                {
                    using (var r = places.OpenUser(Places.RunKey, false))
                        options.Autostart = r?.GetValue(Places.RunValue) is string;
                }
                catch { }
            }
            // RemoveOld is only set for updates and silent runs: always true in test mode,
            // otherwise only with /quitar-anterior.
            if (options.Update || silent)
                options.RemoveOld = places.Test || Flag("quitar-anterior");

            // Diagnóstico para probar en una máquina limpia
            string diag = Arg("diagnostico");
            // Writes the report to the path given by /diagnostico and exits without installing.
            // Size is divided by 1048576 bytes per MB, so 52428800 bytes prints "50.0 MB".
            if (diag != null)
            {
                var lines = new System.Collections.Generic.List<string>
                {
                    "Instalador " + Installer.Version + (places.Test ? " (modo prueba)" : ""),
                    "Carpeta de instalación: " + options.InstallDir,
                    "Ocupa instalado: " + (Installer.PayloadSize() / 1048576.0).ToString("0.0") + " MB",
                    "Con permisos de administrador: " + (Installer.IsElevated ? "sí" : "no (no hacen falta)"),
                    "LorvaZo 2.x ya instalado: " + (existing != null ? existing.Version + " en " + existing.Dir : "no"),
                };
                if (old.Count == 0)
                    lines.Add("Launcher 1.1.x: no hay");
                foreach (var o in old)
                    lines.Add("Launcher 1.1.x: " + o.Name
                        + (o.PerMachine ? ", instalado para todos los usuarios (quitarlo pide permiso de administrador)" : ", instalado para este usuario")
                        + ". Se quita con: " + o.Command);
                File.WriteAllLines(diag, lines);
                return 0;
            }

            if (silent)
            {
                // A silent run over an existing installation is always treated as an update.
                if (existing != null) options.Update = true;
                var outcome = Installer.Install(places, options, (_, __) => { });
                if (Flag("abrir"))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(outcome.Dir, Places.ExeName)) { UseShellExecute = true });
                return 0;
            }

            // The callback passes the installations found above to the window before ShowStart
            // runs.
            return ShowWindow(places, options, false, "", w =>
            {
                w.Existing = existing;
                w.Old = old;
            });
        }

        static int ShowWindow(Places places, Options options, bool uninstall, string uninstallDir,
            Action<SetupWindow> prepare = null)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Exceptions raised inside the window are logged and marked handled, so the
            // application keeps running.
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log.Write("ERROR en la ventana: " + e.Exception);
                e.Handled = true;
            };

            // The theme is merged before the window is constructed, so its resources resolve when
            // the window loads.
            using (var res = typeof(Program).Assembly.GetManifestResourceStream("Theme.xaml"))
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(res));

            string capture = Arg("capturar");
            // Set before SetupWindow is constructed, so the window code can read it.
            Capturing = capture != null;
            var window = new SetupWindow(places, options, uninstall, uninstallDir);
            prepare?.Invoke(window);
            window.ShowStart();

            if (Capturing)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Capture mode places the window far off-screen, keeps it off the taskbar and does
                // not activate it.
                window.Left = -30000; window.Top = 0;
                window.ShowInTaskbar = false;
                window.ShowActivated = false;
                window.Loaded += async (s, e) =>
                {
                    // A capture failure sets exit code 1 and closes the window, which ends the
                    // application.
                    try { await window.CaptureAsync(capture); }
                    catch (Exception err)
                    {
                        Log.Write("ERROR en las capturas: " + err);
                        window.ExitCode = 1;
                        window.Close();
                    }
                };
            }
            else if (options.Update && !uninstall)
            {
                // Actualizar sin preguntar
                window.Loaded += (s, e) => window.StartInstall();
            }

            app.Run(window);
            // Read after app.Run returns, which happens once the main window closes.
            return window.ExitCode;
        }

        /// <summary>Tras desinstalar desde la copia temporal, la copia se borra a sí misma.</summary>
        static void RemoveSelfLater()
        {
            try
            {
                string self = Installer.SelfPath;
                // Only a copy under the temp folder deletes itself; a run from the install folder
                // leaves its executable in place.
                if (!self.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return;
                // The four pings delay the delete by about three seconds, so this process can exit
                // and release its file before del runs.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    "/c ping -n 4 127.0.0.1 >nul & del /q \"" + self + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
            }
            catch { }
        }
    }
}
