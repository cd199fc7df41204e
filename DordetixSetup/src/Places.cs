/*
 * Holds the fixed file and registry names and resolves where the installer reads and writes. With
 * an empty test root it uses the user's real local app data, Start menu, desktop and roaming
 * folders. With a test root, every folder goes under that root and every user registry path is
 * rewritten under a per-test prefix in HKCU. OpenUser, CreateUser and DeleteUser all pass paths
 * through User, so callers never build that prefix themselves.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dordetix.Setup
{
    /* En modo prueba todo cae dentro de una carpeta propia y el registro hace un
       desvío completo: no se toca nada del PC y la prueba se puede repetir sin cuidado. */
    sealed class Places
    {
        /// <summary>
        /// True only when a non-blank test root was given; Installer also tags its log lines with
        /// it.
        /// </summary>
        public readonly bool Test;
        public readonly string TestRoot = "";
        readonly string _prefix = "";

        public const string AppFolder = "LorvaZo Launcher";
        public const string ExeName = "LorvaZo.exe";
        public const string UninstallerName = "Desinstalar.exe";
        public const string ShortcutName = "LorvaZo.lnk";
        public const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string UninstallKey = UninstallRoot + @"\LorvaZo.Launcher";
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string RunValue = "LorvaZo";
        public const string ProtocolKey = @"Software\Classes\lorvazo";

        public readonly string DefaultInstallDir;
        public readonly string StartMenuDir;
        public readonly string DesktopDir;
        public readonly string RoamingData;
        public readonly string LocalData;

        public Places(string testRoot)
        {
            if (string.IsNullOrWhiteSpace(testRoot))
            {
                var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // For example, this gives "%LOCALAPPDATA%\Programs\LorvaZo Launcher". The data
                // folders reuse RunValue as their folder name.
                DefaultInstallDir = System.IO.Path.Combine(localApp, "Programs", AppFolder);
                StartMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                DesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                RoamingData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValue);
                LocalData = System.IO.Path.Combine(localApp, RunValue);
                return;
            }

            Test = true;
            TestRoot = System.IO.Path.GetFullPath(testRoot).TrimEnd('\\');

            DefaultInstallDir = System.IO.Path.Combine(TestRoot, "Programs", AppFolder);
            StartMenuDir = System.IO.Path.Combine(TestRoot, "Menu Inicio");
            DesktopDir = System.IO.Path.Combine(TestRoot, "Escritorio");
            RoamingData = System.IO.Path.Combine(TestRoot, "Roaming", RunValue);
            LocalData = System.IO.Path.Combine(TestRoot, "Local", RunValue);
            _prefix = @"Software\LorvaZo.Pruebas\" + System.IO.Path.GetFileName(TestRoot) + @"\";
        }

        /* En modo prueba, las claves del usuario quedan bajo el prefijo propio. */

        string User(string path)
        {
            if (!Test)
                return path;

            // For example, in test mode UninstallKey becomes the prefix plus
            // "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\LorvaZo.Launcher".
            return _prefix + @"HKCU\" + path;
        }

        public RegistryKey OpenUser(string path, bool write = false)
        {
            // OpenSubKey returns null for a missing key, which is why callers use the
            // null-conditional operator on the result.
            return Registry.CurrentUser.OpenSubKey(User(path), write);
        }

        public RegistryKey CreateUser(string path)
        {
            // Opens the key writable, creating any missing parts of the path.
            return Registry.CurrentUser.CreateSubKey(User(path));
        }

        public void DeleteUser(string path)
        {
            try
            {
                // The false argument means a missing key is not an error; any other failure is
                // logged instead of thrown.
                Registry.CurrentUser.DeleteSubKeyTree(User(path), false);
            }
            catch (Exception ex)
            {
                Log.Write("No se pudo borrar del registro " + path + ": " + ex.Message);
            }
        }

        /* Las entradas pueden vivir por usuario (HKCU) o para toda la máquina (HKLM).
           De la máquina se miran las vistas de 64 y de 32 bits. */
        public List<KeyValuePair<RegistryKey, bool>> UninstallRoots()
        {
            // Each pair is an open key the caller must dispose, with true marking a machine-wide
            // root. Roots that are missing or fail to open are left out.
            var roots = new List<KeyValuePair<RegistryKey, bool>>();

            void Add(Func<RegistryKey> open, bool machine)
            {
                try
                {
                    var key = open();

                    if (key != null)
                        roots.Add(new KeyValuePair<RegistryKey, bool>(key, machine));
                }
                catch (Exception ex)
                {
                    Log.Write("Registro: " + ex.Message);
                }
            }

            Add(() => OpenUser(UninstallRoot), false);

            if (Test)
            {
                // In test mode the machine hive is imitated by an HKLM branch under the same
                // per-test prefix.
                Add(() => Registry.CurrentUser.OpenSubKey(_prefix + @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall"), true);
            }
            else
            {
                // Both registry views are opened so that 64-bit and 32-bit machine-wide uninstall
                // entries are both found.
                Add(() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(UninstallRoot), true);
                Add(() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(UninstallRoot), true);
            }

            return roots;
        }
    }
}
