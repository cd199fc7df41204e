using Concentus;
using Concentus.Enums;

namespace Dordetix.Voice;

/// <summary>
/// The call's audio: the microphone in 20 ms frames of 48 kHz mono, encoded with Opus (in-band FEC
/// on) and handed to <see cref="Encoded"/>; and the mix of every person's <see cref="PeerAudio"/>
/// to the speaker. A device that can't open leaves a problem for the person, and the call goes on
/// without it.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    public const int SampleRate = 48000, FrameSamples = 960;
    const double VoiceThresholdDb = -48;
    const int HangFrames = 15; // 300 ms after the voice falls under the threshold

    const string MicClosed = "No pudimos abrir el micrófono. Revisá que esté conectado y probá de nuevo.";
    const string MicLost = "El micrófono dejó de responder. Revisá que esté conectado y volvé a entrar a la llamada.";
    const string SpeakerClosed = "No pudimos abrir los parlantes o auriculares. Revisá que estén conectados y probá de nuevo.";
    const string SpeakerLost = "Los parlantes o auriculares dejaron de responder. Revisá que estén conectados y volvé a entrar a la llamada.";

    readonly VoiceSettings _settings;
    readonly Func<IMicrophone> _micFactory;
    readonly Func<ISpeaker> _speakerFactory;
    readonly IOpusEncoder _encoder = CreateEncoder();
    readonly float[] _frame = new float[FrameSamples];
    readonly byte[] _packet = new byte[1275]; // the largest Opus frame
    readonly object _gate = new();
    PeerAudio[] _peers = { };
    float[] _peerSamples = new float[FrameSamples];
    int _filled, _hang;
    uint _skipped;
    bool _warned;
    volatile bool _disposed;
    IMicrophone _mic;
    ISpeaker _speaker;

    public bool Muted { get; set; }
    public bool Deafened { get; set; }
    public bool PushToTalkDown { get; set; }
    public bool Transmitting { get; private set; }
    public double InputLevelDb { get; private set; } = -100;
    public string MicProblem { get; private set; }
    public string SpeakerProblem { get; private set; }
    public event Action ProblemChanged;
    /// <summary>One Opus frame, and the samples not sent since the previous one.</summary>
    public event Action<byte[], uint> Encoded;

    public AudioEngine(VoiceSettings settings, Func<IMicrophone> mic = null, Func<ISpeaker> speaker = null)
    {
        _settings = settings;
        _micFactory = mic ?? (() => new WaveMicrophone());
        _speakerFactory = speaker ?? (() => new WaveSpeaker());
    }

    internal static IOpusEncoder CreateEncoder()
    {
        IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // FEC lives in Opus' SILK layer, which a voice bitrate keeps in use.
        encoder.Bitrate = 32000;
        encoder.UseInbandFEC = true;
        encoder.PacketLossPercent = 10;
        return encoder;
    }

    public void Start()
    {
        try
        {
            _mic = _micFactory();
            _mic.Start(OnCaptured, e => Problem(true, MicLost, e));
        }
        catch (Exception e)
        {
            try { _mic?.Dispose(); } catch { }
            _mic = null;
            Problem(true, MicClosed, e);
        }
        try
        {
            _speaker = _speakerFactory();
            _speaker.Start(Render, e => Problem(false, SpeakerLost, e));
        }
        catch (Exception e)
        {
            try { _speaker?.Dispose(); } catch { }
            _speaker = null;
            Problem(false, SpeakerClosed, e);
        }
    }

    void Problem(bool mic, string text, Exception cause)
    {
        if (_disposed) return;
        Log.Warn("Voz: " + (mic ? "micrófono" : "parlantes") + ": " + cause.Message);
        if (mic) MicProblem = text; else SpeakerProblem = text;
        try { ProblemChanged?.Invoke(); } catch { }
    }

    public PeerAudio AddPeer(string peerId, string userId)
    {
        var peer = new PeerAudio(peerId, userId);
        if (userId != null && _settings.PeerVolumes != null && _settings.PeerVolumes.TryGetValue(userId, out double volume))
            peer.Volume = (float)Text.Clamp(volume, 0, 2);
        lock (_gate) _peers = _peers.Append(peer).ToArray();
        return peer;
    }

    public void RemovePeer(PeerAudio peer)
    {
        lock (_gate) _peers = _peers.Where(p => p != peer).ToArray();
    }

    void OnCaptured(float[] samples, int count)
    {
        for (int i = 0; i < count && !_disposed;)
        {
            int take = Math.Min(count - i, FrameSamples - _filled);
            Array.Copy(samples, i, _frame, _filled, take);
            _filled += take;
            i += take;
            if (_filled == FrameSamples) { _filled = 0; OnFrame(); }
        }
    }

    void OnFrame()
    {
        double db = Dsp.ToDb(Dsp.Rms(_frame, FrameSamples));
        InputLevelDb = db;
        if (db > VoiceThresholdDb) _hang = HangFrames;
        else if (_hang > 0) _hang--;
        bool send = !Muted && (_settings.Mode == "pulsar" ? PushToTalkDown : _hang > 0);
        Transmitting = send;
        int length = 0;
        if (send)
        {
            try { lock (_encoder) if (!_disposed) length = _encoder.Encode(_frame.AsSpan(), FrameSamples, _packet.AsSpan(), _packet.Length); }
            catch (Exception e) { Warn("Voz: no se pudo codificar: " + e.Message); }
        }
        if (length <= 0)
        {
            _skipped += FrameSamples;
            return;
        }
        uint skipped = _skipped;
        _skipped = 0;
        try { Encoded?.Invoke(_packet.AsSpan(0, length).ToArray(), skipped); }
        catch (Exception e) { Warn("Voz: no se pudo enviar el audio: " + e.Message); }
    }

    // Once per engine: a fault here repeats every 20 ms.
    void Warn(string text)
    {
        if (_warned) return;
        _warned = true;
        Log.Warn(text);
    }

    void Render(float[] output, int count)
    {
        Array.Clear(output, 0, count);
        if (_disposed) return;
        try
        {
            if (_peerSamples.Length < count) _peerSamples = new float[count];
            // Deafened, every person is still read so their buffers keep up with them.
            foreach (PeerAudio peer in _peers)
            {
                peer.Read(_peerSamples, count);
                if (!Deafened) Dsp.Mix(output, _peerSamples, count, peer.Volume);
            }
            for (int i = 0; i < count; i++) output[i] = Math.Clamp(output[i], -1f, 1f);
        }
        catch (Exception e) { Warn("Voz: no se pudo mezclar el audio: " + e.Message); }
    }

    public void Dispose()
    {
        _disposed = true;
        try { _mic?.Dispose(); } catch { }
        try { _speaker?.Dispose(); } catch { }
        lock (_gate) _peers = new PeerAudio[0];
        // The microphone's thread may be halfway through a frame.
        lock (_encoder) _encoder.Dispose();
    }
}
