/*
 * Moves H.264 data from a bounded queue through a background decode thread into a virtual camera.
 * Frame and Config enqueue items. The thread decodes them, renders each picture to the camera
 * format and writes it under _lock, which also guards the timer and Dispose. A 100 ms timer
 * rewrites the last image when nothing was written for 200 ms, and dims it once frames have
 * stopped for longer than Webcam.Stall. A downscaled BGRA preview is rebuilt at most about every
 * 66 ms, and PreviewReady fires once per CopyPreview.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using JalriTec.Core;
using JalriTec.Platform;

namespace JalriTec.Video;

/// <summary>
/// Dekodiert eingehende H.264-Pakete auf einem eigenen Thread und schreibt die Bilder in die virtuelle Kamera.
/// </summary>
public sealed class WebcamPipeline : IDisposable
{
    private readonly object _lock = new();

    /// <summary>
    /// Holds up to 90 items; an item carries either codec data in Csd or a frame in Data.
    /// </summary>
    private readonly BlockingCollection<(ReadOnlyMemory<byte> Data, byte[]? Csd)> _queue = new(90);

    private readonly IVirtualCamera _camera;
    private readonly WebcamRenderer _renderer;
    private readonly Thread _thread;
    private readonly Timer _keepAlive;
    private readonly Action _requestKeyframe;
    private readonly Action<string> _onError;
    /// <summary>
    /// Starts at construction time, so the stall check measures from creation until the first
    /// frame.
    /// </summary>
    private long _lastFrame = Environment.TickCount64;
    private long _lastWrite;
    private long _lastPreview;
    private long _framesWritten;
    private long _framesDecoded;
    private byte[]? _preview;
    private int _previewPending;
    private volatile bool _disposed;

    public const int PreviewWidth = 640;
    public bool PreviewEnabled { get; set; } = true;
    public volatile int Rotation;

    public string Device => _camera.Device;
    public int Width => _renderer.Width;
    public int Height => _renderer.Height;

    public long FramesWritten => Interlocked.Read(ref _framesWritten);
    public long FramesDecoded => Interlocked.Read(ref _framesDecoded);
    public double Fps { get; private set; }
    public event Action? PreviewReady;

    public WebcamPipeline(IVirtualCamera camera, int width, int height,
        Action requestKeyframe, Action<string> onError)
    {
        _camera = camera;
        _renderer = new WebcamRenderer(width, height);
        _requestKeyframe = requestKeyframe;
        _onError = onError;

        // Writes the renderer's initial black picture, so the camera has an image before any frame
        // decodes.
        lock (_lock) Write();
        _thread = new Thread(DecodeLoop) { IsBackground = true, Name = "JalriTec-Webcam" };
        _thread.Start();
        _keepAlive = new Timer(_ => KeepAlive(), null, 100, 100);
    }

    public void Config(byte[] csd)
    {
        // Guarded like Frame: codec data that arrives after disposal is dropped.
        if (_disposed || _queue.IsAddingCompleted) return;
        try { _queue.TryAdd((default, csd)); }
        catch (InvalidOperationException) { }
    }

    public void Frame(ReadOnlyMemory<byte> data)
    {
        if (_disposed || _queue.IsAddingCompleted) return;
        try
        {
            // When the queue is full the frame is dropped and a keyframe is requested, because the
            // frames that follow would reference the lost one. A CompleteAdding call that races
            // the check above surfaces as InvalidOperationException and is ignored.
            if (!_queue.TryAdd((data, null))) _requestKeyframe();
        }
        catch (InvalidOperationException) { }
    }

    private void DecodeLoop()
    {
        H264Decoder? decoder = null;
        long fpsStart = Environment.TickCount64, fpsCount = 0;
        try
        {
            decoder = new H264Decoder();
            foreach (var (data, csd) in _queue.GetConsumingEnumerable())
            {
                // Codec data has no slice, so the decoder holds it and puts it in front of the
                // next frame.
                if (csd != null) { decoder.Decode(csd, () => { }); continue; }
                // A refused frame triggers a keyframe request so that decoding can recover.
                if (!decoder.Decode(data.Span, () =>
                {
                    lock (_lock)
                    {
                        if (_disposed) return;
                        _renderer.Render(decoder, Rotation);
                        Write();
                    }
                    Interlocked.Increment(ref _framesDecoded);
                    _lastFrame = Environment.TickCount64;
                    fpsCount++;
                    var now = Environment.TickCount64;
                    // FPS is frames counted over a window of at least one second: 45 frames in
                    // 1500 ms gives 30.
                    if (now - fpsStart >= 1000) { Fps = fpsCount * 1000.0 / (now - fpsStart); fpsStart = now; fpsCount = 0; }
                    MakePreview(false);
                }))
                    _requestKeyframe();
            }
        }
        catch (Exception ex)
        {
            // Errors after disposal are not reported; the loop still ends and frees the decoder.
            if (!_disposed) _onError("Videofehler: " + ex.Message);
        }
        finally
        {
            decoder?.Dispose();
        }
    }

    private void Write()
    {
        // Failures go to onError instead of propagating, and _lastWrite advances only on success,
        // so the timer retries soon.
        try { _camera.Write(_renderer.Output); _lastWrite = Environment.TickCount64; Interlocked.Increment(ref _framesWritten); }
        catch (Exception ex) { _onError(ex.Message); }
    }

    private void KeepAlive()
    {
        var now = Environment.TickCount64;
        if (_disposed) return;
        // Skips when a write happened within the last 200 ms, so during live video the timer does
        // nothing.
        if (now - _lastWrite < 200) return;
        lock (_lock)
        {
            if (_disposed) return;
            // Dims only once per stall, since Dimmed stays true until the next rendered frame, and
            // forces a preview so the dimmed image is shown.
            if (now - _lastFrame > Webcam.Stall.TotalMilliseconds && !_renderer.Dimmed)
            {
                _renderer.Dim();
                Fps = 0;
                MakePreview(true);
            }
            Write();
        }
    }

    private unsafe void MakePreview(bool force)
    {
        if (!PreviewEnabled) return;
        var now = Environment.TickCount64;
        if (!force && now - _lastPreview < 66) return;
        _lastPreview = now;
        // The lock can be entered again when this is called from KeepAlive, which already holds
        // _lock.
        lock (_lock)
        {
            if (_disposed) return;
            // Preview height keeps the output aspect ratio: 1280x720 gives 640x360, a 921600-byte
            // BGRA buffer.
            var ph = PreviewWidth * _renderer.Height / _renderer.Width;
            var dst = new byte[PreviewWidth * ph * 4];
            fixed (byte* d = dst)
                _renderer.PreviewBgra(d, PreviewWidth * 4, PreviewWidth, ph);
            // A fresh array is published each time, so a reader holding the previous one never
            // sees it overwritten mid-copy.
            Volatile.Write(ref _preview, dst);
        }
        // Only the change from 0 to 1 raises the event, so listeners get one notification until
        // CopyPreview clears the flag.
        if (Interlocked.Exchange(ref _previewPending, 1) == 0)
            PreviewReady?.Invoke();
    }

    public int PreviewRows
    {
        get
        {
            var p = Volatile.Read(ref _preview);
            return p == null ? 0 : p.Length / (PreviewWidth * 4);
        }
    }

    public bool CopyPreview(nint dst, int stride)
    {
        // Clears the flag before reading, so a preview made during the copy raises PreviewReady
        // again.
        Interlocked.Exchange(ref _previewPending, 0);
        var p = Volatile.Read(ref _preview);
        if (p == null) return false;
        var row = PreviewWidth * 4;
        // Copies row by row because the destination stride can exceed 2560 bytes; dst must hold
        // PreviewRows rows at that stride.
        for (int y = 0, n = p.Length / row; y < n; y++)
            Marshal.Copy(p, y * row, dst + y * stride, row);
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The timer and queue stop first, and the thread gets up to two seconds to finish before
        // the camera and renderer are released under the lock.
        _keepAlive.Dispose();
        _queue.CompleteAdding();
        _thread.Join(2000);
        lock (_lock)
        {
            _disposed = true;
            _camera.Dispose();
            _renderer.Dispose();
        }
    }
}
