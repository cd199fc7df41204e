namespace Dordetix;

/// <summary>
/// Dónde vive cada cosa. DORDETIX_DATA_DIR cambia la carpeta de datos (y con ella todo lo demás) y
/// DORDETIX_HUB apunta la app a otro hub, como el de pruebas.
/// </summary>
public static class AppPaths
{
    public const string DefaultHub = "https://launcherhub.example";

    static string? _data, _config;

    /// <summary>Caché, registro y descargas: %LOCALAPPDATA%\LorvaZo.</summary>
    public static string DataDir => _data ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvaZo");

    /// <summary>Ajustes y sesión: %APPDATA%\LorvaZo.</summary>
    public static string ConfigDir => _config ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvaZo");

    public static string HubUrl { get; private set; } = DefaultHub;

    /// <summary>El hub es http sobre la propia máquina: el de pruebas.</summary>
    public static bool IsTestHub => Uri.TryCreate(HubUrl, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.IsLoopback;

    public static void Configure()
    {
        var data = Environment.GetEnvironmentVariable("DORDETIX_DATA_DIR");
        _data = string.IsNullOrWhiteSpace(data) ? null : Path.GetFullPath(data);
        _config = _data;
        var hub = Environment.GetEnvironmentVariable("DORDETIX_HUB");
        HubUrl = (string.IsNullOrWhiteSpace(hub) ? DefaultHub : hub.Trim()).TrimEnd('/');
    }

    public static string LogDir => Path.Combine(DataDir, "registro");
    public static string DownloadDir => Folder(Path.Combine(DataDir, "descargas"));
    public static string ImageCacheDir => Folder(Path.Combine(DataDir, "imagenes"));
    public static string CatalogCacheFile => Path.Combine(Folder(DataDir), "catalogo.json");
    public static string SettingsFile => Path.Combine(ConfigDir, "ajustes.json");
    public static string SessionFile => Path.Combine(ConfigDir, "sesion.json");

    /// <summary>Los juegos quedan fuera de las carpetas de datos: borrar los ajustes no los toca.</summary>
    public static string GamesDir => _data is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LorvaZo Juegos")
        : Path.Combine(_data, "juegos");

    static string Folder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
