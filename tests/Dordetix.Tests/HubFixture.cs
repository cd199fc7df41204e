using Dordetix.Api;
using Dordetix.Hub;
using Dordetix.Social;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Dordetix.Tests;

[CollectionDefinition("hub")]
public sealed class HubCollection : ICollectionFixture<HubFixture>;

/// <summary>
/// El hub de prueba en este proceso, en 127.0.0.1 con un puerto libre, y la app apuntada a él con
/// su propia carpeta de datos. El navegador de la persona es un xdg-open que confirma el código.
/// </summary>
public sealed class HubFixture : IAsyncLifetime
{
    WebApplication _app = null!;
    public string Root { get; } = Directory.CreateTempSubdirectory("lorvazo-").FullName;
    public string HubData => Path.Combine(Root, "hub");
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        (_app, Url) = await HubServer.StartAsync(HubData);
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        var open = Path.Combine(bin, "xdg-open");
        File.WriteAllText(open, "#!/bin/sh\ncurl -s -X POST \"$1\" --data-urlencode \"nombre=$PRUEBA_NOMBRE\" >/dev/null\n");
        File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("DORDETIX_DATA_DIR", Path.Combine(Root, "datos"));
        Point(Url);
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        Directory.Delete(Root, true);
    }

    public static void Point(string url)
    {
        Environment.SetEnvironmentVariable("DORDETIX_HUB", url);
        AppPaths.Configure();
    }

    /// <summary>Entra como lo haría la persona: la app abre el navegador y la persona confirma con su nombre.</summary>
    public static async Task<(HubClient Hub, Account Account)> SignInAsync(string name)
    {
        Environment.SetEnvironmentVariable("PRUEBA_NOMBRE", name);
        var hub = new HubClient();
        var account = new Account(hub);
        await account.LoginAsync().WaitAsync(TimeSpan.FromSeconds(20));
        return (hub, account);
    }

    /// <summary>Ana y Beto, ya amigos, cada uno con su sesión y su parte social.</summary>
    public static async Task<(HubClient HubA, SocialService A, Profile Ana, HubClient HubB, SocialService B, Profile Beto)> FriendsAsync()
    {
        var (hubA, ana) = await SignInAsync("Ana");
        var (hubB, beto) = await SignInAsync("Beto");
        var a = new SocialService(hubA);
        var b = new SocialService(hubB);
        await a.RequestFriendAsync(beto.User!.Id);
        await b.RespondFriendAsync(ana.User!.Id, accept: true);
        return (hubA, a, ana.User, hubB, b, beto.User);
    }

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(50);
        }
    }
}
