/*
 * Sound through PulseAudio's simple API (libpulse-simple.so.0): a sink fed with 16-bit PCM at the
 * rate Configure set, call playback that pulls 20 ms frames on its own thread and plays them (the
 * blocking write paces the pulls), and call capture that reads 20 ms frames of 16 kHz mono from
 * the default source on its own thread. Buffers are kept short so the sound stays close to live.
 */
using System.Runtime.InteropServices;
using JalriTec.Core;

namespace JalriTec.Platform.Linux;

/// <summary>Ein Wiedergabe- oder Aufnahmestrom von PulseAudio (16 bit little-endian).</summary>
internal sealed class PulseStream : IDisposable
{
    private const string Lib = "libpulse-simple.so.0";
    private const int Playback = 1, Record = 2, S16LE = 3;

    [StructLayout(LayoutKind.Sequential)] private struct SampleSpec { public int Format; public uint Rate; public byte Channels; }
    [StructLayout(LayoutKind.Sequential)] private struct BufferAttr { public uint MaxLength, TLength, PreBuf, MinReq, FragSize; }

    [DllImport(Lib)] private static extern nint pa_simple_new(string? server, string name, int dir, string? dev,
        string streamName, ref SampleSpec ss, nint map, ref BufferAttr attr, out int error);
    [DllImport(Lib)] private static extern int pa_simple_write(nint s, byte[] data, nuint bytes, out int error);
    [DllImport(Lib)] private static extern int pa_simple_read(nint s, byte[] data, nuint bytes, out int error);
    [DllImport(Lib)] private static extern void pa_simple_free(nint s);
    [DllImport("libpulse.so.0")] private static extern nint pa_strerror(int error);

    private nint _handle;

    /// <summary>Öffnet einen Strom; bufferBytes ist die Pufferlänge (Wiedergabe) bzw. Blockgröße (Aufnahme).</summary>
    public PulseStream(bool record, string name, int rate, int channels, int bufferBytes)
    {
        var ss = new SampleSpec { Format = S16LE, Rate = (uint)rate, Channels = (byte)channels };
        // uint.MaxValue lässt PulseAudio den Wert wählen.
        var attr = new BufferAttr { MaxLength = uint.MaxValue, TLength = record ? uint.MaxValue : (uint)bufferBytes,
            PreBuf = uint.MaxValue, MinReq = uint.MaxValue, FragSize = record ? (uint)bufferBytes : uint.MaxValue };
        _handle = pa_simple_new(null, "JalriTec", record ? Record : Playback, null, name, ref ss, 0, ref attr, out var err);
        if (_handle == 0) throw new IOException("PulseAudio: " + Marshal.PtrToStringUTF8(pa_strerror(err)));
    }

    public void Write(byte[] data)
    {
        lock (this)
            if (_handle != 0 && pa_simple_write(_handle, data, (nuint)data.Length, out var err) < 0)
                throw new IOException("PulseAudio: " + Marshal.PtrToStringUTF8(pa_strerror(err)));
    }

    public byte[] Read(int bytes)
    {
        var buf = new byte[bytes];
        lock (this)
            if (_handle != 0 && pa_simple_read(_handle, buf, (nuint)bytes, out var err) < 0)
                throw new IOException("PulseAudio: " + Marshal.PtrToStringUTF8(pa_strerror(err)));
        return buf;
    }

    public void Dispose() { lock (this) { if (_handle != 0) pa_simple_free(_handle); _handle = 0; } }
}

/// <summary>Ausgabe für Ton vom Handy und Klingelton.</summary>
internal sealed class PulseSink(string name) : IAudioSink
{
    private PulseStream? _stream;
    private (int Rate, int Channels) _format;

    public void Configure(int rate, int channels)
    {
        if (_stream is not null && _format == (rate, channels)) return;
        _stream?.Dispose();
        _format = (rate, channels);
        // 100 ms Puffer: kurz genug für Bild und Ton, lang genug gegen Aussetzer.
        _stream = new PulseStream(false, name, rate, channels, rate * channels * 2 / 10);
    }

    public void Feed(byte[] pcm) => _stream?.Write(pcm);

    public void Dispose() => _stream?.Dispose();
}

/// <summary>Gemeinsamer Teil von Anruf-Wiedergabe und -Aufnahme: ein Strom und ein Thread, der ihn bedient.</summary>
internal abstract class PulseCallStream : IDisposable
{
    private volatile bool _stop;
    private Thread? _thread;

    protected void Run(bool record, Action<PulseStream> step)
    {
        // Der Strom wird hier geöffnet, damit ein Fehler beim Aufrufer ankommt.
        var stream = new PulseStream(record, record ? "Anruf (Mikrofon)" : "Anruf", Protocol.CallRate, 1, Protocol.CallFrameBytes * (record ? 1 : 3));
        _thread = new Thread(() =>
        {
            try { while (!_stop) step(stream); }
            catch (Exception) { }
            finally { stream.Dispose(); }
        }) { IsBackground = true, Name = record ? "JalriTec-CallCapture" : "JalriTec-CallPlayback" };
        _thread.Start();
    }

    public void Dispose() { _stop = true; _thread?.Join(500); }
}

/// <summary>Anrufton vom Handy: holt alle 20 ms einen Rahmen und spielt ihn ab.</summary>
internal sealed class PulseCallPlayback : PulseCallStream, ICallPlayback
{
    public void Start(Func<byte[]> pull) => Run(false, s => s.Write(pull()));
}

/// <summary>Mikrofon für Anrufe: 20-ms-Rahmen, 16 kHz mono.</summary>
internal sealed class PulseCallCapture : PulseCallStream, ICallCapture
{
    public void Start(Action<byte[]> onFrame) => Run(true, s => onFrame(s.Read(Protocol.CallFrameBytes)));
}
