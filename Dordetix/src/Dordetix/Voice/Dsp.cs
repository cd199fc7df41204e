namespace Dordetix.Voice;

/// <summary>Sample arithmetic for 48 kHz mono float audio in [-1, 1].</summary>
public static class Dsp
{
    public static double Rms(float[] samples, int count)
    {
        if (count <= 0) return 0;
        double sum = 0;
        for (int i = 0; i < count; i++) sum += samples[i] * samples[i];
        return Math.Sqrt(sum / count);
    }

    /// <summary>Decibels below full scale; -100 for silence.</summary>
    public static double ToDb(double rms) => rms > 1e-5 ? 20 * Math.Log10(rms) : -100;

    /// <summary>Adds <paramref name="source"/> at <paramref name="gain"/> into <paramref name="destination"/>.</summary>
    internal static void Mix(float[] destination, float[] source, int count, float gain)
    {
        for (int i = 0; i < count; i++) destination[i] += source[i] * gain;
    }

    internal static void FromPcm16(ReadOnlySpan<byte> pcm, float[] destination)
    {
        for (int i = 0; i < pcm.Length / 2; i++)
            destination[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;
    }

    /// <summary>Writes 16-bit little-endian samples; the samples are already within [-1, 1].</summary>
    internal static void ToPcm16(float[] samples, int count, Span<byte> pcm)
    {
        for (int i = 0; i < count; i++)
        {
            short s = (short)(samples[i] * 32767);
            pcm[2 * i] = (byte)s;
            pcm[2 * i + 1] = (byte)(s >> 8);
        }
    }
}
