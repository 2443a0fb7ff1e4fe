// STAND-IN PHONE — not part of JalriTec. The phone and its companion app are a device that is not
// here; this console program plays the phone's side of the link on 127.0.0.1 so that the desktop
// program and its tests can run: handshake v3 with pairing code and SAS, the encrypted frames,
// requests answered from a data folder (stubs/phone/data), what the PC sends recorded in a state
// folder, phone-side events on typed commands, H.264 test pattern (Debian's ffmpeg) for the mirror
// and the webcam, tones for phone and call audio, and an mDNS responder for _jalritec._tcp.local.
//
// Start:  dotnet run --project stubs/phone -- [--port 8787] [--code 123456] [--control 8788]
//         [--mdns 5353] [--data DIR] [--state DIR] [--address 127.0.0.1]   (needs Debian's ffmpeg)
// Pairing is open from the start with the given or a random code (in the log) and stays open after
// a pairing; the third wrong code locks it until `pair`. Paired PCs reconnect with role connect.
// In-process: new StandInPhone(new StandInPhoneOptions { Port = 0, PairCode = "123456", ... }).Start();
//         then Execute("confirm") etc.; every command and every received frame is one log line
//         (file and image chunks are summed up in their open/close lines, call audio once a second)
//         in Lines, Logged, WaitForAsync and on stdout. State folder: phone-key.bin, pcs.json
//         (paired PCs), keys.json (unlock and beacon key, base64), sms.json, calls.json, received/, clip/.
//
// Commands (stdin, or one per line on the control socket 127.0.0.1:8788):
//   help                              this list
//   pair [CODE|off]                   open pairing with a new or given code, or close it; `code` shows it
//   confirm | refuse                  answer the pending pairing (after the SAS was compared)
//   unlock yes|no                     answer the pending unlock request
//   notify KEY APP TITLE TEXT... [act=LABEL]... [reply=LABEL] [silent]   post a notification ("…" groups words)
//   dismiss KEY                       remove a notification on the phone
//   sms NUMBER TEXT...                an incoming SMS
//   ring NUMBER                       an incoming call (rings)
//   answer [ID]                       answer the ringing call / the callee picks up a dialed call
//   hangup [ID]                       end a call on the phone side
//   missed NUMBER                     a call that rings 2 s and is missed
//   copy TEXT...                      copy text on the phone (clipboard to the PC)
//   copyimg FILE                      copy a PNG/JPEG image on the phone
//   link URL [TITLE]                  share a link to the PC
//   send FILE [cancel]                send a file to the PC (cancel: stop after the first chunk)
//   status [battery=N] [charging=on|off] [unlocked=on|off] [network=NAME]
//   hotspot ok|ERROR                  let the hotspot work, or fail with ERROR
//   accept on|off                     accept files from the PC, or refuse them ("disabled")
//   camoff                            stop the webcam on the phone (reason "user")
//   newkey                            give the phone a new identity key (paired PCs stay)
//   drop                              drop every connection
//   list                              received files, clipboard text, clip images
//   quit                              stop the program
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalriTec.Core;

namespace JalriTec.StandInPhone;

/// <summary>Settings of one stand-in phone.</summary>
public sealed class StandInPhoneOptions
{
    public string Address { get; set; } = "127.0.0.1";
    /// <summary>TCP port of the link; 0 picks a free one (see <see cref="StandInPhone.Port"/>).</summary>
    public int Port { get; set; } = Protocol.DefaultPort;
    /// <summary>UDP port of the mDNS responder on <see cref="Address"/>; 0 = none.</summary>
    public int MdnsPort { get; set; } = 5353;
    /// <summary>Read-only phone data: contacts, SMS, call log, hotspot, recent files.</summary>
    public string DataDir { get; set; } = Path.Combine(AppContext.BaseDirectory, "phone-data");
    /// <summary>What the phone keeps: its key, paired PCs, received files, changed SMS and calls.</summary>
    public string StateDir { get; set; } = Path.Combine(Path.GetTempPath(), "jalritec-phone");
    /// <summary>Pairing code open from the start; null = a random code, "" = pairing closed.</summary>
    public string? PairCode { get; set; }
    /// <summary>Extra log sink (one line per call).</summary>
    public Action<string>? Log { get; set; }
    /// <summary>Also write the log to standard output.</summary>
    public bool Console { get; set; } = true;
    public string Name { get; set; } = "Testhandy";
    public int ScreenWidth { get; set; } = 720;
    public int ScreenHeight { get; set; } = 1280;
}

/// <summary>The stand-in phone: listener, pairing, data, commands and log.</summary>
public sealed partial class StandInPhone : IDisposable
{
    public static readonly string[] Features =
        ["clipboard", "clipimage", "sms", "calls", "callaudio", "handoff", "phonefiles", "hotspot", "presence", "webcam"];
    internal const string Os = "Android 14 (Stand-in)";

    internal readonly StandInPhoneOptions Opt;
    internal readonly object Gate = new();
    private readonly List<string> _lines = [];
    private readonly List<PhoneLink> _links = [];
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private MdnsResponder? _mdns;
    private ECDiffieHellman _key;
    private readonly HashSet<string> _pcs;

    // pairing
    private string? _code;
    private int _wrong;
    private bool _locked;
    private PhoneLink? _pairing;

    // phone state
    internal byte[] UnlockKey { get; }
    internal byte[] BeaconKey { get; }
    internal int Battery = 80;
    internal bool Charging;
    internal bool Unlocked = true;
    internal long UnlockedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    internal string Network = "wifi";
    internal string? HotspotError;
    internal bool HotspotOn;
    internal bool AcceptFiles = true;
    private int _handoffReq;

    public event Action<string>? Logged;

    public StandInPhone(StandInPhoneOptions options)
    {
        Opt = options;
        Directory.CreateDirectory(options.StateDir);
        _key = LoadKey();
        _pcs = File.Exists(StatePath("pcs.json"))
            ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(StatePath("pcs.json"))) ?? [] : [];
        var keys = File.Exists(StatePath("keys.json"))
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath("keys.json")))! : null;
        if (keys is null)
        {
            keys = new() { ["unlockKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                           ["beaconKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
            File.WriteAllText(StatePath("keys.json"), JsonSerializer.Serialize(keys));
        }
        UnlockKey = Convert.FromBase64String(keys["unlockKey"]);
        BeaconKey = Convert.FromBase64String(keys["beaconKey"]);
        _code = options.PairCode ?? NewCode();
        if (_code.Length == 0) _code = null;
        LoadData();
    }

    /// <summary>The port the link listens on (after <see cref="Start"/>).</summary>
    public int Port { get; private set; }
    public byte[] PublicKey => Crypto.PublicBytes(_key);
    /// <summary>Crypto.PhoneId of the phone's key, as in its mDNS TXT record.</summary>
    public string Id => Crypto.PhoneId(PublicKey);
    public string? PairCode { get { lock (Gate) return _code; } }
    /// <summary>SAS of the last successful handshake (pairing or connect).</summary>
    public string? LastSas { get; internal set; }
    /// <summary>Clipboard text last copied (by the PC or the phone).</summary>
    public string? Clipboard { get; internal set; }
    public string ReceivedDir => StatePath("received");
    public string StateDir => Opt.StateDir;
    public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }
    /// <summary>Links whose session runs (after the handshake, and after confirm when pairing).</summary>
    public int Connections { get { lock (_links) return _links.Count(l => l.Ready); } }

    internal string StatePath(string name) => Path.Combine(Opt.StateDir, name);

    private ECDiffieHellman LoadKey()
    {
        var path = StatePath("phone-key.bin");
        var k = Crypto.NewKeyPair();
        if (File.Exists(path)) k.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
        else File.WriteAllBytes(path, k.ExportPkcs8PrivateKey());
        return k;
    }

    internal ECDiffieHellman Key { get { lock (Gate) return _key; } }

    private static string NewCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Parse(Opt.Address), Opt.Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Log($"phone {Opt.Name} id={Id} listening on {Opt.Address}:{Port}" +
            (_code is null ? ", pairing closed" : $", pairing code {_code}"));
        if (Opt.MdnsPort > 0)
        {
            try { _mdns = new MdnsResponder(this, Opt.MdnsPort); }
            catch (SocketException e) { Log($"mDNS: port {Opt.MdnsPort} not available ({e.Message})"); }
        }
        _ = Task.Run(AcceptLoop);
        _ = Task.Run(AudioLoop);
    }

    public void Stop()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        _mdns?.Dispose();
        foreach (var l in LinksSnapshot()) l.Close("phone stopped");
        Log("phone stopped");
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            var link = new PhoneLink(this, tcp);
            lock (_links) _links.Add(link);
            _ = Task.Run(link.RunAsync);
        }
    }

    internal void Remove(PhoneLink link)
    {
        lock (_links) _links.Remove(link);
        lock (Gate)
        {
            if (_pairing == link) _pairing = null;
            if (_unlock?.Link == link) _unlock = null;
        }
    }

    internal List<PhoneLink> LinksSnapshot() { lock (_links) return _links.ToList(); }
    internal IEnumerable<PhoneLink> Ready => LinksSnapshot().Where(l => l.Ready);

    internal void Broadcast(int type, object body)
    {
        foreach (var l in Ready) l.SendJson(type, body);
    }

    // ----- log -----

    public void Log(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {text}";
        lock (_lines) _lines.Add(line);
        if (Opt.Console) System.Console.WriteLine(line);
        Opt.Log?.Invoke(line);
        Logged?.Invoke(line);
    }

    /// <summary>Waits for a log line (from index <paramref name="from"/> on) that contains <paramref name="text"/>.</summary>
    public async Task<string> WaitForAsync(string text, TimeSpan timeout, int from = 0)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void On(string l) { if (l.Contains(text)) tcs.TrySetResult(l); }
        Logged += On;
        try
        {
            if (Lines.Skip(from).FirstOrDefault(l => l.Contains(text)) is { } hit) return hit;
            return await tcs.Task.WaitAsync(timeout);
        }
        finally { Logged -= On; }
    }

    // ----- pairing -----

    /// <summary>Status for a link's first message; a pairing link holds the pairing slot.</summary>
    internal int Admit(PhoneLink link, int role, byte[] pcKey)
    {
        lock (Gate)
        {
            if (role == Protocol.RoleConnect)
                return _pcs.Contains(Convert.ToBase64String(pcKey)) ? Protocol.StOk : Protocol.StUnknownPc;
            if (role != Protocol.RolePair) return Protocol.StBadRequest;
            if (_locked) return Protocol.StPairLocked;
            if (_code is null) return Protocol.StPairClosed;
            if (_pairing is not null) return Protocol.StBusy;
            _pairing = link;
            return Protocol.StOk;
        }
    }

    internal string CodeFor(int role) { lock (Gate) return role == Protocol.RolePair ? _code ?? "" : ""; }

    /// <summary>A wrong confirmation from a pairing link: StAuthFailed, the third time StPairLocked.</summary>
    internal int WrongCode(PhoneLink link)
    {
        lock (Gate)
        {
            if (_pairing == link) _pairing = null;
            if (++_wrong < 3) return Protocol.StAuthFailed;
            _locked = true;
            return Protocol.StPairLocked;
        }
    }

    private string Pair(string arg)
    {
        lock (Gate)
        {
            _wrong = 0; _locked = false;
            _code = arg switch { "" => NewCode(), "off" => null, _ => arg };
            return _code is null ? "pairing closed" : $"pairing open, code {_code}";
        }
    }

    private string ConfirmPairing(bool ok)
    {
        PhoneLink? link;
        lock (Gate)
        {
            link = _pairing is { AwaitingConfirm: true } p ? p : null;
            if (link is null) return "no pairing waits for confirmation";
            _pairing = null;
            if (ok)
            {
                _wrong = 0;
                _pcs.Add(Convert.ToBase64String(link.PcKey));
                File.WriteAllText(StatePath("pcs.json"), JsonSerializer.Serialize(_pcs));
            }
        }
        link.Send(Protocol.TPairResult, [(byte)(ok ? 1 : 0)]);
        if (!ok) { link.Close("pairing refused"); return "pairing refused"; }
        link.BeginSession();
        return "pairing confirmed, PC remembered";
    }

    // ----- commands -----

    /// <summary>Runs one typed command; the answer is logged and returned.</summary>
    public string Execute(string commandLine)
    {
        var args = Split(commandLine);
        if (args.Count == 0) return "";
        Log("> " + commandLine.Trim());
        string result;
        try { result = Run(args[0].ToLowerInvariant(), args.Skip(1).ToList()); }
        catch (Exception e) { result = "error: " + e.Message; }
        Log("= " + result);
        return result;
    }

    private string Run(string cmd, List<string> a)
    {
        string Arg(int i) => i < a.Count ? a[i] : "";
        string Rest(int i) => string.Join(' ', a.Skip(i));
        switch (cmd)
        {
            case "help":
                return "pair [CODE|off], code, confirm, refuse, unlock yes|no, notify KEY APP TITLE TEXT [act=L] [reply=L] [silent], " +
                       "dismiss KEY, sms NUMBER TEXT, ring NUMBER, answer [ID], hangup [ID], missed NUMBER, copy TEXT, copyimg FILE, " +
                       "link URL [TITLE], send FILE [cancel], status [battery=N] [charging=on|off] [unlocked=on|off] [network=NAME], " +
                       "hotspot ok|ERROR, accept on|off, camoff, newkey, drop, list, quit";
            case "pair": return Pair(Arg(0));
            case "code":
                lock (Gate) return _code is null ? "pairing closed" : $"pairing code {_code}" + (_locked ? " (locked)" : "");
            case "confirm": return ConfirmPairing(true);
            case "refuse": return ConfirmPairing(false);
            case "unlock": return AnswerUnlock(Arg(0) is "yes" or "ok" or "confirm");
            case "notify": return PostNotification(a);
            case "dismiss": return RemoveNotification(Arg(0));
            case "sms": return IncomingSms(Arg(0), Rest(1));
            case "ring": return Ring(Arg(0));
            case "answer": return PhoneAnswer(Arg(0));
            case "hangup": return PhoneHangup(Arg(0));
            case "missed": return Missed(Arg(0));
            case "copy":
                Clipboard = Rest(0);
                foreach (var l in Ready) l.Send(Protocol.TClipboard, Encoding.UTF8.GetBytes(Clipboard));
                return $"clipboard text sent ({Clipboard.Length} chars)";
            case "copyimg": return CopyImage(Arg(0));
            case "link":
            {
                var req = Interlocked.Increment(ref _handoffReq);
                Broadcast(Protocol.THandoff, new { req, url = Arg(0), title = a.Count > 1 ? Rest(1) : null });
                return $"link shared (req {req})";
            }
            case "send":
            {
                var path = Path.GetFullPath(Arg(0));
                if (!File.Exists(path)) return "no such file: " + path;
                var links = Ready.ToList();
                foreach (var l in links) _ = Task.Run(() => l.SendFile(path, null, Arg(1) == "cancel"));
                return $"sending {Path.GetFileName(path)} ({new FileInfo(path).Length} B) to {links.Count} link(s)";
            }
            case "status": return SetStatus(a);
            case "hotspot":
                HotspotError = Arg(0) is "" or "ok" ? null : Arg(0);
                return HotspotError is null ? "hotspot works" : "hotspot fails with " + HotspotError;
            case "accept":
                AcceptFiles = Arg(0) != "off";
                return AcceptFiles ? "files from the PC are accepted" : "files from the PC are refused";
            case "camoff":
            {
                var cams = LinksSnapshot().Where(l => l.CameraOn).ToList();
                foreach (var l in cams) l.StopCamera("user");
                return $"camera stopped on {cams.Count} link(s)";
            }
            case "newkey":
                lock (Gate)
                {
                    _key = Crypto.NewKeyPair();
                    File.WriteAllBytes(StatePath("phone-key.bin"), _key.ExportPkcs8PrivateKey());
                }
                return "new phone key, id " + Id;
            case "drop":
            {
                var all = LinksSnapshot();
                foreach (var l in all) l.Close("dropped by command");
                return $"dropped {all.Count} connection(s)";
            }
            case "list": return ListReceived();
            case "quit": Stop(); return "bye";
            default: return "unknown command (try help)";
        }
    }

    private string SetStatus(List<string> a)
    {
        foreach (var kv in a)
        {
            var (k, v) = kv.IndexOf('=') is var i and > 0 ? (kv[..i], kv[(i + 1)..]) : (kv, "");
            bool On() => v is "on" or "yes" or "true" or "1";
            switch (k)
            {
                case "battery": Battery = int.Parse(v); break;
                case "charging": Charging = On(); break;
                case "network": Network = v; break;
                case "unlocked":
                    Unlocked = On();
                    if (Unlocked) UnlockedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    break;
                default: return "unknown status field " + k;
            }
        }
        Broadcast(Protocol.TStatus, StatusBody());
        return $"status battery={Battery} charging={Charging} unlocked={Unlocked} network={Network}";
    }

    internal object StatusBody() =>
        new { battery = Battery, charging = Charging, unlocked = Unlocked, unlockedAt = UnlockedAt, network = Network };

    private string CopyImage(string file)
    {
        var data = File.ReadAllBytes(file);
        var mime = ClipImage.Sniff(data);
        if (mime is null) return "not a PNG or JPEG image";
        var (w, h) = ImageSize(data);
        var img = new ClipImage(mime, data, w, h);
        foreach (var l in Ready)
        {
            l.Send(Protocol.TClipImageOpen, img.OpenPayload());
            for (int off = 0; off < data.Length; off += Protocol.ChunkSize)
                l.Send(Protocol.TClipImageChunk, data.AsSpan(off, Math.Min(Protocol.ChunkSize, data.Length - off)));
            l.Send(Protocol.TClipImageClose, []);
        }
        return $"clip image {mime} {data.Length} B {w}x{h} hash={img.Hash[..12]}";
    }

    /// <summary>Width and height from a PNG header or a JPEG start-of-frame; (0, 0) if unknown.</summary>
    internal static (int W, int H) ImageSize(byte[] d)
    {
        if (ClipImage.Sniff(d) == "image/png" && d.Length >= 24)
            return (BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(20)));
        for (int i = 2; i + 9 < d.Length;)
        {
            if (d[i] != 0xFF) { i++; continue; }
            int marker = d[i + 1], len = (d[i + 2] << 8) | d[i + 3];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((d[i + 7] << 8) | d[i + 8], (d[i + 5] << 8) | d[i + 6]);
            i += 2 + len;
        }
        return (0, 0);
    }

    private string ListReceived()
    {
        var sb = new StringBuilder();
        foreach (var dir in new[] { ReceivedDir, StatePath("clip") })
            if (Directory.Exists(dir))
                foreach (var f in new DirectoryInfo(dir).GetFiles().Where(f => !f.Name.StartsWith('.')).OrderBy(f => f.LastWriteTimeUtc))
                    sb.Append($"{Path.GetFileName(dir)}/{f.Name} ({f.Length} B); ");
        sb.Append($"clipboard: {(Clipboard is null ? "-" : "\"" + Clipboard + "\"")}");
        return sb.ToString();
    }

    /// <summary>Splits a command line at blanks; double quotes group words.</summary>
    internal static List<string> Split(string line)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted) { if (any) list.Add(cur.ToString()); cur.Clear(); any = false; }
            else { cur.Append(c); any = true; }
        }
        if (any) list.Add(cur.ToString());
        return list;
    }

    // ----- phone audio (mirror) and call audio, every 20 ms -----

    private async Task AudioLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Protocol.CallFrameMs));
        long mediaSample = 0, callSample = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                var links = Ready.ToList();
                if (links.Any(l => l.AudioOn))
                {
                    // 20 ms of a 440 Hz tone, 48 kHz stereo, 16-bit little-endian.
                    var pcm = Tone(440, 48000, 2, 960, ref mediaSample);
                    foreach (var l in links.Where(l => l.AudioOn)) l.Send(Protocol.TAudio, pcm);
                }
                if (CallAudioOnPc())
                {
                    // 20 ms of a 425 Hz tone, 16 kHz mono: Protocol.CallFrameBytes bytes.
                    var pcm = Tone(425, Protocol.CallRate, 1, Protocol.CallFrameBytes / 2, ref callSample);
                    foreach (var l in links)
                    {
                        if (!l.CallAudioConfigSent)
                        {
                            l.CallAudioConfigSent = true;
                            l.SendJson(Protocol.TCallAudioConfig, new { codec = "pcm16", rate = Protocol.CallRate, channels = 1, frameMs = Protocol.CallFrameMs });
                        }
                        l.Send(Protocol.TCallAudioDown, pcm);
                    }
                }
                else foreach (var l in links) l.CallAudioConfigSent = false;
            }
        }
        catch (OperationCanceledException) { }
    }

    private static byte[] Tone(double hz, int rate, int channels, int samples, ref long n)
    {
        var pcm = new byte[samples * channels * 2];
        for (int i = 0; i < samples; i++, n++)
        {
            var v = (short)(Math.Sin(2 * Math.PI * hz * n / rate) * 8000);
            for (int c = 0; c < channels; c++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan((i * channels + c) * 2), v);
        }
        return pcm;
    }
}
