using Avalonia.Threading;
using JalriTec.Core;
using JalriTec.Platform;
using JalriTec.Video;

namespace JalriTec;

/// <summary>
/// Makes the PC's virtual camera show the phone's camera: asks the phone to
/// send, hands the frames to a <see cref="WebcamPipeline"/> and keeps the state
/// the window shows.
/// </summary>
public sealed class WebcamManager : IDisposable
{
    /// <summary>
    /// Off, Starting, Asking, Running, Waiting and Error are shown as they stand; Waiting means the
    /// phone is gone while the camera stays on.
    /// </summary>
    public enum Phase { Off, Starting, Asking, Running, Waiting, Error }

    private readonly AppHost _host;
    private PhoneSession? _session;
    private WebcamPipeline? _pipe;
    /// <summary>
    /// Bumped by every request and by every local stop. A reply that comes back under an older
    /// number is dropped.
    /// </summary>
    private int _startSeq;

    /// <summary>The width of the scaled-down copy the window shows.</summary>
    public const int PreviewWidth = 640;

    private const string V4lLabel = "JalriTec Kamera";

    public bool Active { get; private set; }

    public event Action? Changed;

    public Phase State { get; private set; } = Phase.Off;
    public string Message { get; private set; } = "";

    public string? Device => _pipe?.Device;

    public VirtualCameraStatus Driver { get; private set; }

    public long FramesWritten => _pipe?.FramesWritten ?? 0L;

    public double Fps => _pipe?.Fps ?? 0d;

    /// <summary>
    /// Called from the pipeline's thread, once per frame it has made ready.
    /// </summary>
    public event Action? PreviewReady;

    /// <summary>Rows in the preview at the current rotation.</summary>
    public int PreviewRows => _pipe?.PreviewRows ?? 0;

    /// <summary>
    /// Copies the rotated preview into <paramref name="dst"/>, row by row at
    /// <paramref name="stride"/>. False if there is nothing yet.
    /// </summary>
    public bool CopyPreview(nint dst, int stride) => _pipe?.CopyPreview(dst, stride) ?? false;

    public WebcamManager(AppHost host)
    {
        _host = host;
        // Where there is a virtual camera it is probed only when it is needed;
        // elsewhere the probe just says why there is none.
        Driver = host.Platform.WebcamSupported
            ? new VirtualCameraStatus(VirtualCameraProblem.NotLoaded, null, "")
            : host.Platform.ProbeVirtualCamera();
    }

    /// <summary>Whether the platform has a virtual camera we can write to.</summary>
    public bool Supported => _host.Platform.WebcamSupported;

    private Settings Settings => _host.Settings.Value;

    /// <summary>Front only when chosen, back otherwise.</summary>
    public string Facing => Settings.WebcamFacing == "front" ? "front" : "back";

    /// <summary>720 or 1080.</summary>
    public int OutHeight => Settings.WebcamHeight >= 1080 ? 1080 : 720;
    /// <summary>
    /// Always 16:9: 720 gives 1280 and 1080 gives 1920.
    /// </summary>
    public int OutWidth => OutHeight == 1080 ? 1920 : 1280;

    /// <summary>
    /// Any stored value outside 0..2 is taken as the nearest end, so 5 counts as 2.
    /// </summary>
    public int Quality => Math.Clamp(Settings.WebcamQuality, 0, 2);

    /// <summary>
    /// Bits per second the phone's encoder should aim for: 720p 2, 4, 8 Mbit and
    /// 1080p 4, 8 and 14.
    /// </summary>
    public int Bitrate => Quality switch
    {
        0 => OutHeight == 720 ? 2_000_000 : 4_000_000,
        2 => OutHeight == 720 ? 8_000_000 : 14_000_000,
        _ => OutHeight == 720 ? 4_000_000 : 8_000_000,
    };

    // ---- the virtual camera -------------------------------------------------

    /// <summary>Works out whether the camera driver is loaded and we may write to it.</summary>
    public VirtualCameraStatus RefreshDriver()
    {
        Driver = _host.Platform.ProbeVirtualCamera();
        Changed?.Invoke();
        return Driver;
    }

    /// <summary>Loads the camera driver and says what happened.</summary>
    public async Task LoadDriverAsync()
    {
        Set(State, "Lade den Kameratreiber …");
        var message = await _host.Platform.LoadCameraDriverAsync();
        RefreshDriver();
        // A pending error is cleared to Off once loading is tried. A null message counts as
        // success.
        Set(State == Phase.Error ? Phase.Off : State, message ?? "Kameratreiber geladen.");
    }

    /// <summary>Opens the platform's assistant for the camera driver.</summary>
    public bool OpenDriverAssistant() => _host.Platform.OpenDriverAssistant();

    // ---- the phone ----------------------------------------------------------

    /// <summary>
    /// Connects to <paramref name="s"/>. When the phone goes away while the
    /// camera is on, the camera shows a placeholder picture, and it picks up
    /// again when a phone is attached.
    /// </summary>
    public void Attach(PhoneSession s)
    {
        _session = s;
        // Handlers stay on older sessions, so each one checks that its session is still the
        // current one.
        s.WebcamStateChanged += st => Ui(() => { if (ReferenceEquals(_session, s)) OnPhoneState(st); });
        s.WebcamConfigReceived += cfg =>
        {
            // Config and frame events are not posted to the UI thread. The pipeline is read once
            // here because the UI thread may close it and set the field to null.
            var pipe = _pipe;
            if (!ReferenceEquals(_session, s) || pipe == null) return;
            pipe.Rotation = cfg.Rotation;
            pipe.Config(cfg.Csd);
        };
        s.WebcamFrameReceived += (data, _, _) =>
        {
            if (ReferenceEquals(_session, s)) _pipe?.Frame(data);
        };
        s.Closed += _ => Ui(() =>
        {
            if (!ReferenceEquals(_session, s)) return;
            _session = null;
            // Active and the pipeline are kept, so the placeholder keeps flowing until Attach is
            // called again.
            if (Active) Set(Phase.Waiting, "Verbindung zum Handy weg – die Kamera zeigt ein Ersatzbild, bis das Handy wieder da ist.");
        });
        // A new phone while the camera is on: ask it to send again, on the UI thread.
        if (Active) Ui(() => RequestAsync(reconnect: true));
    }

    // ---- start/stop ---------------------------------------------------------

    /// <summary>
    /// Starts: checks the driver, opens the virtual camera, and asks the phone to
    /// send.
    /// </summary>
    public async Task StartAsync()
    {
        if (!Supported) { Set(Phase.Error, Driver.Message); return; }
        if (!RefreshDriver().Ready) { Set(Phase.Error, Driver.Message); return; }
        var session = _host.Session;
        if (session == null) { Set(Phase.Error, "Kein Handy verbunden."); return; }
        if (!session.Has("webcam"))
        {
            // No feature list at all means the phone app predates the feature. A list without
            // "webcam" means it is off or lacks permission.
            Set(Phase.Error, session.Caps?.Features == null
                ? "Das Handy kennt „Handy als Webcam“ noch nicht (QuavaBex aktualisieren)."
                : "Am Handy ist „Handy als Webcam“ ausgeschaltet oder JalriTec fehlt die Kamera-Berechtigung.");
            return;
        }
        if (!OpenOutput()) return;

        // Must be set before RequestAsync, which returns at once while inactive.
        Active = true;
        await RequestAsync(reconnect: false);
    }

    private bool OpenOutput()
    {
        // An open pipeline of the same size is reused, so the camera device stays open across
        // retries and reconnects.
        if (_pipe is { } held && held.Width == OutWidth && held.Height == OutHeight) return true;
        CloseOutput();
        try
        {
            var camera = _host.Platform.OpenVirtualCamera(Driver.Device, OutWidth, OutHeight, 30);
            _pipe = new WebcamPipeline(camera, OutWidth, OutHeight,
                () => _session?.WebcamControl(new { keyframe = true }),
                msg => Ui(() => { if (Active) Set(Phase.Error, msg); }));
            _pipe.PreviewReady += () => PreviewReady?.Invoke();
            return true;
        }
        catch (Exception e) { Set(Phase.Error, e.Message); return false; }
    }

    /// <summary>
    /// Asks the phone to send at the current settings.
    /// </summary>
    private async Task RequestAsync(bool reconnect)
    {
        var session = _session ?? _host.Session;
        if (session == null || !Active) return;
        if (!session.Has("webcam"))
        {
            Set(Phase.Error, "Das Handy bietet „Handy als Webcam“ gerade nicht an.");
            return;
        }
        // The output may have been closed since Active was set, for example when a resolution
        // change failed.
        if (_pipe == null && !OpenOutput()) return;

        int seq = ++_startSeq;
        Set(Phase.Starting, reconnect ? "Verbunden – starte die Kamera am Handy neu …" : "Starte die Kamera am Handy …");

        // Same as OutWidth: 1280 × 1080 / 720 = 1920.
        var req = Webcam.NormalizeStart(Facing, 1280 * OutHeight / 720, OutHeight, 30, Bitrate, null);
        var state = await session.StartWebcamAsync(req);
        if (seq != _startSeq || !Active) return;       // stopped or restarted in the meantime

        Phone = state;
        if (state.Running)
        {
            if (_pipe != null) _pipe.Rotation = state.Rotation;
            Set(Phase.Running, "Kamera läuft – in Browser, Jitsi, OBS oder Zoom „JalriTec Kamera“ wählen.");
        }
        else if (reconnect)
        {
            // Denied / no camera: keep serving the placeholder and say so.
            Set(Phase.Error, Webcam.Describe(state) + " Die Kamera zeigt so lange ein Ersatzbild.");
        }
        else
        {
            // A failed first start tears everything down.
            Active = false;
            CloseOutput();
            Set(Phase.Error, Webcam.Describe(state));
        }
    }

    /// <summary>Tries again at the current settings.</summary>
    public Task RetryAsync() => Active ? RequestAsync(false) : StartAsync();

    public WebcamState? Phone { get; private set; }

    /// <summary>Stops, here and on the phone.</summary>
    public void Stop()
    {
        // Nothing to do when neither a request nor a device is open.
        if (!Active && _pipe == null) return;
        _session?.StopWebcam();
        StopLocal("Kamera aus.");
    }

    private void StopLocal(string message)
    {
        Active = false;
        // Makes any StartWebcamAsync still in flight discard its result.
        _startSeq++;
        CloseOutput();
        Set(Phase.Off, message);
    }

    private void CloseOutput()
    {
        var pipe = _pipe;
        // The field is cleared before disposing, so later readers find no pipeline rather than a
        // disposed one.
        _pipe = null;
        pipe?.Dispose();
    }

    private void OnPhoneState(WebcamState st)
    {
        Phone = st;
        // The phone reports the effective rotation on every state change, so a
        // switch to the other camera turns correctly even while no config
        // packet is on its way.
        if (st.Rotation is 0 or 90 or 180 or 270 && _pipe != null) _pipe.Rotation = st.Rotation;
        // While off, only Phone and listeners are updated.
        if (!Active) { Changed?.Invoke(); return; }
        switch (st.State)
        {
            case "asking":
                Set(Phase.Asking, Webcam.Describe(st));
                break;
            case "running":
                Set(Phase.Running, "Kamera läuft – in Browser, Jitsi, OBS oder Zoom „JalriTec Kamera“ wählen.");
                break;
            // Must come before the general "stopped" case below, which would otherwise catch
            // "user" too.
            case "stopped" when st.Reason == "user":
                // Tell the user the phone ended it.
                _host.Platform.Notifier.ShowAsync(new DesktopNote("webcam", "JalriTec", "Handy als Webcam beendet", "Die Kamera wurde am Handy gestoppt.", null, Array.Empty<(string, string)>(), true, false, "im.received"));
                StopLocal("Am Handy gestoppt.");
                break;
            // Reason "pc" echoes our own stop and falls to default, since StopLocal already ran.
            case "stopped" when st.Reason != "pc":
                StopLocal(Webcam.Describe(st));
                break;
            // An error tied to a request is left to that request's reply; only one without a
            // request ends the session.
            case "error" when st.Req is null:
                StopLocal(Webcam.Describe(st));
                break;
            default:
                Changed?.Invoke();
                break;
        }
    }

    // ---- adjustments, all while running -------------------------------------

    public void SetFacing(string facing)
    {
        // The choice is always stored; the phone hears of it only while running.
        _host.Settings.Update(x => x.WebcamFacing = facing);
        if (Active) _session?.WebcamControl(new { facing });
    }

    public void SetQuality(int q)
    {
        _host.Settings.Update(x => x.WebcamQuality = q);
        // The setting is stored first because Bitrate reads it.
        if (Active) _session?.WebcamControl(new { bitrate = Bitrate });
    }

    /// <summary>
    /// 720p and 1080p are separate encodings, so unlike the other adjustments
    /// this rebuilds the output at the new size and asks the phone again.
    /// </summary>
    public async Task SetResolutionAsync(int height)
    {
        _host.Settings.Update(x => x.WebcamHeight = height);
        if (!Active) { Changed?.Invoke(); return; }
        // Closing first forces a new pipeline even when the height did not change.
        CloseOutput();
        if (OpenOutput()) await RequestAsync(false);
    }

    public void SetZoom(double zoom)
    {
        // Zoom is sent rounded to two decimals.
        if (Active) _session?.WebcamControl(new { zoom = Math.Round(zoom, 2) });
    }

    public void SetTorch(bool on)
    {
        if (Active) _session?.WebcamControl(new { torch = on });
    }

    public void FocusAuto()
    {
        if (Active) _session?.WebcamControl(new { focus = "auto" });
    }

    /// <summary>
    /// Locks the phone's AF on a point, given in the window's preview: 0..1 of
    /// its width and height. Returns false when there is nothing to focus on.
    /// </summary>
    public bool FocusAt(double cx, double cy)
    {
        // Needs the phone's reported frame size to map the point.
        if (!Active || _session == null || Phone is not { Width: > 0, Height: > 0 } st) return false;
        // The phone works in its own frame, before its rotation; the window in
        // the picture as shown – and the picture's shape is the virtual
        // camera's, not the phone's.
        var p = Webcam.MapFocus(st.Width, st.Height, _pipe?.Rotation ?? st.Rotation, OutWidth, OutHeight, cx, cy);
        if (p is not { } point) return false;
        var (x, y) = point;
        // Sent rounded to four decimals.
        _session.WebcamControl(new { focus = new { x = Math.Round(x, 4), y = Math.Round(y, 4) } });
        return true;
    }

    private void Set(Phase phase, string message) { State = phase; Message = message; Changed?.Invoke(); }
    /// <summary>
    /// Posts and returns at once; the action runs later on the UI thread.
    /// </summary>
    private static void Ui(Action a) => Dispatcher.UIThread.Post(a);

    public void Dispose()
    {
        // The phone is told only if a request was made.
        if (Active) _session?.StopWebcam();
        Active = false;
        CloseOutput();
    }
}
