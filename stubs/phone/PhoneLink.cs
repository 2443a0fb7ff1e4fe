// Stand-in phone (see StandInPhone.cs): one TCP connection from the PC — the phone side of
// handshake v3, the AES-GCM frames, and what the phone does with each frame the PC sends.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalriTec.Core;

namespace JalriTec.StandInPhone;

internal sealed class PhoneLink
{
    private static int _seq;
    private static readonly Dictionary<int, string> Names = typeof(Protocol).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.Name.StartsWith('T') && f.IsLiteral && f.FieldType == typeof(int))
        .GroupBy(f => (int)f.GetRawConstantValue()!).ToDictionary(g => g.Key, g => g.First().Name[1..]);

    private readonly StandInPhone _phone;
    private readonly TcpClient _tcp;
    private readonly NetworkStream _s;
    private readonly object _write = new();
    private readonly int _n = Interlocked.Increment(ref _seq);
    private byte[] _c2p = [], _p2c = [];
    private long _sendCounter, _recvCounter;
    private int _closed;
    private readonly IncomingFiles _files;
    private readonly ClipImageReceiver _clip = new();
    private bool _clipGot;
    private string? _refused;
    private long _upFrames;
    private double _upSum;

    // mirror video and webcam
    private H264Source? _screen, _cam;
    private int _maxSize, _bitrate = 8_000_000;
    private WebcamRequest _camReq = new("back", 1280, 720, 30, 4_000_000, false);
    private double _zoom = 1;

    public bool Ready { get; private set; }
    public bool AwaitingConfirm { get; private set; }
    public byte[] PcKey { get; private set; } = [];
    public bool AudioOn { get; private set; }
    public bool CallAudioConfigSent { get; set; }
    public bool CameraOn => _cam is not null;

    public PhoneLink(StandInPhone phone, TcpClient tcp)
    {
        _phone = phone; _tcp = tcp;
        _tcp.NoDelay = true;
        _tcp.SendTimeout = 10_000;
        _s = tcp.GetStream();
        _files = new IncomingFiles(() => _phone.ReceivedDir, SendJson);
        _files.Started += (name, size) => Log($"receiving file {name} ({size} B)");
        _files.Completed += path => Log($"file received: {path} ({new FileInfo(path).Length} B)");
        _files.Failed += (name, err) => Log($"file {name} failed: {err}");
        _clip.Received += img =>
        {
            _clipGot = true;
            var dir = Directory.CreateDirectory(Path.Combine(_phone.StateDir, "clip")).FullName;
            var path = Path.Combine(dir, $"clip-{img.Hash[..12]}{(img.Mime == "image/png" ? ".png" : ".jpg")}");
            File.WriteAllBytes(path, img.Data);
            Log($"clip image from PC: {img.Mime} {img.Data.Length} B {img.Width}x{img.Height} hash={img.Hash} saved {path}");
        };
    }

    private void Log(string text) => _phone.Log($"[{_n}] {text}");

    public async Task RunAsync()
    {
        try
        {
            Log($"connection from {_tcp.Client.RemoteEndPoint}");
            if (!await HandshakeAsync()) return;
            while (Volatile.Read(ref _closed) == 0)
            {
                var hdr = await ReadAsync(12);
                int len = BinaryPrimitives.ReadInt32BigEndian(hdr);
                long counter = BinaryPrimitives.ReadInt64BigEndian(hdr.AsSpan(4));
                if (len is <= 16 or > Protocol.MaxFrame + 1024) throw new IOException($"bad frame length {len}");
                if (counter != _recvCounter) throw new IOException($"unexpected frame counter {counter}");
                var plain = Crypto.Open(_c2p, counter, await ReadAsync(len), 0);
                _recvCounter++;
                if (plain.Length == 0) throw new IOException("empty frame");
                try { Dispatch(plain[0], plain[1..]); }
                catch (Exception e) { Log($"error handling {Name(plain[0])}: {e.Message}"); }
            }
        }
        catch (EndOfStreamException) { Close("the PC closed the connection"); }
        catch (CryptographicException) { Close("a frame did not decrypt"); }
        catch (Exception e) { Close(e.Message); }
    }

    // ----- handshake v3, phone side -----

    private async Task<bool> HandshakeAsync()
    {
        var head = await ReadAsync(12);
        if (!head.AsSpan(0, 4).SequenceEqual(Protocol.Magic)) { Close("not a JalriTec hello"); return false; }
        int version = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(4));
        int role = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(8));
        var sc = await ReadKeyAsync();
        var ec = await ReadKeyAsync();
        var nc = await ReadAsync(Protocol.NonceLen);
        var msg1 = Concat(head, Int(sc.Length), sc, Int(ec.Length), ec, nc);
        PcKey = sc;
        var roleName = role == Protocol.RolePair ? "pair" : role == Protocol.RoleConnect ? "connect" : role.ToString();
        Log($"hello v{version} role {roleName} from PC {Crypto.Fingerprint(sc)}");

        int status = version != Protocol.Version ? Protocol.StVersion : _phone.Admit(this, role, sc);
        if (status != Protocol.StOk)
        {
            Write(Concat(Protocol.Magic, Int(Protocol.Version), Int(status)));
            Close($"refused with status {status} ({StatusName(status)})");
            return false;
        }

        var key = _phone.Key;
        var sp = Crypto.PublicBytes(key);
        using var e = Crypto.NewKeyPair();
        var ep = Crypto.PublicBytes(e);
        var np = RandomNumberGenerator.GetBytes(Protocol.NonceLen);
        var msg2 = Concat(Protocol.Magic, Int(Protocol.Version), Int(Protocol.StOk), Int(sp.Length), sp, Int(ep.Length), ep, np);
        Write(msg2);
        var th = Crypto.Sha256(Protocol.TranscriptLabel, msg1, msg2);
        // The PC's order Dh(e_c, e_p), Dh(s_c, e_p), Dh(e_c, s_p), Dh(s_c, s_p), seen from the phone.
        var keys = Crypto.DeriveSession(th, [Crypto.Dh(e, ec), Crypto.Dh(e, sc), Crypto.Dh(key, ec), Crypto.Dh(key, sc)],
            _phone.CodeFor(role));

        var confirmC = await ReadAsync(Protocol.ConfirmLen);
        if (!Crypto.Same(confirmC, keys.ConfirmC))
        {
            int st = role == Protocol.RolePair ? _phone.WrongCode(this) : Protocol.StAuthFailed;
            Write(Int(st));
            Close($"confirmation wrong (wrong code?): status {st} ({StatusName(st)})");
            return false;
        }
        _c2p = keys.C2P; _p2c = keys.P2C;
        _phone.LastSas = keys.Sas;
        // Ready for 'confirm' before the PC can show the SAS.
        AwaitingConfirm = role == Protocol.RolePair;
        Write(Concat(Int(Protocol.StOk), keys.ConfirmP));
        if (role == Protocol.RolePair)
        {
            Log($"PAIRING SAS {Crypto.FormatSas(keys.Sas)} – compare with the PC, then type 'confirm' or 'refuse'");
        }
        else
        {
            Log($"connected, SAS {Crypto.FormatSas(keys.Sas)}");
            BeginSession();
        }
        return true;
    }

    private static string StatusName(int st) => typeof(Protocol).GetFields()
        .FirstOrDefault(f => f.Name.StartsWith("St") && f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetRawConstantValue()! == st)?.Name ?? st.ToString();

    /// <summary>The phone's first frames of a session: hello, caps, status, keys and the calls.</summary>
    public void BeginSession()
    {
        AwaitingConfirm = false;
        Ready = true;
        var o = _phone.Opt;
        SendJson(Protocol.THello, new { name = o.Name, os = StandInPhone.Os, width = o.ScreenWidth, height = o.ScreenHeight });
        SendJson(Protocol.TCaps, new { features = StandInPhone.Features, device = o.Name, os = StandInPhone.Os });
        SendJson(Protocol.TStatus, _phone.StatusBody());
        SendJson(Protocol.TKeys, new { unlockKey = Convert.ToBase64String(_phone.UnlockKey), beaconKey = Convert.ToBase64String(_phone.BeaconKey) });
        SendJson(Protocol.TCallState, _phone.CallsBody());
        Log("session started: hello, caps, status, keys, calls sent");
    }

    // ----- frames -----

    public void SendJson(int type, object body) => Send(type, JsonSerializer.SerializeToUtf8Bytes(body, Json.Options));

    public void Send(int type, ReadOnlySpan<byte> payload)
    {
        var plain = new byte[1 + payload.Length];
        plain[0] = (byte)type;
        payload.CopyTo(plain.AsSpan(1));
        lock (_write)
        {
            if (Volatile.Read(ref _closed) != 0) return;
            var sealed_ = Crypto.Seal(_p2c, _sendCounter, plain, 0);
            var hdr = new byte[12];
            BinaryPrimitives.WriteInt32BigEndian(hdr, sealed_.Length);
            BinaryPrimitives.WriteInt64BigEndian(hdr.AsSpan(4), _sendCounter++);
            try { _s.Write(hdr); _s.Write(sealed_); }
            catch (Exception e) { _ = Task.Run(() => Close("send failed: " + e.Message)); }
        }
    }

    private void Dispatch(int type, byte[] p)
    {
        if (type is Protocol.TFileOpen or Protocol.TFileChunk or Protocol.TFileClose) { FileFrame(type, p); return; }
        if (type is Protocol.TClipImageOpen or Protocol.TClipImageChunk or Protocol.TClipImageClose) { ClipFrame(type, p); return; }
        switch (type)
        {
            case Protocol.TPing: Log("ping"); Send(Protocol.TPong, []); return;
            case Protocol.TTouch:
                Log($"touch {Kind(BE(p, 0), "down", "up", "move", "cancel")} x={F(p, 4):0.#} y={F(p, 8):0.#} pressure={F(p, 12):0.##}");
                return;
            case Protocol.TKey: Log($"key {Kind(BE(p, 0), "down", "up")} code={BE(p, 4)} meta={BE(p, 8)}"); return;
            case Protocol.TScroll: Log($"scroll x={F(p, 0):0.#} y={F(p, 4):0.#} h={F(p, 8):0.##} v={F(p, 12):0.##}"); return;
            case Protocol.TText: Log($"text \"{Encoding.UTF8.GetString(p)}\""); return;
            case Protocol.TClipboard:
                _phone.Clipboard = Encoding.UTF8.GetString(p);
                Log($"clipboard text from PC: \"{_phone.Clipboard}\"");
                return;
            case Protocol.TCallAudioUp: CallAudioUp(p); return;
        }
        var text = Encoding.UTF8.GetString(p);
        Log($"{Name(type)} {(text.Length > 300 ? text[..300] + "…" : text)}");
        using var doc = JsonDocument.Parse(p.Length == 0 ? "{}"u8.ToArray() : p);
        var b = doc.RootElement;
        var req = Int(b, "req") ?? 0;
        int limit = Int(b, "limit") ?? 100;
        switch (type)
        {
            case Protocol.TPong: case Protocol.TFileResult: case Protocol.THandoffResult: case Protocol.TPcCaps:
            case Protocol.TCallAudioConfig:
                break;
            case Protocol.TControl: Control(b); break;
            case Protocol.TNotifyAction: _phone.OnNotifyAction(b); break;
            case Protocol.TNotifyRemoved: _phone.OnNotifyDismissed(Str(b, "key") ?? ""); break;
            case Protocol.TSmsThreads: SendJson(type, new { req, threads = _phone.SmsThreads(limit) }); break;
            case Protocol.TSmsMessages:
                SendJson(type, new { req, messages = _phone.SmsMessages(b.TryGetProperty("thread", out var t) ? t.GetInt64() : 0, limit) });
                break;
            case Protocol.TSmsSend:
            {
                var to = b.TryGetProperty("to", out var a) ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
                var (ok, error) = _phone.SendSms(to, Str(b, "body") ?? "");
                SendJson(Protocol.TSmsResult, new { req, ok, error });
                break;
            }
            case Protocol.TContacts: SendJson(type, new { req, contacts = _phone.Contacts(Str(b, "query") ?? "", limit) }); break;
            case Protocol.TCallLog: SendJson(type, new { req, calls = _phone.CallLog(limit) }); break;
            case Protocol.TCallCmd:
            {
                var (ok, error) = _phone.CallCommand(b);
                SendJson(Protocol.TCallResult, new { req, ok, error });
                break;
            }
            case Protocol.THotspot:
                SendJson(Protocol.THotspotInfo, _phone.Hotspot(req, b.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True));
                break;
            case Protocol.TUnlockReq: _phone.OnUnlockRequest(this, b); break;
            case Protocol.TPhoneFiles:
                SendJson(type, _phone.PhoneFiles(req, limit, b.TryGetProperty("thumbs", out var th) && th.ValueKind == JsonValueKind.True,
                    Int(b, "thumbPx") ?? Protocol.ThumbMaxPx));
                break;
            case Protocol.TPhoneFileGet:
            {
                var (path, error) = _phone.PhoneFile(Str(b, "id") ?? "");
                if (path is null) SendJson(type, new { req, error });
                else _ = Task.Run(() => SendFile(path, req));
                break;
            }
            case Protocol.THandoff:
            {
                var url = Str(b, "url") ?? "";
                var ok = HandoffUrl.IsAllowed(url);
                // A link that passes HandoffUrl.IsAllowed is only logged and reported as opened;
                // nothing is launched.
                Log(ok ? $"OPEN LINK {url}" : $"link refused: {url}");
                SendJson(Protocol.THandoffResult, ok ? new { req, ok, action = "opened" } : new { req, ok, error = "bad_url" } as object);
                break;
            }
            case Protocol.TCamStart: CamStart(b, req); break;
            case Protocol.TCamStop: StopCamera("pc"); break;
            case Protocol.TCamControl: CamControl(b); break;
            default: Log($"{Name(type)}: not handled"); break;
        }
    }

    private static string Name(int type) => Names.TryGetValue(type, out var n) ? n : "frame " + type;
    private static string Kind(int v, params string[] names) => v >= 0 && v < names.Length ? names[v] : v.ToString();
    private static int BE(byte[] p, int at) => BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(at));
    private static float F(byte[] p, int at) => BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(at));
    internal static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    internal static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    private void FileFrame(int type, byte[] p)
    {
        if (type == Protocol.TFileOpen)
        {
            Log($"FileOpen {Encoding.UTF8.GetString(p)}");
            _refused = null;
            if (!_phone.AcceptFiles)
            {
                using var doc = JsonDocument.Parse(p);
                _refused = Str(doc.RootElement, "name") ?? "Datei";
            }
        }
        if (_refused is null) { _files.Handle(type, p); return; }
        if (type != Protocol.TFileClose) return;
        SendJson(Protocol.TFileResult, new { ok = false, name = _refused, error = "disabled" });
        Log($"file {_refused} refused (files from the PC are off)");
        _refused = null;
    }

    private void ClipFrame(int type, byte[] p)
    {
        if (type == Protocol.TClipImageOpen) Log($"ClipImageOpen {Encoding.UTF8.GetString(p)}");
        _clipGot = false;
        _clip.Handle(type, p);
        if (type == Protocol.TClipImageClose && !_clipGot) Log($"clip image from PC rejected: {_clip.LastRejected}");
    }

    private void CallAudioUp(byte[] p)
    {
        // Upstream call audio is only measured, as little-endian 16-bit samples, and logged, never
        // played; each frame adds its mean square to _upSum, so dividing by 50 gives the mean over
        // the last 50 frames.
        for (int i = 0; i + 1 < p.Length; i += 2) { double v = BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(i)); _upSum += v * v / (p.Length / 2); }
        // One line a second (50 frames of 20 ms): frame count and the mean level.
        if (++_upFrames % 50 != 0) return;
        var rms = Math.Sqrt(_upSum / 50);
        Log($"call audio up: {_upFrames} frames, level {(rms < 1 ? -96 : 20 * Math.Log10(rms / 32768)):0.0} dBFS");
        _upSum = 0;
    }

    /// <summary>Sends a file of the phone: 26 {name, size[, req]}, 27 chunks, 28 (with cancel: after one chunk, {cancel:true}).</summary>
    public void SendFile(string path, int? req, bool cancel = false)
    {
        var fi = new FileInfo(path);
        SendJson(Protocol.TFileOpen, req is int r ? new { name = fi.Name, size = fi.Length, req = r } : new { name = fi.Name, size = fi.Length } as object);
        using (var fs = File.OpenRead(path))
        {
            var buf = new byte[Protocol.ChunkSize];
            int n;
            while ((n = fs.Read(buf)) > 0 && !(cancel && fs.Position > n)) Send(Protocol.TFileChunk, buf.AsSpan(0, n));
        }
        if (cancel) { SendJson(Protocol.TFileClose, new { cancel = true }); Log($"file cancelled: {fi.Name}"); return; }
        Send(Protocol.TFileClose, []);
        Log($"file sent: {fi.Name} ({fi.Length} B)" + (req is null ? "" : $" for request {req}"));
    }

    // ----- mirror: control, video, phone audio -----

    private void Control(JsonElement b)
    {
        if (b.TryGetProperty("maxSize", out var ms) && ms.TryGetInt32(out var m)) _maxSize = m;
        if (b.TryGetProperty("bitrate", out var br) && br.TryGetInt32(out var bits)) _bitrate = bits;
        if (Str(b, "key") is { } nav) Log($"NAV {nav}");
        if (b.TryGetProperty("audio", out var au))
        {
            AudioOn = au.ValueKind == JsonValueKind.True;
            // Audio is only announced with a fixed 48 kHz stereo config; this class itself sends
            // no audio frames.
            if (AudioOn) SendJson(Protocol.TAudioConfig, new { rate = 48000, channels = 2 });
        }
        if (b.TryGetProperty("video", out var v))
        {
            if (v.ValueKind == JsonValueKind.True) StartVideo(); else StopVideo();
        }
        else if (_screen is not null && (ms.ValueKind != JsonValueKind.Undefined || br.ValueKind != JsonValueKind.Undefined))
            StartVideo();
    }

    private void StartVideo()
    {
        StopVideo();
        int sw = _phone.Opt.ScreenWidth, sh = _phone.Opt.ScreenHeight;
        double scale = _maxSize > 0 ? Math.Min(1, (double)_maxSize / Math.Max(sw, sh)) : 1;
        // The screen feed is an ffmpeg test pattern at the scaled size, rounded down to even
        // numbers, while the config header still reports the full screen size; for example,
        // 1080x2400 with maxSize 1200 gives a scale of 0.5 and a 540x1200 pattern.
        int w = (int)(sw * scale) & ~1, h = (int)(sh * scale) & ~1;
        var header = JsonSerializer.SerializeToUtf8Bytes(new { width = sw, height = sh });
        _screen = Encoder($"testsrc=size={w}x{h}:rate=30", 30, _bitrate, (au, key, pts, csd) =>
        {
            if (csd is not null) Send(Protocol.TVideoConfig, Concat(Int(header.Length), header, csd));
            var frame = new byte[9 + au.Length];
            frame[0] = (byte)(key ? 1 : 0);
            BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(1), pts);
            au.CopyTo(frame, 9);
            Send(Protocol.TVideo, frame);
        });
        Log($"screen video on: {w}x{h} at {_bitrate} bit/s");
    }

    public void StopVideo()
    {
        if (Interlocked.Exchange(ref _screen, null) is { } s) { s.Dispose(); Log("screen video off"); }
    }

    private H264Source? Encoder(string source, int fps, int bitrate, Action<byte[], bool, long, byte[]?> onAu)
    {
        try { return new H264Source(source, fps, bitrate, onAu, Log); }
        catch (Exception e) { Log("ffmpeg could not start: " + e.Message); return null; }
    }

    // ----- webcam -----

    private void CamStart(JsonElement b, int req)
    {
        int? I(string k) => Int(b, k);
        var r = Webcam.NormalizeStart(Str(b, "facing"), I("width"), I("height"), I("fps"), I("bitrate"),
            b.TryGetProperty("torch", out var t) ? t.ValueKind == JsonValueKind.True : null);
        string? error = r is null ? "bad_request" : !_phone.Unlocked ? "locked"
            : _phone.LinksSnapshot().Any(l => l != this && l.CameraOn) ? "busy" : null;
        if (error is not null) { CamState(req, Webcam.StError, error: error); return; }
        _camReq = r!;
        _zoom = b.TryGetProperty("zoom", out var z) && z.ValueKind == JsonValueKind.Number ? z.GetDouble() : 1;
        CamState(req, Webcam.StAsking);
        StartCamera();
        // The state turns to running as soon as ffmpeg could be started; nothing asks for a
        // permission, although StAsking is sent first.
        CamState(req, _cam is null ? Webcam.StError : Webcam.StRunning, error: _cam is null ? "unsupported" : null);
    }

    private void StartCamera()
    {
        Interlocked.Exchange(ref _cam, null)?.Dispose();
        var r = _camReq;
        // The camera feed is a test pattern, smptebars for the front camera and testsrc2 for the
        // back one, not a camera picture.
        var source = r.Facing == "front" ? "smptebars" : "testsrc2";
        bool first = true;
        _cam = Encoder($"{source}=size={r.Width}x{r.Height}:rate={r.Fps}", r.Fps, r.Bitrate, (au, key, pts, csd) =>
        {
            if (csd is not null) Send(Protocol.TCamConfig, Webcam.BuildConfig(r.Width, r.Height, r.Fps, 0, r.Facing, csd));
            Send(Protocol.TCamFrame, Webcam.BuildFrame(key, pts, au));
            if (first) { first = false; Log($"camera frames flowing ({r.Facing})"); }
        });
        Log($"camera {r.Facing} on: {r.Width}x{r.Height} {r.Fps} fps {r.Bitrate} bit/s");
    }

    private void CamControl(JsonElement b)
    {
        if (_cam is null) return;
        if (Str(b, "facing") is { } f and ("back" or "front")) { _camReq = _camReq with { Facing = f }; StartCamera(); }
        if (Int(b, "bitrate") is int br) { _camReq = _camReq with { Bitrate = Math.Clamp(br, Webcam.BitrateMin, Webcam.BitrateMax) }; StartCamera(); }
        // Zoom and torch are only stored and reported back in the camera state; neither changes
        // the encoded picture, and unlike facing and bitrate they do not restart ffmpeg.
        if (b.TryGetProperty("zoom", out var z) && z.ValueKind == JsonValueKind.Number) _zoom = Math.Clamp(z.GetDouble(), 1, 4);
        if (b.TryGetProperty("torch", out var t)) _camReq = _camReq with { Torch = t.ValueKind == JsonValueKind.True };
        CamState(null, Webcam.StRunning);
    }

    /// <summary>Stops the camera; reason null (the link is closing) sends no state.</summary>
    public void StopCamera(string? reason)
    {
        if (Interlocked.Exchange(ref _cam, null) is not { } cam) return;
        cam.Dispose();
        Log("camera off" + (reason is null ? "" : $" ({reason})"));
        if (reason is not null) CamState(null, Webcam.StStopped, reason: reason);
    }

    private void CamState(int? req, string state, string? error = null, string? reason = null)
    {
        var r = _camReq;
        // hasTorch, rotation 0, the zoom range 1 to 4 and the two camera names are fixed values
        // here and are not read from any device.
        SendJson(Protocol.TCamState, new
        {
            req, state, error, reason, facing = r.Facing, width = r.Width, height = r.Height, fps = r.Fps, bitrate = r.Bitrate,
            rotation = 0, zoom = _zoom, torch = r.Torch, hasTorch = true, zoomMin = 1.0, zoomMax = 4.0, cameras = new[] { "back", "front" },
        });
        Log($"camera state {state}" + (error is null ? "" : $" error={error}") + (reason is null ? "" : $" reason={reason}"));
    }

    // ----- plumbing -----

    public void Close(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        Ready = false; AudioOn = false;
        lock (_write) { try { _tcp.Dispose(); } catch { } }
        StopVideo();
        StopCamera(null);
        _files.Dispose();
        _phone.Remove(this);
        Log("closed: " + reason);
    }

    private void Write(byte[] data) { _s.Write(data); _s.Flush(); }

    private async Task<byte[]> ReadKeyAsync()
    {
        int n = BinaryPrimitives.ReadInt32BigEndian(await ReadAsync(4));
        if (n is <= 0 or > 256) throw new IOException($"bad key length {n}");
        return await ReadAsync(n);
    }

    private async Task<byte[]> ReadAsync(int n)
    {
        var buf = new byte[n];
        await _s.ReadExactlyAsync(buf);
        return buf;
    }

    private static byte[] Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(x => x).ToArray();
}
