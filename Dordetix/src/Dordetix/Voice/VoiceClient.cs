using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using Concentus;
using Concentus.Enums;
using SIPSorcery.Net;
using Microsoft.Extensions.Logging;

namespace Dordetix.Voice
{
    /// <summary>
    /// Logger que se entrega a SIPSorcery. Lleva el nombre de la categoría
    /// delante: sin eso, las líneas de varias PeerConnection son
    /// indistinguibles. Fuera del modo detallado solo se emiten Warning o
    /// superiores; con él también Debug. Las Trace no se emiten nunca.
    /// </summary>
    internal sealed class SipLogFactory : ILoggerFactory
    {
        public static readonly bool Detailed = Environment.GetEnvironmentVariable("DORDETIX_VOZ_DETALLE") == "1";

        public ILogger CreateLogger(string categoryName) => new SipLogger(categoryName);
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }

        private sealed class SipLogger : ILogger
        {
            // Agregación: los timers de SIPSorcery emiten STUN/RTP en bucle
            // y las líneas idénticas aplastan las transiciones. Una línea
            // repetida en menos de 10 s solo se cuenta.
            private static readonly Dictionary<string, long[]> Recent = new Dictionary<string, long[]>();
            private static readonly Stopwatch Since = Stopwatch.StartNew();

            private readonly string _name;
            public SipLogger(string name)
            {
                int dot = name.LastIndexOf('.');
                // Only the last segment of the category name is kept, with the namespace dropped.
                _name = dot < 0 ? name : name.Substring(dot + 1);
            }
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel level)
                => Detailed ? level >= LogLevel.Debug : level >= LogLevel.Warning;
            public void Log<TState>(LogLevel level, EventId eventId, TState state,
                                    Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(level)) return;
                string msg = formatter(state, exception);
                if (!Detailed)
                {
                    // Only the first 48 characters form the key, so messages that differ in
                    // trailing details are grouped together.
                    string key = _name + "|" + (msg.Length > 48 ? msg.Substring(0, 48) : msg);
                    lock (Recent)
                    {
                        long t = Since.ElapsedMilliseconds;
                        // Past 200 keys the whole table is cleared, which bounds memory. Any
                        // pending repeat counts are dropped with it.
                        if (Recent.Count > 200) Recent.Clear();
                        long[] prev;
                        if (Recent.TryGetValue(key, out prev) && t - prev[0] < 10000)
                        { prev[1]++; return; }
                        // Once the 10 s window has passed, the next line reports how many repeats
                        // were suppressed.
                        if (prev != null && prev[1] > 0) msg += " (+" + prev[1] + " iguales)";
                        Recent[key] = new long[] { t, 0 };
                    }
                }
                string text = "WebRTC/" + _name + ": " + msg;
                if (level >= LogLevel.Error) Dordetix.Log.Error(text, exception);
                else if (level >= LogLevel.Warning) Dordetix.Log.Warn(text);
                else Dordetix.Log.Info(text);
            }
        }
    }

    /// <summary>
    /// Buffer de reproducción: ordena por número de secuencia y absorbe el
    /// jitter de la red. El objetivo se adapta al jitter medido (RFC 3550 §A.8
    /// escalado a ms), entre dos y diez paquetes. El primer arranque llena el
    /// buffer en silencio.
    /// Un hueco se marca como PLC; si el siguiente paquete es el redundante de
    /// inBandFEC (RFC 6716 §6.2.4), se recupera el audio perdido con él.
    /// </summary>
    internal sealed class JitterBuffer
    {
        private readonly object _gate = new object();
        private readonly SortedDictionary<long, byte[]> _packets = new SortedDictionary<long, byte[]>();
        private long _next = -1;
        private long _highest = -1;
        private bool _buffering = true;
        private int _target = 3;
        private int _lost;
        private double _jitterMs;
        private long _lastArrival = -1;
        private uint _lastTimestamp;
        private long _bufferingSince;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Frames actuales de objetivo (para diagnóstico).</summary>
        public int TargetFrames { get { lock (_gate) return _target; } }
        public int Queued { get { lock (_gate) return _packets.Count; } }

        public void Push(ushort sequence, uint timestamp, byte[] payload)
        {
            lock (_gate)
            {
                long now = Clock.ElapsedMilliseconds;
                if (_lastArrival >= 0)
                {
                    // Fórmula RFC 3550 §A.8: D = (transit - transit_anterior),
                    // convertido a ms usando el reloj RTP de 48 kHz.
                    double d = (now - _lastArrival) - ((int)(timestamp - _lastTimestamp)) / 48.0;
                    // Gaps of a second or more are skipped so a pause or clock jump does not
                    // inflate the estimate. Dividing by 16 makes the average move only a sixteenth
                    // of the way toward each new sample.
                    if (Math.Abs(d) < 1000) _jitterMs += (Math.Abs(d) - _jitterMs) / 16; // J += (|D| - J) / 16
                }
                _lastArrival = now;
                _lastTimestamp = timestamp;
                long seq = Extend(sequence);
                // Muy atrasado y ya se está reproduciendo: llegó tarde, no vale.
                if (_next >= 0 && !_buffering && seq < _next) return;
                // The queue is capped at 64 entries. Trimming keeps the newest target + 2 packets
                // and restarts playback at the oldest kept one.
                if (_packets.Count >= 64)
                {
                    // Un burst no puede reventar la memoria: se conserva la cola,
                    // que es lo que todavía puede reproducirse a tiempo.
                    while (_packets.Count > _target + 2) _packets.Remove(First());
                    _next = First();
                }
                // The buffering timeout counts from the first packet that arrives into an empty
                // buffer.
                if (_packets.Count == 0 && _buffering) _bufferingSince = now;
                _packets[seq] = payload;
            }
        }

        /// <summary>
        /// El RTP manda 16 bits y un emisor lleva más de 22 minutos en la
        /// reunión: de 65535 salta a 0. Sin desenrollado el buffer cree que sus
        /// paquetes frescos son llegadas tardías y se los traga en silencio.
        /// Se amplía a 64 bits por el orden de llegada:
        /// el salto válido nunca es mayor que el tamaño del buffer.
        /// </summary>
        private long Extend(ushort sequence)
        {
            if (_highest < 0) { _highest = sequence; return sequence; }
            long cycle = _highest & ~0xFFFFL;
            int last = (int)(_highest & 0xFFFF);
            long seq = cycle + sequence;
            // A wrap forward moves the value into the next 65536 cycle. With last = 65530 and
            // sequence = 3, seq becomes 65539 rather than 3.
            if (sequence < last && last - sequence > 32768) seq += 0x10000;
            else if (sequence > last && sequence - last > 32768) seq -= 0x10000;
            if (seq > _highest) _highest = seq;
            return seq;
        }

        private long First() { foreach (var k in _packets.Keys) return k; return -1; }

        public FrameKind Pop(out byte[] payload)
        {
            payload = null;
            lock (_gate)
            {
                long now = Clock.ElapsedMilliseconds;
                // Target is about twice the jitter plus one 20 ms frame, clamped to 2..10 frames.
                // For example, jitter of 15 ms gives ceil(50 / 20) = 3 frames.
                int want = Math.Max(2, Math.Min(10, (int)Math.Ceiling((_jitterMs * 2 + 20) / 20)));
                if (want > _target) _target = want;       // sube al instante con el jitter
                else if (want < _target && _lost == 0 && _packets.Count >= _target) _target--; // baja poco a poco

                if (_packets.Count == 0)
                {
                    if (_buffering) return FrameKind.Silence; // arranque
                    // Up to three consecutive empty pops are concealed. After that the stream
                    // counts as stopped and refills from scratch.
                    if (++_lost <= 3) return FrameKind.Plc;   // hueco corto: PLC para rellenar
                    _buffering = true;                        // el flujo se cortó de verdad
                    return FrameKind.Silence;
                }
                if (_buffering)
                {
                    // Protección: no esperar indefinidamente a llenar el objetivo
                    // si la red es lenta o los paquetes vienen espaciados del todo.
                    if (_packets.Count < _target && now - _bufferingSince < _target * 20 + 20)
                        return FrameKind.Silence;
                    _buffering = false;
                    _next = First();
                    _lost = 0;
                }
                long first = First();
                // _next is realigned when the queue holds a packet older than it, or when it is more
                // than 50 packets short of the first key.
                if (first < _next || first > _next + 50) _next = first; // resync tras un bache
                if (_packets.Count > _target + 8) // deriva: alcanzar al emisor sin cortar el audio
                {
                    while (_packets.Count > _target + 1) _packets.Remove(First());
                    _next = First();
                }
                if (_packets.TryGetValue(_next, out var p))
                {
                    _packets.Remove(_next);
                    _next++;
                    _lost = 0;
                    payload = p;
                    return FrameKind.Normal;
                }
                _lost++;
                // The next packet is read but not removed. Because _next advances, the following
                // Pop decodes it again as Normal.
                if (_packets.TryGetValue(_next + 1, out var redundant))
                {
                    _next++;
                    payload = redundant;
                    return FrameKind.Fec;
                }
                _next++;
                return FrameKind.Plc;
            }
        }
    }

    /// <summary>
    /// Reproducción de un participante: buffer de jitter + decodificación + volumen.
    /// El decodificador vive en esta instancia por que Opus mantiene el estado entre
    /// frames: mezclar flujos en un solo decodificador rompe los frames siguientes.
    /// </summary>
    public sealed class PeerAudio
    {
        private const int MaxFrame = 5760; // 120 ms a 48 kHz
        private readonly JitterBuffer _jitter = new JitterBuffer();
        private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(AudioEngine.SampleRate, 1);
        private readonly short[] _decoded = new short[MaxFrame];
        private float[] _pcm = new float[MaxFrame * 2];
        private int _buffered;
        private long _speakingUntil;
        private long _packetsReceived;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public string PeerId { get; }
        public string UserId { get; }
        public volatile float Volume = 1f;
        public double LevelDb { get; private set; } = -100;

        public PeerAudio(string peerId, string userId) { PeerId = peerId; UserId = userId; }

        public long PacketsReceived { get { return Interlocked.Read(ref _packetsReceived); } }
        public bool Speaking { get { return Clock.ElapsedMilliseconds < Interlocked.Read(ref _speakingUntil); } }
        /// <summary>
        /// Assumes 20 ms frames.
        /// </summary>
        public int JitterTargetMs { get { return _jitter.TargetFrames * 20; } }

        /// <summary>Paquete RTP; el número de secuencia se desenrolla en el buffer.</summary>
        public void Push(ushort sequence, uint timestamp, byte[] payload)
        {
            // Empty payloads and payloads over 1500 bytes are dropped before counting, so
            // PacketsReceived excludes them.
            if (payload == null || payload.Length == 0 || payload.Length > 1500) return;
            Interlocked.Increment(ref _packetsReceived);
            _jitter.Push(sequence, timestamp, payload);
        }

        /// <summary>Rellena <paramref name="destination"/> con <paramref name="count"/> muestras reproducidas.</summary>
        internal void Read(float[] destination, int count)
        {
            while (_buffered < count) DecodeNext();
            Array.Copy(_pcm, destination, count);
            _buffered -= count;
            // Unread samples are shifted to the front for the next Read.
            if (_buffered > 0) Array.Copy(_pcm, count, _pcm, 0, _buffered);
            double db = Dsp.ToDb(Dsp.Rms(destination, count));
            LevelDb = db;
            // Speaking stays true for 320 ms after the last read above -50 dB, which bridges short
            // pauses.
            if (db > -50) Interlocked.Exchange(ref _speakingUntil, Clock.ElapsedMilliseconds + 320);
        }

        private void DecodeNext()
        {
            FrameKind kind = _jitter.Pop(out byte[] payload);
            int n = 0;
            try
            {
                switch (kind)
                {
                    case FrameKind.Normal: n = _decoder.Decode(payload.AsSpan(), _decoded.AsSpan(), MaxFrame, false); break;
                    // FEC and PLC each produce one 20 ms frame: 960 samples at 48 kHz.
                    case FrameKind.Fec: n = _decoder.Decode(payload.AsSpan(), _decoded.AsSpan(0, AudioEngine.FrameSamples), AudioEngine.FrameSamples, true); break;
                    case FrameKind.Plc: n = _decoder.Decode(ReadOnlySpan<byte>.Empty, _decoded.AsSpan(0, AudioEngine.FrameSamples), AudioEngine.FrameSamples, false); break;
                }
            }
            catch (Exception) { n = 0; try { _decoder.ResetState(); } catch { } }
            // Silence, a failure or an out-of-range count becomes 20 ms of zeros. This guarantees
            // that the Read loop always makes progress.
            if (kind == FrameKind.Silence || n <= 0 || n > MaxFrame) // Silence o fallo puntual
            { n = AudioEngine.FrameSamples; Array.Clear(_decoded, 0, n); }
            // The buffer is grown to twice the needed size to limit repeated resizing.
            if (_buffered + n > _pcm.Length) Array.Resize(ref _pcm, (_buffered + n) * 2);
            // 16-bit samples are scaled into the range [-1, 1).
            for (int i = 0; i < n; i++) _pcm[_buffered + i] = _decoded[i] / 32768f;
            _buffered += n;
        }
    }

    public sealed class VoicePeerState
    {
        public string PeerId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsSelf { get; set; }
        public bool Muted { get; set; }
        public bool Connected { get; set; }
        public bool Speaking { get; set; }
        public double Volume { get; set; } = 1;
    }

    public sealed class VoiceSnapshot
    {
        public bool Active { get; set; }
        public bool Muted { get; set; }
        public bool Deafened { get; set; }
        public int Connected { get; set; }
        public string LobbyId { get; set; } = "";
        public string LobbyName { get; set; } = "";
        public List<VoicePeerState> Peers { get; set; } = new List<VoicePeerState>();
        public string Message { get; set; } = "Fuera de llamada";
        public double InputLevelDb { get; set; } = -100;
        public string Problem { get; set; }
        public bool PushToTalk { get; set; }
    }
}
