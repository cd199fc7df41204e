using System.Diagnostics;
using SIPSorcery.Net;

namespace Dordetix.Voice;

/// <summary>
/// The connection to one other person in the call: the engine's frames go out as RTP audio and
/// theirs go into <see cref="Audio"/>. The offer and the answer travel through the hub.
/// </summary>
public sealed class PeerLink : IDisposable
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    readonly string _peerId;
    readonly Func<string, string, object, Task> _signal;
    readonly Action _changed;
    readonly object _gate = new();
    RTCConfiguration _config;
    volatile RTCPeerConnection _pc;
    long _stateSince;
    ushort _sequence = (ushort)Random.Shared.Next();
    uint _timestamp = (uint)Random.Shared.Next();
    volatile bool _disposed;

    public string UserId { get; }
    public string Name { get; set; }
    public bool RemoteMuted { get; set; }
    public bool Offerer { get; }
    public PeerAudio Audio { get; }
    public bool HasRemoteDescription { get; private set; }
    public int Retries { get; private set; }
    public RTCPeerConnectionState State => _pc.connectionState;
    public bool Connected => State == RTCPeerConnectionState.connected;
    public long MsInState => Clock.ElapsedMilliseconds - Interlocked.Read(ref _stateSince);

    /// <param name="signal">Sends (to, kind, data) to the other person.</param>
    public PeerLink(string peerId, string userId, string name, bool offerer, RTCConfiguration configuration,
                    PeerAudio audio, Func<string, string, object, Task> signal, Action changed)
    {
        _peerId = peerId;
        UserId = userId;
        Name = name;
        Offerer = offerer;
        _config = configuration;
        Audio = audio;
        _signal = signal;
        _changed = changed;
        _pc = Open();
    }

    RTCPeerConnection Open()
    {
        var pc = new RTCPeerConnection(_config);
        pc.onconnectionstatechange += state =>
        {
            if (pc != _pc) return;
            Interlocked.Exchange(ref _stateSince, Clock.ElapsedMilliseconds);
            if (state is RTCPeerConnectionState.connected or RTCPeerConnectionState.failed)
                Log.Info("Voz: audio con " + Name + ": " + state);
            Changed();
        };
        pc.OnRtpAudio += (sequence, timestamp, payload) => Audio.Push(sequence, timestamp, payload);
        Interlocked.Exchange(ref _stateSince, Clock.ElapsedMilliseconds);
        return pc;
    }

    /// <summary>Starts over on a fresh connection, which needs a new offer and answer.</summary>
    void Reopen()
    {
        RTCPeerConnection old;
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PeerLink));
            old = _pc;
            HasRemoteDescription = false;
            _pc = Open();
        }
        old.Dispose();
        Changed();
    }

    public Task OfferAsync() => Signal("offer", new { sdp = _pc.createOffer() });

    public async Task OnOfferAsync(string sdp)
    {
        // A second offer means the other end started over: answer it from a fresh connection.
        if (HasRemoteDescription || _pc.connectionState != RTCPeerConnectionState.@new) Reopen();
        RTCPeerConnection pc = _pc;
        pc.setRemoteDescription(sdp);
        HasRemoteDescription = true;
        await Signal("answer", new { sdp = pc.createAnswer() }).ConfigureAwait(false);
    }

    public void OnAnswer(string sdp)
    {
        // Only the first answer to our own offer counts.
        if (!Offerer || HasRemoteDescription) return;
        _pc.setRemoteDescription(sdp);
        HasRemoteDescription = true;
    }

    /// <summary>The connection gathers no candidates: its address travels in the SDP.</summary>
    public void OnIce(JsonNode candidate) { }

    public async Task RestartAsync()
    {
        Retries++;
        Reopen();
        if (Offerer) await OfferAsync().ConfigureAwait(false);
    }

    /// <summary>Fresh ICE credentials; they take effect on the next connection.</summary>
    public void UpdateConfiguration(RTCConfiguration configuration) => _config = configuration;

    /// <summary>One frame; the timestamp moves past the <paramref name="skipped"/> samples not sent too.</summary>
    public void Send(byte[] payload, uint skipped)
    {
        uint timestamp = _timestamp + skipped;
        _pc.SendRtpAudio(_sequence++, timestamp, payload);
        _timestamp = timestamp + AudioEngine.FrameSamples;
    }

    Task Signal(string kind, object data) => _disposed ? Task.CompletedTask : _signal(_peerId, kind, data);

    void Changed()
    {
        try { _changed?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        _pc.Dispose();
    }
}
