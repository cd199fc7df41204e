/*
 * Tests a two-player voice call in a lobby through the hub: each player's call builds an
 * AudioEngine with a tone microphone and a recording speaker, and speaker levels show whether
 * sound arrives. After both connect and hear the tone, muting one side shows up for the other as a
 * muted peer and then silence. A second call by the same user is refused with 409 until it asks to
 * replace, which ends the first call, and stopping calls shrinks the peer list.
 */
using Dordetix.Api;
using Dordetix.Voice;
using Xunit;

namespace Dordetix.Tests;

/// <summary>Una llamada de dos jugadores en su lobby, a través del hub, como la arma Svc con --qa-audio.</summary>
[Collection("hub")]
public sealed class VoiceCallTests
{
    /// <summary>
    /// Each call a Player makes shares its Settings, and Speaker holds the last speaker the engine
    /// created, so levels are read from the current one.
    /// </summary>
    sealed class Player(HubClient hub)
    {
        public readonly Settings Settings = new();
        public RecordingSpeaker Speaker = null!;
        public VoiceCall Call() => new(hub, Settings, () =>
            new AudioEngine(Settings.Voice, () => new ToneMic(), () => Speaker = new RecordingSpeaker()));
    }

    static double Level(RecordingSpeaker speaker)
    {
        // RMS in dB over the last 4800 samples played.
        var recent = speaker.Recent(4800);
        return Dsp.ToDb(Dsp.Rms(recent, recent.Length));
    }

    [Fact]
    public async Task TwoPlayersHearEachOtherMuteTakeOverAndLeave()
    {
        var (hubA, a, ana, hubB, b, beto) = await HubFixture.FriendsAsync();
        await a.CreateLobbyAsync("Voz", "afterhorde", [beto.Id]);
        await b.RespondInviteAsync(a.State.Lobby!.Id, accept: true);
        var lobby = b.State.Lobby!.Id;
        Player anaPlayer = new(hubA), betoPlayer = new(hubB);
        using var callA = anaPlayer.Call();
        using var callB = betoPlayer.Call();

        await callA.StartAsync(lobby);
        await callB.StartAsync(lobby);
        // Each side must report one connected peer, the other player.
        await HubFixture.Until(() => callA.Snapshot().Connected == 1 && callB.Snapshot().Connected == 1);
        // Both players must hear the tone above -30 dB.
        await HubFixture.Until(() => Level(anaPlayer.Speaker) > -30 && Level(betoPlayer.Speaker) > -30);

        callA.SetMuted(true);
        await HubFixture.Until(() => callB.Snapshot().Peers.Any(p => p.UserId == ana.Id && p.Muted));
        // Beto's level must fall below -60 dB once Ana is muted.
        await HubFixture.Until(() => Level(betoPlayer.Speaker) < -60);

        // La misma persona desde otro equipo: el hub la frena hasta que pide quedarse con la llamada.
        using var otherDevice = anaPlayer.Call();
        var refused = await Assert.ThrowsAsync<HubException>(() => otherDevice.StartAsync(lobby));
        Assert.Equal(409, refused.Status);
        await otherDevice.StartAsync(lobby, replace: true);
        // Replacing the call ends Ana's first call.
        await HubFixture.Until(() => !callA.Active);
        await HubFixture.Until(() => callB.Snapshot().Peers.Any(p => p.PeerId == otherDevice.PeerId && p.Connected));

        await otherDevice.StopAsync();
        // Waits until Beto's snapshot lists one peer after the other device stops.
        await HubFixture.Until(() => callB.Snapshot().Peers.Count == 1);
        await callB.StopAsync();
        Assert.False(callB.Active);
    }
}
