namespace JalriTec.Core;

/// <summary>
/// Call audio format proposed by the phone: codec, rate, channels and frame size.
/// Supported is true only for 16 kHz mono pcm16 in 20 ms frames.
/// </summary>
public sealed record CallAudioFormat(string Codec, int Rate, int Channels, int FrameMs)
{
    /// <summary>
    /// Codec comparison is ordinal and case-sensitive, so "PCM16" is not supported.
    /// </summary>
    public bool Supported =>
        Codec == "pcm16" && Rate == Protocol.CallRate && Channels == 1 && FrameMs == Protocol.CallFrameMs;
}
