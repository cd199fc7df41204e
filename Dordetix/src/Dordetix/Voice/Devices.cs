using System.Diagnostics;
using NAudio.Wave;

namespace Dordetix.Voice;

/// <summary>
/// Where the call's voice comes from: 48 kHz mono samples, handed over as they are captured.
/// Start throws when the device can't open; <c>failed</c> reports a device lost later.
/// </summary>
public interface IMicrophone : IDisposable
{
    void Start(Action<float[], int> captured, Action<Exception> failed);
}

/// <summary>Where the call is heard: it asks <c>render</c> for 48 kHz mono samples as it needs them.</summary>
public interface ISpeaker : IDisposable
{
    void Start(Action<float[], int> render, Action<Exception> failed);
}

/// <summary>The --qa-audio microphone: a steady tone (440 Hz unless told), 20 ms at a time, in real time.</summary>
public sealed class ToneMic(double hz = 440) : IMicrophone
{
    readonly float[] _frame = new float[AudioEngine.FrameSamples];
    double _phase;
    FrameClock _clock;

    public void Start(Action<float[], int> captured, Action<Exception> failed)
    {
        _clock = new FrameClock("ToneMic", () =>
        {
            for (int i = 0; i < _frame.Length; i++)
            {
                _frame[i] = (float)(0.3 * Math.Sin(_phase));
                _phase += 2 * Math.PI * hz / AudioEngine.SampleRate;
            }
            _phase %= 2 * Math.PI;
            captured(_frame, _frame.Length);
        });
    }

    public void Dispose() => _clock?.Dispose();
}

/// <summary>The --qa-audio speaker: plays 20 ms at a time, in real time, and keeps the last ten seconds.</summary>
public sealed class RecordingSpeaker : ISpeaker
{
    readonly float[] _kept = new float[AudioEngine.SampleRate * 10];
    readonly float[] _frame = new float[AudioEngine.FrameSamples];
    long _written;
    FrameClock _clock;

    public void Start(Action<float[], int> render, Action<Exception> failed)
    {
        _clock = new FrameClock("RecordingSpeaker", () =>
        {
            render(_frame, _frame.Length);
            lock (_kept)
            {
                for (int i = 0; i < _frame.Length; i++) _kept[(_written + i) % _kept.Length] = _frame[i];
                _written += _frame.Length;
            }
        });
    }

    /// <summary>The last <paramref name="count"/> samples played (fewer at the start).</summary>
    public float[] Recent(int count)
    {
        lock (_kept)
        {
            var recent = new float[(int)Math.Min(count, Math.Min(_written, _kept.Length))];
            for (int i = 0; i < recent.Length; i++) recent[i] = _kept[(_written - recent.Length + i) % _kept.Length];
            return recent;
        }
    }

    public void Dispose() => _clock?.Dispose();
}

/// <summary>Calls <c>tick</c> every 20 ms on its own thread, catching up after a stall of up to 200 ms.</summary>
internal sealed class FrameClock : IDisposable
{
    volatile bool _stopped;

    public FrameClock(string name, Action tick)
    {
        new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            long next = 0;
            while (!_stopped)
            {
                long wait = next - clock.ElapsedMilliseconds;
                if (wait > 0) { Thread.Sleep((int)wait); continue; }
                if (wait < -200) next = clock.ElapsedMilliseconds;
                tick();
                next += 20;
            }
        }) { IsBackground = true, Name = name }.Start();
    }

    public void Dispose() => _stopped = true;
}

/// <summary>The default microphone through WinMM.</summary>
internal sealed class WaveMicrophone : IMicrophone
{
    WaveIn _device;
    float[] _samples = new float[AudioEngine.FrameSamples];

    public void Start(Action<float[], int> captured, Action<Exception> failed)
    {
        _device = new WaveIn { WaveFormat = new WaveFormat(AudioEngine.SampleRate, 16, 1), BufferMilliseconds = 20, NumberOfBuffers = 4 };
        _device.DataAvailable += (_, e) =>
        {
            int n = e.BytesRecorded / 2;
            if (_samples.Length < n) _samples = new float[n];
            Dsp.FromPcm16(e.BufferSpan, _samples);
            captured(_samples, n);
        };
        _device.RecordingStopped += (_, e) => { if (e.Exception != null) failed(e.Exception); };
        _device.StartRecording();
    }

    public void Dispose()
    {
        try { _device?.StopRecording(); } catch { }
        try { _device?.Dispose(); } catch { }
    }
}

/// <summary>The default speaker through WinMM; WaveOut pulls the mix through <see cref="Read"/>.</summary>
internal sealed class WaveSpeaker : ISpeaker, IWaveProvider
{
    WaveOut _device;
    Action<float[], int> _render;
    float[] _samples = new float[AudioEngine.FrameSamples];

    public WaveFormat WaveFormat { get; } = new WaveFormat(AudioEngine.SampleRate, 16, 1);

    public void Start(Action<float[], int> render, Action<Exception> failed)
    {
        _render = render;
        _device = new WaveOut { BufferMilliseconds = 40, NumberOfBuffers = 3 };
        _device.PlaybackStopped += (_, e) => { if (e.Exception != null) failed(e.Exception); };
        _device.Init(this);
        _device.Play();
    }

    public int Read(Span<byte> buffer)
    {
        int n = buffer.Length / 2;
        if (_samples.Length < n) _samples = new float[n];
        _render(_samples, n);
        Dsp.ToPcm16(_samples, n, buffer);
        return n * 2;
    }

    public void Dispose()
    {
        try { _device?.Stop(); } catch { }
        try { _device?.Dispose(); } catch { }
    }
}
