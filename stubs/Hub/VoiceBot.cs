// Stands in for another player in a call, for the launcher's QA runs against the hub in QA mode:
// voz-bot --hub=URL --nombre=NAME "--lobby=LOBBY" --tono=HZ --segundos=N
using Dordetix.Api;
using Dordetix.Social;
using Dordetix.Voice;

namespace Dordetix.Hub;

static class VoiceBot
{
    public static async Task<int> RunAsync(string[] args)
    {
        string? Arg(string key) => args.FirstOrDefault(a => a.StartsWith("--" + key + "=", StringComparison.Ordinal))?[(key.Length + 3)..];
        var (url, name, lobbyName) = (Arg("hub"), Arg("nombre"), Arg("lobby"));
        if (url == null || name == null || lobbyName == null)
            return Fail("uso: voz-bot --hub=URL --nombre=NOMBRE \"--lobby=LOBBY\" [--tono=HZ] [--segundos=N]");
        var tone = double.TryParse(Arg("tono"), out var hz) ? hz : 440;
        var seconds = int.TryParse(Arg("segundos"), out var n) ? n : 90;

        Environment.SetEnvironmentVariable("DORDETIX_HUB", url);
        AppPaths.Configure();
        var hub = new HubClient();
        try
        {
            // The hub in QA mode confirms the sign-in of the member it's told about at once.
            var start = await hub.PostAsync("auth/start", new { nombre = name, lobby = lobbyName }, auth: false);
            var poll = await hub.PostAsync("auth/poll", new { code = Json.Str(start, "code") }, auth: false);
            hub.Token = Json.Str(poll, "token");
            if (hub.Token == null) return Fail("el hub de " + url + " no está en modo QA (--qa)");

            var social = new SocialService(hub);
            await social.RefreshAsync();
            var lobby = social.State.Lobby;
            if (lobby?.Name != lobbyName) return Fail(name + " no está en el lobby «" + lobbyName + "»");

            var settings = new Settings();
            using var call = new VoiceCall(hub, settings, () =>
                new AudioEngine(settings.Voice, () => new ToneMic(tone), () => new RecordingSpeaker()));
            await call.StartAsync(lobby.Id);
            Console.WriteLine(name + " está en la llamada de «" + lobbyName + "» con un tono de " + tone + " Hz.");
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            await call.StopAsync();
            return 0;
        }
        catch (HubException e)
        {
            return Fail(e.Message);
        }
    }

    static int Fail(string reason)
    {
        Console.Error.WriteLine("voz-bot: " + reason);
        return 1;
    }
}
