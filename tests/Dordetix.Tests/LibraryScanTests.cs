/*
 * Tests that the game library, given a catalog and a temporary folder of installed games, reports
 * each game's install state, picks a Windows download, and orders version strings. Each test
 * builds catalog JSON with the Download and Game string helpers, writes game folders into a fresh
 * temp directory through Install, and scans with an installed-programs source that returns no
 * entries, so only folder manifests can mark a game as installed. The temp directory belongs to
 * one test instance and is deleted with its contents on Dispose.
 */
using System.Text.Json.Nodes;
using LorvaZo;
using Xunit;

namespace Dordetix.Tests;

/// <summary>Encontrar los juegos instalados: el catálogo cruzado con una carpeta de juegos.</summary>
public sealed class LibraryScanTests : IDisposable
{
    /// <summary>
    /// Each test gets its own "juegos-" directory, because xUnit creates a new instance of the
    /// class for every test.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("juegos-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// An installed-programs source with no entries, so a scan cannot find games through uninstall
    /// records.
    /// </summary>
    sealed class NoPrograms : IInstalledPrograms
    {
        public List<UninstallEntry> Read() => new();
    }

    /// <summary>
    /// Builds one download entry; the filename defaults to id + ".zip", the hash is 64 'A'
    /// characters, and versionCode is written only when code is given.
    /// </summary>
    static string Download(string id, string version, string file = null, string host = "https://launcherhub.example", int? code = null) =>
        $$"""{"platform":"windows","filename":"{{file ?? id + ".zip"}}","url":"{{host}}/juegos/{{id}}/downloads/{{file ?? id + ".zip"}}","bytes":1234,"sha256":"{{new string('A', 64)}}","version":"{{version}}"{{(code is null ? "" : ",\"versionCode\":" + code)}}}""";

    /// <summary>
    /// platforms is the raw contents of a JSON list, so callers pass quoted strings such as
    /// "\"windows\"".
    /// </summary>
    static string Game(string id, string platforms, params string[] downloads) =>
        $$"""{"id":"{{id}}","name":"{{id}}","platforms":[{{platforms}}],"downloads":[{{string.Join(",", downloads)}}]}""";

    /// <summary>
    /// Writes juego.exe and a manifest into the game folder, and fuera.exe into the root, outside
    /// every game folder, for the escape case.
    /// </summary>
    void Install(string folder, string id, string version, string executable, int? revision = null)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, folder)).FullName;
        File.WriteAllText(Path.Combine(dir, "juego.exe"), "MZ");
        File.WriteAllText(Path.Combine(_root, "fuera.exe"), "MZ");
        File.WriteAllText(Path.Combine(dir, GameLibrary.ManifestName),
            $$"""{"id":"{{id}}","version":"{{version}}","executable":"{{executable}}"{{(revision is null ? "" : ",\"revision\":" + revision)}}}""");
    }

    [Fact]
    public void ScanGivesEachGameItsState()
    {
        // The catalog holds a second "demo" entry and an id with a space; ToDictionary would throw
        // on a repeated id, and the keys check below requires one "demo" and no "Mal Id".
        var catalog = Catalog.Parse(JsonNode.Parse($$"""
            {"games":[
              {{Game("argenverso", "\"windows\"", Download("argenverso", "1.2.0"))}},
              {{Game("afterhorde", "\"windows\"", Download("afterhorde", "2.0.0"))}},
              {{Game("parche", "\"windows\"", Download("parche", "1.0.0", code: 5))}},
              {{Game("demo", "\"windows\"", Download("demo", "1.0.0", "demo.exe"))}},
              {{Game("trikko", "\"web\"")}},
              {{Game("movil", "\"android\"")}},
              {{Game("demo", "\"web\"")}},
              {{Game("Mal Id", "\"web\"")}},
              {{Game("escape", "\"windows\"", Download("escape", "1.0.0"))}}
            ]}
            """)!);
        Install("Argenverso", "argenverso", "1.2.0", "juego.exe");
        // Installed 1.0.0 against catalog 2.0.0, so an update is expected.
        Install("Afterhorde", "afterhorde", "1.0.0", "juego.exe");
        // Same version as the catalog, but manifest revision 3 is below the download's versionCode
        // 5, which still counts as an update.
        Install("Parche", "parche", "1.0.0", "juego.exe", revision: 3);
        // The path leads to the root's fuera.exe, so the file exists but lies outside the game's
        // folder.
        Install("Escape", "escape", "1.0.0", "../fuera.exe");
        // The library is given only the temp root as a folder to search.
        var library = new GameLibrary(new Settings { LibraryFolders = { _root } }, new NoPrograms());

        var states = library.Scan(catalog).ToDictionary(s => s.Game.Id, s => s.Status);

        Assert.Equal(["argenverso", "afterhorde", "parche", "demo", "trikko", "movil", "escape"], states.Keys);
        Assert.Equal(InstallStatus.Installed, states["argenverso"]);
        Assert.Equal(InstallStatus.UpdateAvailable, states["afterhorde"]);
        Assert.Equal(InstallStatus.UpdateAvailable, states["parche"]);
        // demo has a Windows download but no folder, so it is not installed.
        Assert.Equal(InstallStatus.NotInstalled, states["demo"]);
        Assert.Equal(InstallStatus.WebOnly, states["trikko"]);
        Assert.Equal(InstallStatus.NotAvailable, states["movil"]);
        // Un manifiesto cuyo ejecutable sale de su carpeta no cuenta como instalación.
        Assert.Equal(InstallStatus.NotInstalled, states["escape"]);
        // After the scan, Find looks a game up by id and its Summary carries the installed
        // version.
        Assert.Equal("Instalado, versión 1.2.0", library.Find("argenverso")!.Summary);
    }

    [Fact]
    public void WindowsDownloadPicksTheHighestVerifiableVersionAndThenTheInstaller()
    {
        // 1.10.0 beats 1.9.0 numerically; 3.0.0 on another host and 4.0.0 with a space in its
        // filename are higher, yet the expected pick is 1.10.0, so those two must be rejected, and
        // of the two 1.10.0 files the installer wins.
        var game = LorvaZo.Game.From(JsonNode.Parse(Game("elegir", "\"windows\"",
            Download("elegir", "1.9.0", "elegir.zip"),
            Download("elegir", "1.10.0", "elegir.zip"),
            Download("elegir", "1.10.0", "elegir-setup.exe"),
            Download("elegir", "3.0.0", "elegir3.zip", host: "https://otro.example"),
            Download("elegir", "4.0.0", "elegir 4.zip"))))!;

        var pick = game.WindowsDownload!;

        Assert.Equal("elegir-setup.exe", pick.Filename);
        Assert.True(pick.IsInstaller);
    }

    /// <summary>
    /// Cases: 1.10 is above 1.9; a missing part counts as zero; revisions N5 and N7 order equal
    /// numbers; a revision on only one side does not order them; a leading "v" and trailing words
    /// do not outweigh the numbers.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.6", "1.6.0", 0)]
    [InlineData("1.6.0 N5", "1.6.0 N7", -1)]
    [InlineData("1.6.0 N5", "1.6.0", 0)]
    [InlineData("v2.0.0", "1.9.9 Relay 2", 1)]
    public void GameVersionsCompareByNumbersThenRevision(string a, string b, int expected)
    {
        // Only the sign of CompareTo is checked, not its size.
        Assert.Equal(expected, Math.Sign(new GameVersion(a).CompareTo(new GameVersion(b))));
    }
}
