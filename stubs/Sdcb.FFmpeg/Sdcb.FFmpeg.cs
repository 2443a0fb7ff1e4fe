// Stand-in for the Sdcb.FFmpeg package, which no registry serves. It holds only the types and
// members that JalriTec's Video/ code calls and hands each one on to FFmpeg.AutoGen 7.1.1 over the
// system's FFmpeg 5.1 libraries (Debian 12: libavcodec59, libswscale6, libavutil57).
using AG = global::FFmpeg.AutoGen;

#pragma warning disable CS8981 // lower-case type name, as the callers spell it

namespace Sdcb.FFmpeg.Raw
{
    public struct SwsContext { }

    public enum AVPixelFormat
    {
        AV_PIX_FMT_YUV420P = (int)AG.AVPixelFormat.AV_PIX_FMT_YUV420P,
        AV_PIX_FMT_YUYV422 = (int)AG.AVPixelFormat.AV_PIX_FMT_YUYV422,
        AV_PIX_FMT_BGRA = (int)AG.AVPixelFormat.AV_PIX_FMT_BGRA,
    }

    public enum AVCodecID { AV_CODEC_ID_H264 = (int)AG.AVCodecID.AV_CODEC_ID_H264 }

    [Flags]
    public enum AV_CODEC_FLAG { AV_CODEC_FLAG_LOW_DELAY = AG.ffmpeg.AV_CODEC_FLAG_LOW_DELAY }

    public static unsafe class ffmpeg
    {
        public const int AV_LOG_ERROR = AG.ffmpeg.AV_LOG_ERROR;

        /// <summary>Folders searched for libavcodec.so.59: a bundled copy first, then the system's.</summary>
        private static readonly string[] Folders = ["/usr/lib/jalritec", "/usr/lib/x86_64-linux-gnu", "/usr/lib/aarch64-linux-gnu", "/usr/lib"];

        static ffmpeg()
        {
            AG.ffmpeg.LibraryVersionMap["avcodec"] = 59;
            AG.ffmpeg.LibraryVersionMap["avutil"] = 57;
            AG.ffmpeg.LibraryVersionMap["swscale"] = 6;
            AG.ffmpeg.RootPath = Folders.FirstOrDefault(d => File.Exists(Path.Combine(d, "libavcodec.so.59"))) ?? Folders[1];
            // Functions resolve on first call, so a missing library shows up there, not here.
            AG.DynamicallyLoadedBindings.Initialize();
        }

        /// <summary>Runs the loader set-up above before the first native call of another type.</summary>
        internal static void Load() { }

        public static void av_log_set_level(int level) => AG.ffmpeg.av_log_set_level(level);
        public static uint avcodec_version() => AG.ffmpeg.avcodec_version();
        public static uint swscale_version() => AG.ffmpeg.swscale_version();

        public static SwsContext* sws_getCachedContext(SwsContext* context, int srcW, int srcH, AVPixelFormat srcFormat,
            int dstW, int dstH, AVPixelFormat dstFormat, int flags, void* srcFilter, void* dstFilter, double* param)
            => (SwsContext*)AG.ffmpeg.sws_getCachedContext((AG.SwsContext*)context, srcW, srcH, (AG.AVPixelFormat)srcFormat,
                dstW, dstH, (AG.AVPixelFormat)dstFormat, flags, (AG.SwsFilter*)srcFilter, (AG.SwsFilter*)dstFilter, param);

        public static int sws_scale(SwsContext* c, byte*[] src, int[] srcStride, int srcSliceY, int srcSliceH, byte*[] dst, int[] dstStride)
            => AG.ffmpeg.sws_scale((AG.SwsContext*)c, src, srcStride, srcSliceY, srcSliceH, dst, dstStride);

        public static void sws_freeContext(SwsContext* c) => AG.ffmpeg.sws_freeContext((AG.SwsContext*)c);

        internal static void Check(int ret, string what)
        {
            if (ret < 0) throw new InvalidOperationException($"{what} fehlgeschlagen ({ret}).");
        }
    }
}

namespace Sdcb.FFmpeg.Codecs
{
    using Sdcb.FFmpeg.Raw;
    using Sdcb.FFmpeg.Utils;

    public sealed unsafe class Codec
    {
        internal readonly AG.AVCodec* Pointer;

        private Codec(AG.AVCodec* p) => Pointer = p;

        public static Codec FindDecoderById(AVCodecID id)
        {
            ffmpeg.Load();
            var p = AG.ffmpeg.avcodec_find_decoder((AG.AVCodecID)id);
            return p != null ? new Codec(p) : throw new InvalidOperationException($"Kein Decoder für {id}.");
        }
    }

    public sealed unsafe class CodecContext : IDisposable
    {
        private AG.AVCodecContext* _p;

        public CodecContext(Codec codec) => _p = AG.ffmpeg.avcodec_alloc_context3(codec.Pointer);

        /// <summary>Set through the "flags" option, which does not depend on the struct's layout.</summary>
        public AV_CODEC_FLAG Flags
        {
            set => ffmpeg.Check(AG.ffmpeg.av_opt_set_int(_p, "flags", (long)value, 0), "flags");
        }

        public void Open(Codec codec) => ffmpeg.Check(AG.ffmpeg.avcodec_open2(_p, codec.Pointer, null), "avcodec_open2");

        /// <summary>Returns FFmpeg's result: negative when the packet is refused.</summary>
        public int SendPacket(Packet packet) => AG.ffmpeg.avcodec_send_packet(_p, packet.Pointer);

        /// <summary>Returns 0 when a frame was written, negative when none is ready (or on error).</summary>
        public int ReceiveFrame(Frame frame) => AG.ffmpeg.avcodec_receive_frame(_p, frame.Pointer);

        public void Dispose()
        {
            var p = _p;
            AG.ffmpeg.avcodec_free_context(&p);
            _p = null;
        }
    }

    public sealed unsafe class Packet : IDisposable
    {
        internal AG.AVPacket* Pointer;

        public Packet()
        {
            ffmpeg.Load();
            Pointer = AG.ffmpeg.av_packet_alloc();
        }

        /// <summary>Unowned bytes: FFmpeg copies them when the packet is sent.</summary>
        public nint Data { get => (nint)Pointer->data; set => Pointer->data = (byte*)value; }
        public int Size { get => Pointer->size; set => Pointer->size = value; }

        public void Dispose()
        {
            var p = Pointer;
            AG.ffmpeg.av_packet_free(&p);
            Pointer = null;
        }
    }
}

namespace Sdcb.FFmpeg.Utils
{
    using Sdcb.FFmpeg.Raw;

    public sealed unsafe class Frame : IDisposable
    {
        internal AG.AVFrame* Pointer;

        public Frame()
        {
            ffmpeg.Load();
            Pointer = AG.ffmpeg.av_frame_alloc();
        }

        public int Width => Pointer->width;
        public int Height => Pointer->height;
        public int Format => Pointer->format;
        /// <summary>The eight plane pointers and their line sizes.</summary>
        public ReadOnlySpan<nint> Data => new(&Pointer->data, 8);
        public ReadOnlySpan<int> Linesize => new(&Pointer->linesize, 8);

        public void Dispose()
        {
            var p = Pointer;
            AG.ffmpeg.av_frame_free(&p);
            Pointer = null;
        }
    }
}
