/*
 * Smooths playback of fixed-size audio frames: a producer calls Push, a consumer calls Pull once
 * per frame slot, and both share one queue under a lock. Pull holds back output until Target
 * frames are queued. Each underrun raises Target, and 500 clean pulls in a row lower it.
 */
namespace JalriTec.Core;

/// <summary>
/// Jitter buffer for fixed-size PCM frames; the target depth adapts between
/// MinFrames and MaxFrames.
/// </summary>
public sealed class JitterBuffer
{
    public const int MinFrames = 3;
    public const int MaxFrames = 5;

    private readonly Queue<byte[]> _q = new();
    private readonly object _lock = new();
    private bool _buffering = true;
    private byte[]? _last;
    private bool _concealed;
    private int _okPulls;

    public int Underruns { get; private set; }
    public int Dropped { get; private set; }
    public int Target { get; private set; } = 4;

    public int Depth
    {
        get { lock (_lock) return _q.Count; }
    }

    public void Push(byte[] frame)
    {
        if (frame.Length != Protocol.CallFrameBytes)
        {
            var padded = new byte[Protocol.CallFrameBytes];
            Array.Copy(frame, padded, Math.Min(frame.Length, padded.Length));
            frame = padded;
        }
        lock (_lock)
        {
            _q.Enqueue(frame);
            // An overflow trims the queue back to Target, not to the threshold. With Target 4, the
            // ninth queued frame drops the five oldest.
            if (_q.Count > Target + 4)
            {
                while (_q.Count > Target)
                {
                    _q.Dequeue();
                    Dropped++;
                }
            }
        }
    }

    public byte[] Pull()
    {
        lock (_lock)
        {
            if (_buffering)
            {
                if (_q.Count < Target) return new byte[Protocol.CallFrameBytes];
                _buffering = false;
            }
            // After an underrun, one attenuated copy of the last frame fills the gap. Silence
            // follows until the queue refills to Target.
            if (_q.Count == 0)
            {
                Underruns++;
                _okPulls = 0;
                _buffering = true;
                if (Target < MaxFrames) Target++;
                if (_last is not null && !_concealed)
                {
                    _concealed = true;
                    return Attenuate(_last);
                }
                return new byte[Protocol.CallFrameBytes];
            }
            _concealed = false;
            var frame = _q.Dequeue();
            _last = frame;
            // The counter only grows over consecutive successful pulls, because every underrun
            // zeroes it.
            if (++_okPulls >= 500 && Target > MinFrames)
            {
                Target--;
                _okPulls = 0;
            }
            return frame;
        }
    }

    /// <summary>
    /// Target and the Underruns and Dropped counters keep their values, so the learned depth
    /// survives a reset.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _q.Clear();
            _buffering = true;
            _last = null;
            _okPulls = 0;
        }
    }

    /// <summary>The frame at half volume, 16-bit little-endian samples.</summary>
    private static byte[] Attenuate(byte[] frame)
    {
        var result = new byte[frame.Length];
        for (int i = 0; i + 1 < frame.Length; i += 2)
        {
            // Division truncates toward zero, so -3 becomes -1. A trailing odd byte is left zero.
            short sample = (short)(frame[i] | frame[i + 1] << 8);
            sample /= 2;
            result[i] = (byte)sample;
            result[i + 1] = (byte)(sample >> 8);
        }
        return result;
    }
}
