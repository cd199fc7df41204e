/*
 * InstalledGame describes a copy found on this machine. GameState pairs a catalog Game with that
 * copy, its InstallStatus, the newest download and whether it is running, and turns them into the
 * texts shown to the user. ManagedManifest is a plain record of installation metadata.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorvaZo;

/// <summary>Un juego instalado en este equipo.</summary>
public sealed class InstalledGame
{
	public string GameId { get; set; } = "";
	public bool Managed { get; set; }
	public string Directory { get; set; } = "";
	public string Executable { get; set; } = "";
	public GameVersion Version { get; set; } = new("");
	public string UninstallCommand { get; set; } = "";
}

/// <summary>Lo que la app dibuja: un juego del catálogo y en qué estado está en este equipo.</summary>
public sealed class GameState
{
	public Game Game { get; set; } = new();
	public InstalledGame? Installed { get; set; }
	public InstallStatus Status { get; set; }
	public GameDownload? Latest { get; set; }
	public bool Running { get; set; }

	/// <summary>
	/// With no Latest download, the native Windows release version is shown instead; with neither,
	/// the text is empty.
	/// </summary>
	public string LatestText => Latest?.GameVersion.Display ?? (Game.NativeWindows is {} n ? new GameVersion(n.Version).Display : "");
	/// <summary>
	/// The Installed and UpdateAvailable branches dereference Installed, so those statuses must
	/// only be set when Installed is filled in. NotInstalled appends the download size only when
	/// Latest exists, and every other status falls through to the no-Windows message.
	/// </summary>
	public string Summary => Status switch
	{
		InstallStatus.Installed => Running ? "Jugando ahora" : "Instalado, versión " + Installed!.Version.Display,
		InstallStatus.UpdateAvailable => "Tenés la " + Installed!.Version.Display + ". Ya salió la " + LatestText + ".",
		InstallStatus.NotInstalled => "Sin instalar. Última versión: " + LatestText + (Latest != null ? ", " + Text.Bytes(Latest.Bytes) : ""),
		InstallStatus.WebOnly => "Se juega en el navegador, con tu Dordetix ID",
		_ => Game.HasAndroid ? "Todavía no tiene versión para Windows. Está para Android." : "Todavía no tiene versión para Windows",
	};
}

internal sealed class ManagedManifest
{
	public string Id { get; set; } = "";
	public string Version { get; set; } = "";
	public string Executable { get; set; } = "";
	public string Filename { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public string InstalledAt { get; set; } = "";
	/// <summary>
	/// Nullable so that a missing revision stays distinct from zero.
	/// </summary>
	public int? Revision { get; set; }
}
