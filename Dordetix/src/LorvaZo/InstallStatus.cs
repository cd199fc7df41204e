using System.Collections.Generic;

namespace LorvaZo;

/// <summary>Cómo está un juego del catálogo en este equipo.</summary>
public enum InstallStatus
{
	NotAvailable,
	NotInstalled,
	Installed,
	UpdateAvailable,
	WebOnly,
}

/// <summary>Los programas que Windows tiene anotados como instalados.</summary>
public interface IInstalledPrograms
{
	List<UninstallEntry> Read();
}
