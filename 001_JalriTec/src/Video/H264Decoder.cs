/*
 * Wraps an FFmpeg H.264 decoder for Annex B access units and converts decoded pictures with
 * swscale. Decode holds units that carry only parameter sets until a unit with a slice arrives. It
 * then sends the combined bytes to the codec and invokes a callback for each frame received.
 * Inside that callback the frame can be read through Width, Height, CopyBgra or ScaleTo. Each
 * conversion method keeps its own cached swscale context, and Dispose frees both along with the
 * frame, packet and codec.
 */
using System;
using Sdcb.FFmpeg.Codecs;
using Sdcb.FFmpeg.Raw;
using Sdcb.FFmpeg.Utils;

namespace JalriTec.Video;

/// <summary>
/// H.264-Decoder auf Basis von FFmpeg, mit Umrechnung der Frames per swscale.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private readonly CodecContext _codec;
    private readonly Frame _frame = new();
    private readonly Packet _packet = new();
    private unsafe SwsContext* _sws;
    private byte[]? _pending;
    private int _errors;

    public int Width => _frame.Width;
    public int Height => _frame.Height;

    public H264Decoder()
    {
        try
        {
            // A failure to set the log level is ignored, so construction still reaches codec
            // setup.
            ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
        }
        catch { }
        
        var codec = Codec.FindDecoderById(AVCodecID.AV_CODEC_ID_H264);
        // Low-delay mode lets the codec return frames without waiting on later ones for
        // reordering.
        _codec = new CodecContext(codec)
        {
            Flags = AV_CODEC_FLAG.AV_CODEC_FLAG_LOW_DELAY
        };
        _codec.Open(codec);
    }

    /// <summary>
    /// Returns null when both native libraries answer a version call, otherwise the exception
    /// message, so callers can check availability before constructing.
    /// </summary>
    public static string? Probe()
    {
        try
        {
            _ = ffmpeg.avcodec_version();
            _ = ffmpeg.swscale_version();
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Scans for 3- or 4-byte start codes and tests the NAL unit type in the low five bits of the
    /// following byte; types 1 to 5 are coded slices. After 00 00 00 01 67 the type is 7 and
    /// scanning goes on; after 00 00 01 65 it is 5 and the method returns true.
    /// </summary>
    public static bool HasSlice(ReadOnlySpan<byte> b)
    {
        for (var i = 0; i + 3 < b.Length; i++)
        {
            if (b[i] != 0 || b[i + 1] != 0) continue;
            var o = b[i + 2] == 1 ? i + 3 : (b[i + 2] == 0 && b[i + 3] == 1 ? i + 4 : -1);
            if (o >= 0 && o < b.Length)
            {
                var t = b[o] & 0x1F;
                if (t is >= 1 and <= 5) return true;
                i = o;
            }
        }
        return false;
    }

    /// <summary>
    /// Decodes one access unit and calls onFrame for each frame it yields; false when the decoder
    /// refuses it. Units without a slice (parameter sets) are held and sent with the next slice.
    /// </summary>
    public unsafe bool Decode(ReadOnlySpan<byte> au, Action onFrame)
    {
        if (!HasSlice(au)) { _pending = _pending == null ? au.ToArray() : [.. _pending, .. au]; return true; }
        // Held parameter sets go in front of the slice and are cleared even if the codec then
        // refuses the packet.
        if (_pending != null) { au = (byte[])[.. _pending, .. au]; _pending = null; }
        // The packet points into the pinned span only inside this block, so SendPacket has to run
        // here.
        fixed (byte* p = au)
        {
            _packet.Data = (nint)p;
            _packet.Size = au.Length;
            if (_codec.SendPacket(_packet) < 0) return false;
        }
        while (_codec.ReceiveFrame(_frame) == 0) onFrame();
        return true;
    }

    public unsafe void CopyBgra(nint dst, int stride)
    {
        var w = _frame.Width;
        var h = _frame.Height;
        // The cached context is reused while the source size and format stay the same; the output
        // keeps the frame's size, in BGRA.
        _sws = ffmpeg.sws_getCachedContext(_sws, w, h, (AVPixelFormat)_frame.Format,
            w, h, AVPixelFormat.AV_PIX_FMT_BGRA, 2, null, null, null);
        if (_sws == null) throw new InvalidOperationException("swscale nicht verfügbar.");

        var src = new byte*[] {(byte*)_frame.Data[0], (byte*)_frame.Data[1], (byte*)_frame.Data[2], (byte*)_frame.Data[3]};
        var sl = new int[] {_frame.Linesize[0], _frame.Linesize[1], _frame.Linesize[2], _frame.Linesize[3]};
        var d = new byte*[] {(byte*)dst, null, null, null};
        var ds = new int[] {stride, 0, 0, 0};
        ffmpeg.sws_scale(_sws, src, sl, 0, h, d, ds);
    }

    /// <summary>
    /// Kept apart from _sws so that alternating BGRA and target-format conversions do not rebuild
    /// one shared cached context each time.
    /// </summary>
    private unsafe SwsContext* _swsOut;

    /// <summary>Skaliert den letzten Frame direkt ins angegebene Zielformat/-buffer (z. B. YUY2 oder YUV420P).</summary>
    public unsafe void ScaleTo(AVPixelFormat fmt, int dw, int dh, byte* d0, int s0,
        byte* d1 = null, int s1 = 0, byte* d2 = null, int s2 = 0)
    {
        var w = _frame.Width;
        var h = _frame.Height;
        _swsOut = ffmpeg.sws_getCachedContext(_swsOut, w, h, (AVPixelFormat)_frame.Format, dw, dh, fmt,
            2, null, null, null);
        if (_swsOut == null) throw new InvalidOperationException("swscale nicht verfügbar.");

        var src = new byte*[] {(byte*)_frame.Data[0], (byte*)_frame.Data[1], (byte*)_frame.Data[2], (byte*)_frame.Data[3]};
        var sl = new int[] {_frame.Linesize[0], _frame.Linesize[1], _frame.Linesize[2], _frame.Linesize[3]};
        // Unused destination planes stay null with zero stride; a single-plane format such as YUY2
        // passes only d0 and s0.
        var d = new byte*[] {d0, d1, d2, null};
        var ds = new int[] {s0, s1, s2, 0};
        ffmpeg.sws_scale(_swsOut, src, sl, 0, h, d, ds);
    }

    public unsafe void Dispose()
    {
        if (_swsOut != null)
        {
            ffmpeg.sws_freeContext(_swsOut);
            _swsOut = null;
        }
        if (_sws != null)
        {
            ffmpeg.sws_freeContext(_sws);
            _sws = null;
        }
        _frame.Dispose();
        _packet.Dispose();
        _codec.Dispose();
    }
}
