/*
 * Checks the H.264 path with real encoder output. Encode runs ffmpeg to produce an Annex B stream
 * and splits it into parameter sets and one access unit per frame. Those units feed
 * WebcamPipeline, which decodes into a recording virtual camera, and H264Decoder with
 * WebcamRenderer for rotation, fit and dimming. HasSlice is checked on hand-built byte arrays, and
 * Until polls because the pipeline's counters change after Frame returns.
 */
using System.Diagnostics;
using JalriTec.Core;
using JalriTec.Platform;
using JalriTec.Video;
using Xunit;

namespace JalriTec.Tests;

/// <summary>Die Regeln des Bildstroms: Slices erkennen, dekodieren, drehen und einpassen.</summary>
public class VideoTests
{
    [Fact]
    public void SlicesAreFoundBehindEitherStartCodeAndParameterSetsAreNot()
    {
        // A slice is a NAL unit of type 1 to 5, the low five bits of the byte after a 3- or 4-byte
        // start code; 0x65 gives type 5 and 0x41 type 1.
        Assert.True(H264Decoder.HasSlice([0, 0, 0, 1, 0x65, 0x88]));          // IDR
        Assert.True(H264Decoder.HasSlice([0, 0, 1, 0x41, 0x9A]));             // P-Slice, 3-Byte-Startcode
        // Parameter sets ahead of a slice do not hide it: the scan goes on to the third NAL unit.
        Assert.True(H264Decoder.HasSlice([0, 0, 0, 1, 0x67, 0x42, 0, 0, 1, 0x68, 0xCE, 0, 0, 1, 0x65, 0x88]));
        Assert.False(H264Decoder.HasSlice([0, 0, 0, 1, 0x67, 0x42, 0, 0, 0, 1, 0x68, 0xCE])); // SPS + PPS
        Assert.False(H264Decoder.HasSlice([0, 0, 0, 1, 0x06, 0x05]));         // SEI
        Assert.False(H264Decoder.HasSlice([0x65, 0x88, 0x84, 0x00]));         // kein Startcode
        // A bare start code with no NAL header byte counts as no slice, and so does an empty
        // array.
        Assert.False(H264Decoder.HasSlice([0, 0, 1]));
        Assert.False(H264Decoder.HasSlice([]));
    }

    [Fact]
    public void PipelineDecodesEachAccessUnitIntoTheCameraAndAsksForAKeyframeOnABadOne()
    {
        var (csd, units) = Encode("testsrc=size=64x48:rate=10", 3);
        var cam = new RecordingCamera();
        int keyframes = 0;
        string error = "";
        // The output is 96×64 with preview off; the callbacks count keyframe requests and keep the
        // last error.
        var pipe = new WebcamPipeline(cam, 96, 64, () => Interlocked.Increment(ref keyframes), e => error = e) { PreviewEnabled = false };
        try
        {
            pipe.Config(csd);
            foreach (var u in units) pipe.Frame(u);
            Until(() => pipe.FramesDecoded == 3);
            Assert.Equal(0, keyframes);
            // A slice header followed by garbage must not decode: the pipeline asks for exactly
            // one keyframe, counts no frame and reports no error.
            pipe.Frame(new byte[] { 0, 0, 0, 1, 0x65, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            Until(() => keyframes == 1);
            Assert.Equal(3, pipe.FramesDecoded);
            Assert.Equal("", error);
            // Each camera write is 96×64 pixels at 2 bytes each (YUYV), 12288 bytes; Sizes is read
            // under the same lock Write takes.
            lock (cam) Assert.All(cam.Sizes, n => Assert.Equal(96 * 64 * 2, n));
        }
        finally { pipe.Dispose(); }
    }

    [Fact]
    public void RenderTurnsClockwiseIntoTheFitLeavesTheBordersBlackAndDims()
    {
        // Schwarzes Bild mit weißem Quadrat oben links.
        var (csd, units) = Encode("color=c=black:s=64x48:r=10,drawbox=x=0:y=0:w=16:h=16:c=white:t=fill", 1);
        using var d = new H264Decoder();
        // Parameter sets alone decode without producing a picture, so the callback must not run.
        Assert.True(d.Decode(csd, () => Assert.Fail("Parametersätze ergeben kein Bild")));
        int frames = 0;
        Assert.True(d.Decode(units[0], () =>
        {
            frames++;
            Assert.Equal((64, 48), (d.Width, d.Height));
            using var r = new WebcamRenderer(96, 64);
            var f = default(FitRect);
            // Reads the luma byte at (x, y) relative to the fit rectangle; YUYV puts Y on every
            // even byte, so the row stride is 96*2.
            byte Y(int x, int y) => r.Output[(f.Y + y) * 96 * 2 + (f.X + x) * 2];
            // Ecke des Quadrats je Drehung: 0 oben links, 90 oben rechts, 180 unten rechts, 270 unten links.
            foreach (var (rot, right, bottom) in new[] { (0, false, false), (90, true, false), (180, true, true), (-90, false, true) })
            {
                r.Render(d, rot);
                // Fit gets the rotation normalised to 0–359, so -90 becomes 270.
                f = Webcam.Fit(64, 48, (rot + 360) % 360, 96, 64);
                // Samples 4 pixels inside the expected white corner and inside its opposite
                // corner, keeping off edge blending.
                Assert.True(Y(right ? f.W - 4 : 3, bottom ? f.H - 4 : 3) > 200, $"Ecke bei {rot}°");
                Assert.True(Y(right ? 3 : f.W - 4, bottom ? 3 : f.H - 4) < 40, $"Gegenecke bei {rot}°");
                // x = -f.X is output column 0, left of the picture, which must be black at luma
                // 16.
                Assert.Equal(16, Y(-f.X, f.H / 2));
            }
            r.Dim();
            // The last render was -90, whose white corner is bottom left; dimming must pull it
            // into 60–80.
            Assert.InRange(Y(3, f.H - 4), 60, 80);
        }));
        Assert.Equal(1, frames);
    }

    /// <summary>Encodes a lavfi source with Debian's ffmpeg; returns the parameter sets and one access unit per frame.</summary>
    private static (byte[] Csd, List<byte[]> Units) Encode(string source, int frames)
    {
        // No B-frames and one encoder thread, so each frame is one slice in decode order, written
        // as an Annex B byte stream to stdout.
        var psi = new ProcessStartInfo("ffmpeg", ["-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", source, "-frames:v", frames.ToString(),
            "-c:v", "libx264", "-bf", "0", "-threads", "1", "-pix_fmt", "yuv420p", "-bsf:v", "h264_mp4toannexb", "-f", "h264", "-"])
        { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var ms = new MemoryStream();
        // Stdout is read to the end before WaitForExit so the child cannot block on a full pipe.
        p.StandardOutput.BaseStream.CopyTo(ms);
        p.WaitForExit();
        var data = ms.ToArray();
        // One slice per frame (one thread): each unit ends after its slice.
        var units = new List<byte[]>();
        byte[]? csd = null;
        int start = 0;
        for (int i = 0; i + 3 < data.Length; i++)
        {
            // Only start codes followed by NAL types 1 to 5 cut the stream; parameter sets stay in
            // front of the first slice.
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1 || (data[i + 3] & 0x1F) is < 1 or > 5) continue;
            // A preceding zero means the 4-byte start code, so the cut moves back one byte and the
            // zero stays with the next unit.
            int s = i > 0 && data[i - 1] == 0 ? i - 1 : i;
            // Everything before the first slice becomes csd; each later slice closes the unit that
            // began at the previous one.
            if (csd == null) { csd = data[..s]; start = s; }
            else { units.Add(data[start..s]); start = s; }
        }
        // The last unit runs to the end of the data.
        units.Add(data[start..]);
        Assert.Equal(frames, units.Count);
        return (csd!, units);
    }

    private static void Until(Func<bool> ok)
    {
        // Waits up to 10 s, then asserts once more so a timeout fails with the condition false.
        for (var sw = Stopwatch.StartNew(); !ok() && sw.ElapsedMilliseconds < 10_000;) Thread.Sleep(20);
        Assert.True(ok());
    }

    private sealed class RecordingCamera : IVirtualCamera
    {
        public readonly List<int> Sizes = new();
        public string Device => "test";
        /// <summary>
        /// Locks on the instance, the same object the test locks as cam when it reads Sizes.
        /// </summary>
        public void Write(ReadOnlySpan<byte> yuyv) { lock (this) Sizes.Add(yuyv.Length); }
        public void Dispose() { }
    }
}
