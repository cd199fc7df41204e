namespace Dordetix.Setup
{
    /* Lo que se eligió para esta instalación: sale de los argumentos y de la ventana. */
    sealed class Options
    {
        public string InstallDir;
        public bool Update;
        public bool Launch;
        // A field, so Program can hand it to int.TryParse as an out argument.
        public int WaitPid;
        public bool DesktopShortcut;
        public bool Autostart;
        public bool RemoveOld;
    }

    /* La instalación de LorvaZo 2.x que ya hay en el equipo. */
    sealed class Existing
    {
        public string Dir;
        public string Version;
    }

    /* Un launcher 1.1.x anotado en el registro, con la orden que lo desinstala. */
    sealed class OldLauncher
    {
        public string Name;
        public string Version;
        public string Command;
        public string Dir;
        // The subkey name under the uninstall root; with PerMachine it tells the entry apart.
        public string KeyName;
        public bool PerMachine;
    }

    /* Cómo terminó una instalación. */
    sealed class Outcome
    {
        public string Dir;
        public bool OldLeft;
    }
}
