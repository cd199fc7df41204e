using System.Text;

namespace Dordetix;

/// <summary>Las preferencias de la persona, guardadas como JSON.</summary>
public sealed class Settings
{
    public string? LastGame { get; set; }
    public bool CloseToTray { get; set; } = true;
    public WindowSettings Window { get; set; } = new();
    public OverlaySettings Overlay { get; set; } = new();
    public VoiceSettings Voice { get; set; } = new();
    /// <summary>Las carpetas de juegos; las instalaciones nuevas van a la última.</summary>
    public List<string> LibraryFolders { get; set; } = new();

    public List<string> AllLibraryFolders()
    {
        var all = LibraryFolders.Where(f => !string.IsNullOrWhiteSpace(f)).Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return all.Count > 0 ? all : new List<string> { AppPaths.GamesDir };
    }

    /// <summary>Un archivo que falta o no se puede leer da los ajustes de fábrica.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return Json.Read<Settings>(File.ReadAllText(AppPaths.SettingsFile, Encoding.UTF8)) ?? new Settings();
        }
        catch (Exception e) { Log.Warn("Ajustes: " + e.Message); }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppPaths.ConfigDir);
        File.WriteAllText(AppPaths.SettingsFile, Json.Write(this, true), new UTF8Encoding(false));
    }
}

public sealed class WindowSettings
{
    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 800;
    public double? Left { get; set; }
    public double? Top { get; set; }
    public bool Maximized { get; set; }
    public bool SocialOpen { get; set; } = true;
}

/// <summary>La tira de la llamada sobre el juego.</summary>
public sealed class OverlaySettings
{
    public bool Enabled { get; set; } = true;
    public double Opacity { get; set; } = 0.9;
    public bool OnlySpeakers { get; set; }
    public double? X { get; set; }
    public double? Y { get; set; }
    public string ToggleHotkey { get; set; } = "Ctrl+Shift+F8";
    public string MuteHotkey { get; set; } = "Ctrl+Shift+M";
}

public sealed class VoiceSettings
{
    /// <summary>"voz" transmite al detectar la voz; "pulsar" mientras se mantiene la tecla.</summary>
    public string Mode { get; set; } = "voz";
    /// <summary>Código de tecla virtual de Windows; 0 sin tecla.</summary>
    public int PushToTalkKey { get; set; }
    /// <summary>Volumen por jugador (id), de 0 a 2.</summary>
    public Dictionary<string, double> PeerVolumes { get; set; } = new();
}
