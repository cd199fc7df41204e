/*
 * Tests the voice path step by step: JitterBuffer ordering and loss handling with one-byte fake
 * packets, PeerAudio decoding real Opus frames through a loss and a stop, and two AudioEngines
 * joined by PeerLinks whose signalling is passed directly in memory. Levels are RMS in dB over
 * recent samples, and the asynchronous checks poll with Until.
 */
using System.Diagnostics;
using System.Text.Json;
using Dordetix.Voice;
using SIPSorcery.Net;
using Xunit;

namespace Dordetix.Tests;

/// <summary>La voz: el buffer de jitter, la decodificación y dos puntas conectadas por 127.0.0.1.</summary>
public sealed class VoiceTests
{
    // Packet n of a stream whose sequence starts at first; its payload is n. Arrivals all at once
    // with one timestamp: no jitter, so the buffer keeps its starting target.
    static void Push(JitterBuffer buffer, int n, int first = 0) => buffer.Push((ushort)(first + n), 0, new[] { (byte)n });

    /// <summary>
    /// Formats each pop as its status plus the payload byte, such as "Normal 0", or the status
    /// alone when there is no payload, such as "Plc".
    /// </summary>
    static string[] Pops(JitterBuffer buffer, int count) => Enumerable.Range(0, count)
        .Select(_ => buffer.Pop(out byte[] p) + (p == null ? "" : " " + p[0])).ToArray();

    [Fact]
    public void JitterBufferPlaysInOrderAcrossTheSequenceWrap()
    {
        var buffer = new JitterBuffer();
        // Starting at 65533, n = 2 is 65535 and n = 3 wraps through the ushort cast to 0; the
        // packets arrive out of order but must play as 0, 1, 2.
        foreach (int n in new[] { 1, 0, 3, 2, 4 }) Push(buffer, n, first: 65533);
        Assert.Equal(new[] { "Normal 0", "Normal 1", "Normal 2" }, Pops(buffer, 3));
        // 65535 → 0 → 1: the stream keeps playing as packets keep coming.
        Push(buffer, 6, first: 65533);
        // Packet 5 arrives after 6 and must still be played before it.
        Push(buffer, 5, first: 65533);
        Assert.Equal(new[] { "Normal 3", "Normal 4", "Normal 5", "Normal 6" }, Pops(buffer, 4));
    }

    [Fact]
    public void JitterBufferRecoversALossWithFecConcealsAShortGapAndRefillsAfterALongOne()
    {
        var buffer = new JitterBuffer();
        foreach (int n in new[] { 0, 1, 3, 4 }) Push(buffer, n);
        // Packet 2 is lost, so the buffer recovers it from packet 3's forward error correction
        // before playing 3 itself.
        Assert.Equal(new[] { "Normal 0", "Normal 1", "Fec 3", "Normal 3", "Normal 4" }, Pops(buffer, 5));
        // After the last packet come three concealed frames, then silence.
        Assert.Equal(new[] { "Plc", "Plc", "Plc", "Silence", "Silence" }, Pops(buffer, 5));
        // After a long gap the buffer restarts at 20 instead of waiting for 5 through 19.
        foreach (int n in new[] { 20, 21, 22 }) Push(buffer, n);
        Assert.Equal(new[] { "Normal 20", "Normal 21", "Normal 22" }, Pops(buffer, 3));
    }

    [Fact]
    public void PeerAudioPlaysOpusThroughALossAndFallsSilentWhenTheStreamStops()
    {
        var encoder = AudioEngine.CreateEncoder();
        var tone = new float[AudioEngine.FrameSamples];
        // 1275 bytes is the largest Opus frame, so any encoded frame fits.
        var packet = new byte[1275];
        var peer = new PeerAudio("peer", "user");
        int sent = 0;
        void Send(bool lost)
        {
            // A 440 Hz sine at 0.3 amplitude whose phase runs on across frames, since the sample
            // index is sent × frame length + i.
            for (int i = 0; i < tone.Length; i++) tone[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 440 * (sent * tone.Length + i) / 48000));
            int length = encoder.Encode(tone, tone.Length, packet, packet.Length);
            // The sequence number is the frame count and the timestamp counts samples; a lost
            // frame still advances both.
            if (!lost) peer.Push((ushort)sent, (uint)(sent * tone.Length), packet[..length]);
            sent++;
        }
        var heard = new float[AudioEngine.FrameSamples];
        double[] Play(int frames) => Enumerable.Range(0, frames)
            .Select(_ => { peer.Read(heard, heard.Length); return Dsp.ToDb(Dsp.Rms(heard, heard.Length)); }).ToArray();

        // Frame 3 is dropped, so the six frames played include one the decoder must recover or
        // conceal.
        for (int n = 0; n < 6; n++) Send(lost: n == 3);
        Assert.All(Play(6), db => Assert.True(db > -30, db + " dB"));
        // Three frames concealed, then silence.
        Assert.Equal(-100, Play(5)[3..].Max());
        // Resuming with frames 6 to 8 must be heard again at once.
        for (int n = 0; n < 3; n++) Send(lost: false);
        Assert.All(Play(3), db => Assert.True(db > -30, db + " dB"));
    }

    [Fact]
    public async Task AToneIntoOneEngineIsHeardAtTheOtherEndUntilMuted()
    {
        var settings = new VoiceSettings();
        var heard = new RecordingSpeaker();
        using var talker = new AudioEngine(settings, () => new ToneMic(), () => new RecordingSpeaker());
        // The listener starts muted so that the tone travels only from talker to listener.
        using var listener = new AudioEngine(settings, () => new ToneMic(), () => heard) { Muted = true };
        PeerLink a = null, b = null;
        // a is the offering end; each link's signal callback delivers to the other link, and b is
        // captured by the closure before it is assigned on the next line.
        a = new PeerLink("peer-b", "user-b", "B", true, new RTCConfiguration(), talker.AddPeer("peer-b", "user-b"), (to, kind, data) => Deliver(b, kind, data), () => { });
        b = new PeerLink("peer-a", "user-a", "A", false, new RTCConfiguration(), listener.AddPeer("peer-a", "user-a"), (to, kind, data) => Deliver(a, kind, data), () => { });
        using (a)
        using (b)
        {
            // Each engine's encoded frames go out over its own link.
            talker.Encoded += a.Send;
            listener.Encoded += b.Send;
            talker.Start();
            listener.Start();
            // Only a offers; b answers through Deliver, which completes the connection.
            await a.OfferAsync();

            Assert.True(await Until(() => a.Connected && b.Connected), "the two ends connect");
            Assert.True(await Until(() => Level(heard) > -30), "the tone is heard: " + Level(heard) + " dB");
            talker.Muted = true;
            Assert.True(await Until(() => Level(heard) < -60), "muted, it stops: " + Level(heard) + " dB");
        }
    }

    // What the hub does with a signal: its data goes as JSON.
    static Task Deliver(PeerLink to, string kind, object data)
    {
        // The signal data is serialized to a JSON node and its "sdp" property read, as the hub
        // would relay it.
        string sdp = (string)JsonSerializer.SerializeToNode(data)["sdp"];
        if (kind == "offer") return to.OnOfferAsync(sdp);
        // Any kind other than offer or answer is dropped and completes at once.
        if (kind == "answer") to.OnAnswer(sdp);
        return Task.CompletedTask;
    }

    // The last 100 ms played.
    static double Level(RecordingSpeaker speaker)
    {
        float[] recent = speaker.Recent(4800);
        return Dsp.ToDb(Dsp.Rms(recent, recent.Length));
    }

    /// <summary>
    /// Polls every 20 ms and returns false once ms milliseconds pass, so callers can assert with a
    /// message instead of hanging.
    /// </summary>
    static async Task<bool> Until(Func<bool> done, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > ms) return false;
            await Task.Delay(20);
        }
        return true;
    }
}
