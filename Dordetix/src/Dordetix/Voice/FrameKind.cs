namespace Dordetix.Voice;

/// <summary>What the jitter buffer hands the decoder for one 20 ms frame.</summary>
internal enum FrameKind
{
    /// <summary>The packet that was due.</summary>
    Normal,
    /// <summary>The packet that was due is lost; the next one carries its in-band FEC copy.</summary>
    Fec,
    /// <summary>Lost with nothing to recover it from: the decoder conceals it.</summary>
    Plc,
    /// <summary>Nothing to play: filling up, or the stream stopped.</summary>
    Silence
}
