// Stand-in phone (see StandInPhone.cs): its data — contacts, SMS, calls, notifications, unlock,
// hotspot and recent files — and the answers to the PC's requests about them.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalriTec.Core;

namespace JalriTec.StandInPhone;

public sealed partial class StandInPhone
{
    private List<Contact> _contacts = [];
    private List<SmsThreadData> _sms = [];
    private List<CallLogEntry> _callLog = [];
    private readonly List<CallData> _calls = [];
    private int _callSeq;
    private readonly Dictionary<string, string[]> _notes = new();
    private UnlockRequest? _unlock;

    private sealed record UnlockRequest(PhoneLink Link, int Req, string Host, byte[] Challenge);
    private sealed record FileEntry(string Name, string Kind);

    internal sealed class SmsThreadData
    {
        public long Thread { get; set; }
        public string Address { get; set; } = "";
        public string? Name { get; set; }
        public List<SmsMessage> Messages { get; set; } = [];
    }

    internal sealed class CallData
    {
        public string Id { get; set; } = "";
        public string State { get; set; } = "";
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Incoming { get; set; }
        public long Since { get; set; }
        public bool Muted { get; set; }
        public string Audio { get; set; } = "phone";
        [JsonIgnore] public long AnsweredAt { get; set; }
        [JsonIgnore] public bool Live => State is "dialing" or "active" or "holding";
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private T Load<T>(string name, bool changeable) where T : new()
    {
        var path = changeable && File.Exists(StatePath(name)) ? StatePath(name) : Path.Combine(Opt.DataDir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json.Options) ?? new T() : new T();
    }

    private void Save(string name, object value) =>
        File.WriteAllText(StatePath(name), JsonSerializer.Serialize(value, Json.Options));

    private void LoadData()
    {
        _contacts = Load<List<Contact>>("contacts.json", false);
        _sms = Load<List<SmsThreadData>>("sms.json", true);
        _callLog = Load<List<CallLogEntry>>("calls.json", true);
    }

    private static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private static bool SameNumber(string? a, string? b)
    {
        string x = Digits(a), y = Digits(b);
        return x.Length > 0 && y.Length > 0 && (x.EndsWith(y[^Math.Min(8, y.Length)..]) || y.EndsWith(x[^Math.Min(8, x.Length)..]));
    }

    private string ContactName(string number) =>
        _contacts.FirstOrDefault(c => c.Numbers.Any(n => SameNumber(n.Number, number)))?.Name ?? "";

    // ----- SMS -----

    internal object SmsThreads(int limit)
    {
        lock (Gate)
            return _sms.Select(t => new
            {
                thread = t.Thread, address = t.Address, name = t.Name,
                snippet = t.Messages.LastOrDefault()?.Body, date = t.Messages.LastOrDefault()?.Date ?? 0,
                unread = t.Messages.Count(m => !m.Out && !m.Read),
            }).OrderByDescending(t => t.date).Take(limit).ToArray();
    }

    internal SmsMessage[] SmsMessages(long thread, int limit)
    {
        lock (Gate)
            return _sms.FirstOrDefault(t => t.Thread == thread)?.Messages.OrderBy(m => m.Date).TakeLast(limit).ToArray() ?? [];
    }

    private (SmsThreadData Thread, SmsMessage Msg) AddSms(string address, string body, bool outgoing)
    {
        var t = _sms.FirstOrDefault(t => SameNumber(t.Address, address));
        if (t is null)
        {
            var name = ContactName(address);
            t = new SmsThreadData { Thread = _sms.Select(x => x.Thread).DefaultIfEmpty().Max() + 1, Address = address, Name = name.Length > 0 ? name : null };
            _sms.Add(t);
        }
        var id = _sms.SelectMany(x => x.Messages).Select(m => m.Id).DefaultIfEmpty().Max() + 1;
        var msg = new SmsMessage(id, address, body, Now, outgoing, outgoing);
        t.Messages.Add(msg);
        Save("sms.json", _sms);
        return (t, msg);
    }

    internal (bool Ok, string Error) SendSms(string[] to, string body)
    {
        if (to.Length == 0 || to.Any(string.IsNullOrWhiteSpace) || body.Length == 0) return (false, "bad_request");
        // Sending only adds the message to the stored threads in sms.json and logs it. Nothing
        // leaves the machine, whereas a real phone hands the text to the mobile network for
        // delivery.
        lock (Gate) foreach (var a in to) AddSms(a, body, true);
        Log($"SMS sent to {string.Join(", ", to)}: \"{body}\"");
        return (true, "");
    }

    private string IncomingSms(string number, string body)
    {
        if (number.Length == 0 || body.Length == 0) return "usage: sms NUMBER TEXT";
        SmsThreadData t; SmsMessage m;
        lock (Gate) (t, m) = AddSms(number, body, false);
        Broadcast(Protocol.TSmsNew, new { thread = t.Thread, address = number, name = t.Name ?? "", body, date = m.Date });
        return $"SMS from {number} in thread {t.Thread}";
    }

    internal Contact[] Contacts(string query, int limit)
    {
        var digits = Digits(query);
        lock (Gate)
            return _contacts.Where(c => query.Length == 0 || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                        || (digits.Length > 0 && c.Numbers.Any(n => Digits(n.Number).Contains(digits))))
                            .Take(limit).ToArray();
    }

    internal CallLogEntry[] CallLog(int limit)
    {
        lock (Gate) return _callLog.OrderByDescending(c => c.Date).Take(limit).ToArray();
    }

    // ----- calls -----

    internal object CallsBody() { lock (Gate) return new { calls = _calls.ToArray() }; }

    private void BroadcastCalls(object? body = null) => Broadcast(Protocol.TCallState, body ?? CallsBody());

    internal bool CallAudioOnPc() { lock (Gate) return _calls.Any(c => c.Audio == "pc" && c.State is "dialing" or "active"); }

    private CallData NewCall(string number, bool incoming)
    {
        var c = new CallData
        {
            Id = "c" + ++_callSeq, State = incoming ? "ringing" : "dialing", Number = number,
            Name = ContactName(number), Incoming = incoming, Since = Now,
        };
        _calls.Add(c);
        return c;
    }

    /// <summary>Ends a call: reported once as "ended", then without it, and written to the call log
    /// with the type the program reads: "in", "out" or "missed".</summary>
    private void End(CallData c, string type, string? how = null)
    {
        object body;
        lock (Gate)
        {
            c.State = "ended";
            body = CallsBody();
            _calls.Remove(c);
            _callLog.Add(new CallLogEntry(c.Number, c.Name, c.Since, c.AnsweredAt > 0 ? (Now - c.AnsweredAt) / 1000 : 0, type));
            Save("calls.json", _callLog);
        }
        BroadcastCalls(body);
        BroadcastCalls();
        Log($"call {c.Id} ended ({how ?? type})");
    }

    private CallData? FindCall(string id, Func<CallData, bool> fallback)
    {
        lock (Gate) return id.Length > 0 ? _calls.FirstOrDefault(c => c.Id == id) : _calls.LastOrDefault(fallback);
    }

    private static string EndType(CallData c) =>
        c.Incoming ? "in" : "out";

    /// <summary>A call command from the PC; the new call list follows the answer.</summary>
    internal (bool Ok, string Error) CallCommand(JsonElement b)
    {
        var cmd = PhoneLink.Str(b, "cmd") ?? "";
        var id = PhoneLink.Str(b, "id") ?? "";
        var on = b.TryGetProperty("on", out var o) && o.ValueKind == JsonValueKind.True;
        var audio = PhoneLink.Str(b, "audio") == "pc" ? "pc" : "phone";
        CallData? c = id.Length > 0 ? FindCall(id, _ => false) : null;
        if (id.Length > 0 && c is null) return (false, "not_found");
        List<CallData> live;
        lock (Gate) live = _calls.Where(x => x.Live).ToList();
        switch (cmd)
        {
            case "dial":
                var number = PhoneLink.Str(b, "number") ?? "";
                if (Digits(number).Length == 0) return (false, "bad_request");
                // Dialing only adds a call record in the dialing state; no call is placed. It
                // stays dialing until an answer or hangup command arrives, whereas on a real phone
                // the network connects or fails the call.
                lock (Gate) c = NewCall(number, false);
                break;
            case "answer":
                if (c is not { State: "ringing" }) return (false, "not_ringing");
                lock (Gate) { c.State = "active"; c.Audio = audio; c.AnsweredAt = c.Since = Now; }
                break;
            case "reject":
                if (c is not { State: "ringing" }) return (false, "not_ringing");
                End(c, "in", "rejected");
                return (true, "");
            case "hangup":
                if (c is null) return (false, "not_found");
                End(c, EndType(c));
                return (true, "");
            case "hold":
                if (c is not { State: "active" or "holding" }) return (false, "not_active");
                lock (Gate) c.State = on ? "holding" : "active";
                break;
            case "mute":
            case "audio":
            case "dtmf":
                if (live.Count == 0) return (false, "no_call");
                lock (Gate) foreach (var x in live) { if (cmd == "mute") x.Muted = on; if (cmd == "audio") x.Audio = audio; }
                // DTMF only logs the digit and sends no tone to any other party, whereas on a real
                // call the digit is sent down the line.
                if (cmd == "dtmf") { Log($"DTMF {PhoneLink.Str(b, "digit")}"); return (true, ""); }
                break;
            default:
                return (false, "unsupported");
        }
        BroadcastCalls();
        return (true, "");
    }

    private string Ring(string number)
    {
        if (number.Length == 0) return "usage: ring NUMBER";
        CallData c;
        lock (Gate) c = NewCall(number, true);
        BroadcastCalls();
        return $"call {c.Id} from {number} rings";
    }

    private string PhoneAnswer(string id)
    {
        var c = FindCall(id, x => x.State is "ringing" or "dialing");
        if (c is not { State: "ringing" or "dialing" }) return "no ringing or dialing call";
        lock (Gate) { c.State = "active"; c.AnsweredAt = c.Since = Now; }
        BroadcastCalls();
        return $"call {c.Id} active (audio on {c.Audio})";
    }

    private string PhoneHangup(string id)
    {
        var c = FindCall(id, _ => true);
        if (c is null) return "no call";
        End(c, EndType(c));
        return $"call {c.Id} hung up";
    }

    private string Missed(string number)
    {
        var r = Ring(number);
        CallData? c;
        lock (Gate) c = _calls.LastOrDefault();
        if (c is null) return r;
        // A missed call here is a ring that ends by itself after a fixed two seconds if it is
        // still ringing. On a real phone the ring lasts until the caller gives up or the network
        // stops it.
        _ = Task.Delay(2000).ContinueWith(_ => { if (c.State == "ringing") End(c, "missed"); });
        return r + ", missed in 2 s";
    }

    // ----- notifications -----

    private string PostNotification(List<string> a)
    {
        if (a.Count < 4) return "usage: notify KEY APP TITLE TEXT [act=LABEL]... [reply=LABEL] [silent]";
        var extra = a.Skip(4).ToList();
        var actions = extra.Where(x => x.StartsWith("act=") || x.StartsWith("reply="))
            .Select((x, i) => new { id = i, title = x[(x.IndexOf('=') + 1)..], reply = x.StartsWith("reply=") }).ToArray();
        lock (Gate) _notes[a[0]] = actions.Select(x => x.title).ToArray();
        Broadcast(Protocol.TNotify, new
        {
            key = a[0], pkg = "app." + a[1].ToLowerInvariant(), app = a[1], title = a[2],
            text = string.Join(' ', a.Skip(3).Where(x => !x.StartsWith("act=") && !x.StartsWith("reply=") && x != "silent")),
            when = Now, icon = (string?)null, actions, silent = extra.Contains("silent"),
        });
        return $"notification {a[0]} posted with {actions.Length} action(s)";
    }

    private string RemoveNotification(string key)
    {
        lock (Gate) _notes.Remove(key);
        Broadcast(Protocol.TNotifyRemoved, new { key });
        return $"notification {key} removed";
    }

    internal void OnNotifyAction(JsonElement b)
    {
        var key = PhoneLink.Str(b, "key") ?? "";
        var id = b.TryGetProperty("action", out var x) && x.TryGetInt32(out var n) ? n : -1;
        string label;
        lock (Gate) label = _notes.TryGetValue(key, out var acts) && id >= 0 && id < acts.Length ? acts[id] : "?";
        var text = PhoneLink.Str(b, "text");
        Log($"notification {key}: action {id} ({label})" + (text is null ? "" : $" reply \"{text}\""));
    }

    internal void OnNotifyDismissed(string key)
    {
        bool known;
        lock (Gate) known = _notes.Remove(key);
        Log($"notification {key} dismissed on the PC" + (known ? "" : " (unknown)"));
    }

    // ----- unlock -----

    internal void OnUnlockRequest(PhoneLink link, JsonElement b)
    {
        var req = PhoneLink.Int(b, "req") ?? 0;
        var host = PhoneLink.Str(b, "host") ?? "";
        var challenge = Convert.FromBase64String(PhoneLink.Str(b, "challenge") ?? "");
        if (PhoneLink.Str(b, "mode") == "auto")
        {
            // Automatic unlocking needs no tap, only an unlocked phone.
            Reply(new UnlockRequest(link, req, host, challenge), Unlocked, "locked");
            return;
        }
        lock (Gate) _unlock = new UnlockRequest(link, req, host, challenge);
        Log($"UNLOCK request for {host} – type 'unlock yes' or 'unlock no'");
    }

    private string AnswerUnlock(bool yes)
    {
        UnlockRequest? u;
        lock (Gate) { u = _unlock; _unlock = null; }
        if (u is null) return "no unlock request waits";
        Reply(u, yes, "denied");
        return yes ? $"unlock of {u.Host} confirmed" : $"unlock of {u.Host} denied";
    }

    private void Reply(UnlockRequest u, bool ok, string reason)
    {
        u.Link.SendJson(Protocol.TUnlockResp, ok
            ? new { req = u.Req, ok, proof = Convert.ToBase64String(Crypto.UnlockProof(UnlockKey, u.Challenge, u.Host)) }
            : new { req = u.Req, ok, reason } as object);
        Log($"unlock {u.Host}: " + (ok ? "proof sent" : reason));
    }

    // ----- hotspot -----

    internal object Hotspot(int req, bool on)
    {
        var h = Load<Dictionary<string, string>>("hotspot.json", false);
        // The hotspot is only a flag plus the SSID, password and security read from hotspot.json,
        // and no access point starts. A real phone begins broadcasting a Wi-Fi network when
        // tethering is turned on.
        HotspotOn = on && HotspotError is null;
        Log($"hotspot {(HotspotOn ? "on" : "off")}" + (HotspotError is null ? "" : $" (fails: {HotspotError})"));
        return new
        {
            req, enabled = HotspotOn, ssid = h.GetValueOrDefault("ssid", ""), pass = h.GetValueOrDefault("pass", ""),
            security = h.GetValueOrDefault("security", ""), error = on ? HotspotError ?? "" : "",
        };
    }

    // ----- recent files -----

    private string FilesDir => Path.Combine(Opt.DataDir, "files");

    internal object PhoneFiles(int req, int limit, bool thumbs, int px)
    {
        if (!Unlocked) return new { req, error = "locked" };
        var files = Load<List<FileEntry>>("files.json", false)
            .Select(e => (e, fi: new FileInfo(Path.Combine(FilesDir, e.Name)))).Where(x => x.fi.Exists).Take(limit)
            .Select(x => new
            {
                id = x.e.Name, name = x.e.Name, size = x.fi.Length, mime = Mime(x.e.Name),
                date = new DateTimeOffset(x.fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(), kind = x.e.Kind,
                thumb = thumbs && Mime(x.e.Name).StartsWith("image/") ? Thumb(x.fi.FullName, px) : "",
            }).ToArray();
        return new { req, files };
    }

    /// <summary>The file behind a phone-file id, or an error code.</summary>
    internal (string? Path, string Error) PhoneFile(string id)
    {
        if (!Unlocked) return (null, "locked");
        var path = Path.Combine(FilesDir, IncomingFiles.Sanitize(id));
        return File.Exists(path) && Load<List<FileEntry>>("files.json", false).Any(e => e.Name == id) ? (path, "") : (null, "not_found");
    }

    private static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".txt" => "text/plain",
        ".pdf" => "application/pdf", ".mp4" => "video/mp4", _ => "application/octet-stream",
    };

    /// <summary>A base64 thumbnail: the image itself when it fits into px, else scaled by ffmpeg.</summary>
    private string Thumb(string path, int px)
    {
        var data = File.ReadAllBytes(path);
        var (w, h) = ImageSize(data);
        if (w > 0 && w <= px && h <= px) return Convert.ToBase64String(data);
        try
        {
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var x in new[] { "-v", "error", "-i", path, "-vf", $"scale={px}:{px}:force_original_aspect_ratio=decrease",
                                      "-frames:v", "1", "-c:v", "mjpeg", "-f", "image2pipe", "-" })
                psi.ArgumentList.Add(x);
            using var p = Process.Start(psi)!;
            using var ms = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit();
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception e) { Log("thumbnail: " + e.Message); return ""; }
    }
}
