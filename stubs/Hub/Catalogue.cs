// Stands in for the hub, the product's backend: the catalogue and the files it publishes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dordetix.Hub;

/// <summary>
/// Reads <c>catalog.json</c> (from the data folder, else the one shipped beside the server) and the
/// files under <c>juegos/&lt;id&gt;/</c> and <c>launcher/</c> in the data folder. Sizes and hashes
/// come from the files themselves.
/// </summary>
sealed class Catalogue(string dataDir)
{
    static readonly Regex FileName = new(@"^[A-Za-z0-9._-]{1,120}\.(exe|zip)$");
    static readonly Regex GameId = new("^[a-z0-9-]{2,40}$");
    readonly ConcurrentDictionary<(string, long, DateTime), string> _hashes = new();

    public string DataDir { get; } = dataDir;

    /// <summary>Builds the demo's download when it isn't there: 1 MiB of fixed bytes, the same every time.</summary>
    public void Prepare()
    {
        var dir = Directory.CreateDirectory(Path.Combine(DataDir, "juegos", "demo")).FullName;
        var file = Path.Combine(dir, "demo.exe");
        if (File.Exists(file)) return;
        var bytes = new byte[1 << 20];
        uint x = 2463534242;
        for (int i = 0; i < bytes.Length; i++) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; bytes[i] = (byte)x; }
        bytes[0] = (byte)'M';
        bytes[1] = (byte)'Z';
        File.WriteAllBytes(file, bytes);
    }

    JsonObject Source()
    {
        var file = Path.Combine(DataDir, "catalog.json");
        if (!File.Exists(file)) file = Path.Combine(AppContext.BaseDirectory, "data", "catalog.json");
        return JsonNode.Parse(File.ReadAllText(file))!.AsObject();
    }

    public JsonObject? Game(string id) =>
        GameId.IsMatch(id) ? Source()["games"]!.AsArray().OfType<JsonObject>().FirstOrDefault(g => (string?)g["id"] == id) : null;

    public static string Origin(string hub, string id) => hub + "/juegos/" + id;

    public JsonObject Catalog(string hub)
    {
        var source = Source();
        var games = new JsonArray();
        foreach (var item in source["games"]!.AsArray().OfType<JsonObject>())
        {
            var game = item.DeepClone().AsObject();
            var origin = Origin(hub, (string)game["id"]!);
            game["origin"] = origin;
            if (game["platforms"] is JsonArray p && p.Any(x => (string?)x == "web")) game["playUrl"] = origin + "/";
            game["downloads"] ??= new JsonArray();
            games.Add(game);
        }
        var windows = new JsonObject { ["version"] = (string?)source["launcher"]?["version"] ?? "2.0.0" };
        if (LauncherFile() is { } file)
        {
            windows["filename"] = file.Name;
            windows["url"] = hub + "/descargas/" + file.Name;
            windows["bytes"] = file.Length;
            windows["sha256"] = Sha256(file);
        }
        return new JsonObject { ["games"] = games, ["launcher"] = new JsonObject { ["windows"] = windows } };
    }

    /// <summary>The Windows downloads of a game: every .exe or .zip in <c>juegos/&lt;id&gt;/</c>.</summary>
    public JsonObject Manifest(string hub, JsonObject game)
    {
        var id = (string)game["id"]!;
        var version = (string?)game["version"] ?? "1.0.0";
        var downloads = new JsonArray();
        var dir = new DirectoryInfo(Path.Combine(DataDir, "juegos", id));
        if (dir.Exists)
            foreach (var file in dir.GetFiles().Where(f => FileName.IsMatch(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal))
                downloads.Add(new JsonObject
                {
                    ["platform"] = "windows",
                    ["filename"] = file.Name,
                    ["url"] = Origin(hub, id) + "/downloads/" + file.Name,
                    ["bytes"] = file.Length,
                    ["sha256"] = Sha256(file),
                    ["version"] = version
                });
        return new JsonObject { ["version"] = version, ["downloads"] = downloads };
    }

    public string? GameFile(string id, string name)
    {
        if (!GameId.IsMatch(id) || !FileName.IsMatch(name)) return null;
        var path = Path.Combine(DataDir, "juegos", id, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The launcher installer: the first .exe in <c>launcher/</c> by name, if there is one.</summary>
    public FileInfo? LauncherFile()
    {
        var dir = new DirectoryInfo(Path.Combine(DataDir, "launcher"));
        return dir.Exists
            ? dir.GetFiles("*.exe").Where(f => FileName.IsMatch(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal).FirstOrDefault()
            : null;
    }

    string Sha256(FileInfo file) => _hashes.GetOrAdd((file.FullName, file.Length, file.LastWriteTimeUtc), _ =>
    {
        using var stream = file.OpenRead();
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    });
}
