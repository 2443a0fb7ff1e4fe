// Stand-in phone (see StandInPhone.cs): a live H.264 test pattern. Debian's ffmpeg encodes a
// lavfi source in real time to an Annex-B stream with access-unit delimiters; the stream is cut
// into access units, and SPS+PPS of the first keyframe are handed on as the codec config.
using System.Diagnostics;

namespace JalriTec.StandInPhone;

internal sealed class H264Source : IDisposable
{
    private readonly Process _p;
    private readonly Action<byte[], bool, long, byte[]?> _onAu;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _configSent;

    /// <param name="onAu">access unit, keyframe, pts in µs, codec config (first keyframe only)</param>
    public H264Source(string lavfi, int fps, int bitrate, Action<byte[], bool, long, byte[]?> onAu, Action<string> log)
    {
        _onAu = onAu;
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in new[]
        {
            "-hide_banner", "-nostdin", "-loglevel", "error", "-re", "-f", "lavfi", "-i", lavfi, "-c:v", "libx264", "-preset", "ultrafast",
            "-tune", "zerolatency", "-profile:v", "baseline", "-pix_fmt", "yuv420p", "-g", fps.ToString(), "-b:v", bitrate.ToString(),
            "-x264-params", "aud=1", "-f", "h264", "-",
        }) psi.ArgumentList.Add(a);
        _p = Process.Start(psi)!;
        _ = Task.Run(ReadLoop);
        _ = Task.Run(async () =>
        {
            string? line;
            while ((line = await _p.StandardError.ReadLineAsync()) is not null) log("ffmpeg: " + line);
        });
    }

    private async Task ReadLoop()
    {
        var s = _p.StandardOutput.BaseStream;
        var buf = new byte[1 << 20];
        int n = 0, pos = 0;
        try
        {
            while (true)
            {
                if (n == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                int r = await s.ReadAsync(buf.AsMemory(n));
                if (r <= 0) return;
                n += r;
                // An access unit runs from one delimiter (NAL type 9) to the next.
                int start = 0;
                for (; pos + 3 < n; pos++)
                {
                    if (buf[pos] != 0 || buf[pos + 1] != 0 || buf[pos + 2] != 1 || (buf[pos + 3] & 0x1F) != 9) continue;
                    int cut = pos > start && buf[pos - 1] == 0 ? pos - 1 : pos;
                    if (cut > start) Emit(buf[start..cut]);
                    start = cut;
                    pos += 3;
                }
                Buffer.BlockCopy(buf, start, buf, 0, n - start);
                n -= start;
                pos -= start;
            }
        }
        catch (Exception) { }
    }

    private void Emit(byte[] au)
    {
        bool key = false;
        var config = new List<byte>();
        foreach (var (at, len) in Nals(au))
        {
            int type = au[at] & 0x1F;
            key |= type == 5;
            if (type is 7 or 8) config.AddRange([0, 0, 0, 1, .. au.AsSpan(at, len)]);
        }
        byte[]? csd = null;
        if (key && !_configSent && config.Count > 0) { csd = config.ToArray(); _configSent = true; }
        _onAu(au, key, _clock.Elapsed.Ticks / 10, csd);
    }

    /// <summary>The NAL units of an Annex-B buffer: offset of the header byte and length.</summary>
    private static IEnumerable<(int At, int Len)> Nals(byte[] b)
    {
        int prev = -1;
        for (int i = 0; i + 2 < b.Length; i++)
        {
            if (b[i] != 0 || b[i + 1] != 0 || b[i + 2] != 1) continue;
            if (prev >= 0) yield return (prev, (i > 0 && b[i - 1] == 0 ? i - 1 : i) - prev);
            prev = i + 3;
            i += 2;
        }
        if (prev >= 0 && prev < b.Length) yield return (prev, b.Length - prev);
    }

    public void Dispose()
    {
        try { _p.Kill(true); } catch { }
        _p.Dispose();
    }
}
