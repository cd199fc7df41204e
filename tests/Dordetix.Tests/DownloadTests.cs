/*
 * Runs against the shared hub fixture's server and data folder. It loads the catalog online, then
 * from the cache while pointed at an unreachable address. It installs the demo game after a
 * download with the wrong hash fails and a partial file is resumed. It also downloads a newer
 * launcher placed in the hub's data and hands it to LauncherReady.
 */
using Dordetix.Api;
using Dordetix.Downloads;
using LorvaZo;
using Xunit;

namespace Dordetix.Tests;

/// <summary>El catálogo, la instalación de un juego y la actualización del launcher contra el hub de prueba.</summary>
[Collection("hub")]
public sealed class DownloadTests(HubFixture hub)
{
    [Fact]
    public async Task CatalogMergesManifestsAndFallsBackToTheCacheOffline()
    {
        var catalog = await new CatalogService(new HubClient()).LoadAsync();

        Assert.False(catalog.Offline);
        var demo = catalog.Find("demo")!.WindowsDownload!;
        // The catalog's hash for the demo must equal the SHA-256 of the file the hub serves,
        // hex-encoded as Text.Hex does it.
        Assert.Equal(Text.Hex(System.Security.Cryptography.SHA256.HashData(
            File.ReadAllBytes(Path.Combine(hub.HubData, "juegos", "demo", "demo.exe")))), demo.Sha256);
        Assert.True(catalog.Find("trikko")!.HasWeb);

        // Nothing is expected to answer at port 1, so this load must come from the cache the first
        // load left. The finally block points back at the fixture's hub so later tests in the
        // collection still reach it.
        HubFixture.Point("http://127.0.0.1:1");
        try
        {
            var offline = await new CatalogService(new HubClient()).LoadAsync();
            Assert.True(offline.Offline);
            Assert.Equal(catalog.Games.Select(g => g.Id), offline.Games.Select(g => g.Id));
            // Una caché que no es JSON cuenta como si no estuviera.
            File.WriteAllText(AppPaths.CatalogCacheFile, "{ roto");
            Assert.Empty((await new CatalogService(new HubClient()).LoadAsync()).Games);
        }
        finally { HubFixture.Point(hub.Url); }
    }

    [Fact]
    public async Task InstallADownloadedGame()
    {
        var settings = new Settings { LibraryFolders = { Path.Combine(hub.Root, "juegos") } };
        var library = new GameLibrary(settings);
        var downloads = new DownloadManager(library);
        var catalog = await new CatalogService(new HubClient()).LoadAsync();
        var demo = library.Scan(catalog).Single(s => s.Game.Id == "demo");
        Assert.Equal(InstallStatus.NotInstalled, demo.Status);

        // Un archivo que no coincide con su huella no se instala.
        var forged = new GameDownload
        {
            Platform = "windows", Filename = "falso.exe", Url = demo.Latest!.Url, Bytes = demo.Latest.Bytes,
            Sha256 = new string('0', 64), Version = "1.0.0"
        };
        // Only the Sha256 differs from the real entry, so the bytes download and the failure comes
        // from the hash check alone.
        var failed = downloads.Enqueue(demo.Game, forged);
        await HubFixture.Until(() => failed.Status == DownloadStatus.Failed);
        Assert.Equal("El archivo no pasó la verificación. Volvé a descargarlo.", failed.Message);

        // Lo que dejó una pausa: la primera parte ya bajada, que se retoma con Range.
        var served = File.ReadAllBytes(Path.Combine(hub.HubData, "juegos", "demo", "demo.exe"));
        File.WriteAllBytes(Path.Combine(AppPaths.DownloadDir, "demo.exe.part"), served[..300_000]);
        var item = downloads.Enqueue(demo.Game, demo.Latest);
        // Waiting for Failed as well ends the wait early on an error, and the message assertion
        // then tells the two outcomes apart.
        await HubFixture.Until(() => item.Status is DownloadStatus.Done or DownloadStatus.Failed);
        Assert.Equal("Instalado", item.Message);

        var installed = library.Scan(catalog).Single(s => s.Game.Id == "demo");
        Assert.Equal(InstallStatus.Installed, installed.Status);
        Assert.Equal(served, File.ReadAllBytes(installed.Installed!.Executable));
    }

    [Fact]
    public async Task TheNewerLauncherIsDownloadedAndHandedOn()
    {
        var setup = Directory.CreateDirectory(Path.Combine(hub.HubData, "launcher")).FullName;
        File.WriteAllBytes(Path.Combine(setup, "LorvaZo-Setup.exe"), [.. "MZ"u8, .. new byte[4096]]);
        var catalog = await new CatalogService(new HubClient()).LoadAsync();
        var release = catalog.Launcher!;
        // -1 means HubClient.Version is older than the release the catalog lists.
        Assert.Equal(-1, Text.CompareVersions(HubClient.Version, release.Version));

        var downloads = new DownloadManager(new GameLibrary(new Settings()));
        var ready = new TaskCompletionSource<DownloadItem>();
        // TrySetResult keeps a second call from throwing, and the 20-second WaitAsync below turns
        // a missing call into a failure instead of a hang.
        downloads.LauncherReady = item => { ready.TrySetResult(item); return Task.CompletedTask; };
        downloads.Enqueue(new Game { Id = "lorvazo", Name = "LorvaZo" }, release.Download!, launcher: true);

        var done = await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(File.ReadAllBytes(Path.Combine(setup, "LorvaZo-Setup.exe")), File.ReadAllBytes(done.File!));
    }
}
