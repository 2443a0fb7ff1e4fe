using JalriTec.Core;
using JalriTec.Platform;
using JalriTec.Video;

// One headless webcam session from the command line.
// Started with: dotnet run --project 001_JalriTec -- --webcam-selftest ADDR:PORT CODE [--raw-out FILE] [--seconds N] [--switch] [--height 720|1080] [--rotate-at DEG]
namespace JalriTec;

/// <summary>
/// Exit codes: 0 passed, 1 checks failed, 2 usage, 3 no driver, 4 phone lacks webcam, 5 start
/// refused, 6 pairing failed.
/// </summary>
internal static class WebcamSelfTest
{
    public static async Task<int> RunAsync(string[] args)
    {
        int i = Array.IndexOf(args, "--webcam-selftest");
        // Address and code must follow the flag.
        if (i < 0 || args.Length < i + 3)
        {
            Console.Error.WriteLine("Aufruf: jalritec --webcam-selftest ADRESSE:PORT CODE [--seconds N] [--height 720|1080] [--switch]");
            return 2;
        }
        string host = args[i + 1], code = args[i + 2];
        int seconds = Opt(args, "--seconds", 20);
        int height = Opt(args, "--height", 720);
        bool doSwitch = args.Contains("--switch");

        // A fresh temp folder unless JALRITEC_CONFIG_DIR is set and not empty. The suffix is the
        // first 8 hex digits of a GUID.
        var cfg = Environment.GetEnvironmentVariable("JALRITEC_CONFIG_DIR")
              is { Length: > 0 } dir ? dir
            : Path.Combine(Path.GetTempPath(), "jalritec-selftest-" + Guid.NewGuid().ToString("N")[..8]);

        // Without --raw-out the frames go into the real loopback device.
        int r = Array.IndexOf(args, "--raw-out");
        // --raw-out without a value is ignored.
        string? rawOut = r >= 0 && r + 1 < args.Length ? args[r + 1] : null;
        // -1 means no rotation change.
        int rotateTo = Opt(args, "--rotate-at", -1);
        // A raw file counts as a ready driver, with the file as its device.
        var drv = rawOut != null
            ? new VirtualCameraStatus(VirtualCameraProblem.None, rawOut, "Datei")
            : JalriTec.Platform.Linux.V4l2LoopbackCamera.Probe();
        Log($"Treiber: {drv.Problem} – {drv.Message}");
        if (!drv.Ready) return 3;

        // A null probe result is logged as "ok".
        Log($"FFmpeg: {H264Decoder.Probe() ?? "ok"}");

        var peers = new Peers(cfg, new FilePermissionSecretStore());
        var store = new SettingsStore(cfg);
        // No discovery: the phone is reached at the address given.
        var conn = new ConnectionManager(peers, store, peers.LoadOrCreateKey(), () => cfg)
        {
            Discover = _ => Task.FromResult<IReadOnlyList<MdnsService>>(Array.Empty<MdnsService>()),
            IncludeUsbGateway = false, IncludeGateways = false,
        };

        // Continuations run asynchronously, so the test does not continue inside the
        // SessionStarted handler.
        var started = new TaskCompletionSource<PhoneSession>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Events can arrive before the pipeline exists, so handlers check it for null.
        WebcamPipeline? pipe = null;
        var states = new List<string>();
        conn.SessionStarted += s =>
        {
            // Each entry reads state, "/reason" and "!error", for example "stopped/user".
            s.WebcamStateChanged += st => { lock (states) states.Add(st.State + (st.Reason != null ? "/" + st.Reason : "") + (st.Error is { } ? "!" + st.Error : "")); if (pipe is { } && st.Rotation is 0 or 90 or 180 or 270) pipe.Rotation = st.Rotation; Log($"T_CAM_STATE {st.State} facing={st.Facing} {st.Width}x{st.Height} rot={st.Rotation} zoom={st.Zoom} err={st.Error} reason={st.Reason}"); };
            s.WebcamConfigReceived += cf => { Log($"T_CAM_CONFIG {cf.Width}x{cf.Height} {cf.Fps} fps rot={cf.Rotation} {cf.Facing} csd={cf.Csd.Length} B"); if (pipe is { }) { pipe.Rotation = cf.Rotation; pipe.Config(cf.Csd); } };
            s.WebcamFrameReceived += (d, _, _) => pipe?.Frame(d);
            // Only the first session is used; later ones are ignored.
            started.TrySetResult(s);
        };

        // Leaves 120 s on top of the run for pairing and start.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds + 120));
        try
        {
            try { await conn.PairAsync(host, code, sas => Log($"Vergleichscode {sas}"), cts.Token); }
            catch (Exception e) { Log($"Koppeln fehlgeschlagen: {e.Message}"); return 6; }

            var session = await started.Task.WaitAsync(cts.Token);
            // Waits at most 50 × 100 ms = 5 s for the phone's capabilities.
            for (int n = 0; n < 50 && session.Caps == null; n++) await Task.Delay(100);
            Log($"verbunden mit {session.DisplayName}, Funktionen: {string.Join(",", session.Caps?.Features ?? Array.Empty<string>())}");
            if (!session.Has("webcam")) { Log("Handy ohne „webcam“"); return 4; }
            // Tells the phone this side offers the webcam feature.
            session.SendPcCaps(new[] { "webcam" }, AppInfo.Version + "-selftest");

            int outW = height == 1080 ? 1920 : 1280;
            string error = "";
            var cam = rawOut == null
                ? JalriTec.Platform.Linux.V4l2LoopbackCamera.Open(drv.Device, outW, height, 30)
                : (JalriTec.Platform.IVirtualCamera)new RawFileCamera(rawOut);
            Log($"Gerät {cam.Device} offen: {outW}x{height} YUYV");
            pipe = new WebcamPipeline(cam, outW, height,
                () => session.WebcamControl(new { keyframe = true }), e => error = e)
            { PreviewEnabled = false };

            var st = await session.StartWebcamAsync(
                Webcam.NormalizeStart("back", outW, height, 30, null, null), null, cts.Token);
            Log($"Start: {st.State} {st.Error}");
            if (!st.Running) { pipe.Dispose(); return 5; }

            for (int t = 1; t <= seconds; t++)
            {
                await Task.Delay(1000);
                Log($"t={t}s geschrieben={pipe.FramesWritten} dekodiert={pipe.FramesDecoded} fps={pipe.Fps:0.0}{(error.Length > 0 ? " FEHLER " + error : "")}");
                // At t = seconds / 2; with fewer than 2 seconds this never happens.
                if (doSwitch && t == seconds / 2) { Log("→ Frontkamera"); session.WebcamControl(new { facing = "front" }); }
                // Set directly on the pipeline, as a phone state message would set it.
                if (rotateTo >= 0 && t == seconds / 2) { Log($"→ Drehung {rotateTo}° (über T_CAM_STATE, wie vom Handy)"); pipe.Rotation = rotateTo; }
            }

            // After the stop the pipeline must keep the camera fed with
            // placeholder frames, so count what is written then.
            session.StopWebcam();
            // Half a second for frames still in transit before counting stops.
            await Task.Delay(500);
            long decoded = pipe.FramesDecoded, written = pipe.FramesWritten;
            await Task.Delay(1500);
            long afterStop = pipe.FramesWritten - written;
            pipe.Dispose();

            // Needs 20 decoded frames per second on average (20 s → 400) and at least 3
            // placeholder frames in 1.5 s.
            bool ok = error.Length == 0 && decoded >= seconds * 20 && afterStop >= 3;
            // Under the lock, because the phone's state handler may still add to the list.
            lock (states) Log($"{(ok ? "SELFTEST OK" : "SELFTEST FEHLER")} dekodiert={decoded} geschrieben={written} ersatzbild={afterStop} zustände={string.Join(" ", states)}");
            return ok ? 0 : 1;
        }
        finally
        {
            // On every way out, also an early return or an exception, the pipeline with its
            // camera is released, and only a temp folder made here is deleted.
            pipe?.Dispose();
            conn?.Dispose();
            if (!Environment.GetEnvironmentVariable("JALRITEC_CONFIG_DIR").IsNonEmpty())
                try { Directory.Delete(cfg, true); } catch { }
        }
    }

    private static bool IsNonEmpty(this string? s) => !string.IsNullOrEmpty(s);

    private static int Opt(string[] a, string name, int d)
    {
        int i = Array.IndexOf(a, name);
        // A missing or non-numeric value gives the default.
        return i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out int v) ? v : d;
    }

    internal static void Log(string s) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {s}");

    /// <summary>Writes the frames to a file instead, so the pipeline and the decoding can be checked without a kernel module.</summary>
    private sealed class RawFileCamera : JalriTec.Platform.IVirtualCamera
    {
        public string Device => _path;
        private string _path;
        private readonly FileStream _f;
        public RawFileCamera(string path) { _path = path; _f = File.Create(_path); }
        /// <summary>
        /// Locked because the pipeline writes while Dispose may run on another thread.
        /// </summary>
        public void Write(ReadOnlySpan<byte> yuyv) { lock (_f) _f.Write(yuyv); }
        public void Dispose() { lock (_f) _f.Dispose(); }
    }
}
