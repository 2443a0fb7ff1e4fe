/*
 * Keeps a YUY2 output image at the camera size and draws decoded frames into it. Render places
 * each frame in a rectangle from Webcam.Fit and clears to black when that rectangle changes.
 * Unrotated frames are scaled straight into the output. Rotated ones are scaled into a YUV420P
 * scratch buffer and copied one pixel pair at a time using rotated coordinates. Dim fades the
 * current image toward black until the next Render, and PreviewBgra converts the whole output for
 * display.
 */
using System;
using Sdcb.FFmpeg.Raw;
using JalriTec.Core;

namespace JalriTec.Video;

/// <summary>
/// Rendert dekodierte Frames in einen YUY2-Ausgabepuffer für die virtuelle Kamera: skalieren, rotieren, einpassen, dimmen.
/// </summary>
public sealed unsafe class WebcamRenderer : IDisposable
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Two bytes per pixel; 1280x720 needs 1843200 bytes.
    /// </summary>
    private readonly byte[] _out;
    private byte[] _tmp = Array.Empty<byte>();
    /// <summary>
    /// A negative position never matches a real fit, so the first Render clears the output.
    /// </summary>
    private FitRect _lastFit = new(-1, -1, 0, 0);

    private SwsContext* _swsPreview;
    private bool _dimmed;

    public WebcamRenderer(int width, int height)
    {
        Width = width;
        Height = height;
        _out = new byte[width * height * 2];
        Fill(16, 128, 16, 128);
    }

    public ReadOnlySpan<byte> Output => _out;
    public bool Dimmed => _dimmed;
    public void Black() { Fill(16, 128, 16, 128); _lastFit = new FitRect(-1, -1, 0, 0); }

    private void Fill(byte y0, byte u, byte y1, byte v)
    {
        fixed (byte* p = _out)
        {
            // One 32-bit value holds a YUY2 pixel pair in memory order Y0 U Y1 V on little-endian
            // hardware; 16 and 128 give black.
            var v32 = (uint)(y0 | (u << 8) | (y1 << 16) | (v << 24));
            var q = (uint*)p;
            for (int i = 0, n = _out.Length / 4; i < n; i++) q[i] = v32;
        }
    }

    public void Dim()
    {
        if (_dimmed) return;
        _dimmed = true;
        fixed (byte* p = _out)
            for (int i = 0; i < _out.Length; i += 2)
            {
                // Moves luma and chroma a quarter of the way toward black and neutral: Y 235
                // becomes 70 and U 240 becomes 156.
                p[i] = (byte)(16 + (p[i] - 16) / 4);
                p[i + 1] = (byte)(128 + (p[i + 1] - 128) / 4);
            }
    }

    public void Render(H264Decoder d, int rotation)
    {
        var sw = d.Width;
        var sh = d.Height;
        if (sw <= 0 || sh <= 0)
        {
            return;
        }

        // Normalizes to 0, 90, 180 or 270: -90 gives 270 and 100 gives 90.
        rotation = (rotation % 360 + 360) % 360 / 90 * 90;
        var fit = Webcam.Fit(sw, sh, rotation, Width, Height);
        // Clearing also removes a dimmed picture and any borders left from an earlier fit.
        if (fit != _lastFit || _dimmed) { Black(); _lastFit = fit; }
        _dimmed = false;

        var stride = Width * 2;
        fixed (byte* dst0 = _out)
        {
            var dst = dst0 + fit.Y * stride + fit.X * 2;

            if (rotation == 0)
            {
                d.ScaleTo(AVPixelFormat.AV_PIX_FMT_YUYV422, fit.W, fit.H, dst, stride);
                return;
            }

            // For 90 and 270 the scaled source has its width and height swapped relative to the
            // target rectangle.
            var tw = rotation == 180 ? fit.W : fit.H;
            var th = rotation == 180 ? fit.H : fit.W;

            // YUV420P needs a full luma plane plus two quarter-size chroma planes, so a 720x1280
            // source needs 1382400 bytes.
            var need = tw * th * 3 / 2;
            if (_tmp.Length < need) _tmp = new byte[need];
            fixed (byte* tmp0 = _tmp)
            {
                var y = tmp0;
                var u = tmp0 + tw * th;
                var v = u + tw * th / 4;
                var cw = tw / 2;
                d.ScaleTo(AVPixelFormat.AV_PIX_FMT_YUV420P, tw, th, y, tw, u, cw, v, cw);

                // Each step fills two output pixels; the two luma samples are looked up
                // separately, but both share the chroma of the first sample's 2x2 block.
                for (var row = 0; row < fit.H; row++)
                {
                    var line = dst + (long)row * stride;
                    for (var col = 0; col < fit.W; col += 2)
                    {
                        int sx0, sy0, sx1, sy1;
                        switch (rotation)
                        {
                            case 90:
                                // With 90, output (0, 0) reads source (0, th - 1), the bottom-left
                                // corner.
                                sx0 = row; sy0 = th - 1 - col; sx1 = row; sy1 = th - 2 - col;
                                break;
                            case 180:
                                sx0 = tw - 1 - col; sy0 = th - 1 - row; sx1 = tw - 2 - col; sy1 = sy0;
                                break;
                            default:
                                sx0 = tw - 1 - row; sy0 = col; sx1 = sx0; sy1 = col + 1;
                                break;
                        }
                        var c = (sy0 >> 1) * cw + (sx0 >> 1);
                        line[col * 2] = y[sy0 * tw + sx0];
                        line[col * 2 + 1] = u[c];
                        line[col * 2 + 2] = y[sy1 * tw + sx1];
                        line[col * 2 + 3] = v[c];
                    }
                }
            }
        }
    }

    public unsafe void PreviewBgra(byte* dst, int dstStride, int pw, int ph)
    {
        _swsPreview = ffmpeg.sws_getCachedContext(_swsPreview, Width, Height, AVPixelFormat.AV_PIX_FMT_YUYV422,
            pw, ph, AVPixelFormat.AV_PIX_FMT_BGRA, 2, null, null, null);
        // Without a context the preview buffer is left unchanged.
        if (_swsPreview == null) return;

        fixed (byte* src = _out)
        {
            var s = new byte*[] { src, null, null, null };
            var sl = new int[] { Width * 2, 0, 0, 0 };
            var d = new byte*[] { dst, null, null, null };
            var ds = new int[] { dstStride, 0, 0, 0 };
            // Converts the full output, black borders included, reading it with the YUY2 stride of
            // Width*2.
            ffmpeg.sws_scale(_swsPreview, s, sl, 0, Height, d, ds);
        }
    }

    public unsafe void Dispose()
    {
        if (_swsPreview != null) { ffmpeg.sws_freeContext(_swsPreview); _swsPreview = null; }
    }
}
