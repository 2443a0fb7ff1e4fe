/*
 * Turns frames from a started LinkClient into cached state (caps, status, calls) and events, and
 * sends requests to the phone. Each incoming frame goes first to the incoming-file and clip-image
 * receivers; only frames neither of them takes reach the type switch. A request takes a number
 * from a shared counter and is registered in a pending table before it is sent. A reply carrying
 * the same "req" completes it through Answer. File fetches use a separate table that IncomingFiles
 * resolves and completes. When the link closes, pending requests are cancelled and fetches failed
 * before Closed is raised.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriTec.Core;

/// <summary>
/// Die laufende Sitzung mit einem gekoppelten Handy über eine gestartete <see cref="LinkClient"/>-Verbindung.
/// Rahmen vom Handy werden zu Ereignissen; Anfragen gehen als Rahmen mit „req“ hinaus und werden
/// über dieselbe Nummer in der Antwort zugeordnet (mit Frist).
/// </summary>
public sealed class PhoneSession : IDisposable
{
    /// <summary>
    /// This is the default reply deadline. HotspotAsync uses 30 seconds, the webcam start adds the
    /// consent time, and unlock uses the caller's timeout; file fetches have no deadline.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly Peers _peers;
    private readonly ClipImageReceiver _clipImages = new();
    /// <summary>
    /// Maps a request number to the completion that receives the whole JSON reply.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Maps a fetch number to its destination path, the completion that yields the saved path, and
    /// an optional progress sink.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string Path, TaskCompletionSource<string> Done, IProgress<double>? Progress)> _fetches = new();
    /// <summary>
    /// Holds the last issued number; the first request gets 1, because numbers come from an
    /// increment.
    /// </summary>
    private int _req;
    /// <summary>
    /// Set from the link's Closed event and read through IsAlive by callers on other threads.
    /// </summary>
    private volatile bool _closed;

    public LinkClient Link { get; }
    public Peers.Phone Phone { get; }
    public IncomingFiles Files { get; }
    public PhoneCaps? Caps { get; private set; }
    public PhoneStatus? Status { get; private set; }
    public IReadOnlyList<CallInfo> Calls { get; private set; } = [];
    public bool IsAlive => !_closed && !Link.IsClosed;
    /// <summary>
    /// Uses the device name from caps if present, then the link's device name, then the stored
    /// phone name; blank or whitespace counts as absent.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Caps?.Device) ? Caps!.Device! :
        !string.IsNullOrWhiteSpace(Link.DeviceName) ? Link.DeviceName : Phone.Name;

    public event Action<string>? Closed;
    public event Action? CapsChanged;
    public event Action? StatusChanged;
    public event Action? KeysReceived;
    public event Action? CallsChanged;
    public event Action<PhoneNotification>? NotificationPosted;
    public event Action<string>? NotificationRemoved;
    public event Action<SmsIncoming>? SmsReceived;
    public event Action<byte[]>? CallAudioReceived;
    public event Action<CallAudioFormat>? CallAudioConfigReceived;
    public event Action<ClipImage>? ClipImageReceived;
    public event Action<HandoffRequest>? HandoffReceived;
    public event Action<WebcamState>? WebcamStateChanged;
    public event Action<WebcamConfig>? WebcamConfigReceived;
    public event Action<ReadOnlyMemory<byte>, bool, long>? WebcamFrameReceived;

    public PhoneSession(LinkClient link, Peers peers, Peers.Phone phone, Func<string> downloadsDir)
    {
        Link = link; _peers = peers; Phone = phone;
        // ResolveTarget lets IncomingFiles find where a fetched file goes, using the path
        // FetchPhoneFileAsync registered; an unknown number gives null.
        Files = new IncomingFiles(downloadsDir, link.SendJson)
        {
            ResolveTarget = req => _fetches.TryGetValue(req, out var f) ? f.Path : null,
        };
        // Success and failure remove the entry, so each fetch completes once. Progress only reads
        // the entry and leaves it in place.
        Files.Fetched += (req, path) => { if (_fetches.TryRemove(req, out var f)) f.Done.TrySetResult(path); };
        Files.FetchFailed += (req, err) => { if (_fetches.TryRemove(req, out var f)) f.Done.TrySetException(new PhoneFilesException(err)); };
        Files.FetchProgress += (req, p) => { if (_fetches.TryGetValue(req, out var f)) f.Progress?.Report(p); };
        _clipImages.Received += img => ClipImageReceived?.Invoke(img);
        // The frame and close handlers are attached last, after the file and clip-image wiring
        // they depend on is set up.
        link.FrameReceived += OnFrame;
        link.Closed += OnClosed;
    }

    /// <summary>
    /// Before any caps frame arrives, every feature check is false.
    /// </summary>
    public bool Has(string feature) => Caps?.Has(feature) == true;

    private void OnClosed(string reason)
    {
        // The session is marked closed first, so new requests fail at IsAlive while the rest of
        // the cleanup runs.
        _closed = true;
        Files.Abort();
        // Cancelling makes an awaiting RequestAsync throw an OperationCanceledException, which
        // OpAsync and the other wrappers turn into "timeout" results.
        foreach (var p in _pending.Values) p.TrySetCanceled();
        foreach (var f in _fetches.Values) f.Done.TrySetException(new PhoneFilesException("closed"));
        Closed?.Invoke(reason);
    }

    // ----- eingehende Rahmen -----

    private void OnFrame(int type, byte[] payload)
    {
        // A frame handled by the file or clip-image receiver stops here and never reaches the
        // switch.
        if (Files.Handle(type, payload) || _clipImages.Handle(type, payload)) return;
        switch (type)
        {
            case Protocol.TCaps:
                Caps = Wire.Parse<PhoneCaps>(payload);
                CapsChanged?.Invoke();
                break;
            case Protocol.TStatus:
                Status = Wire.Parse<PhoneStatus>(payload);
                StatusChanged?.Invoke();
                break;
            case Protocol.TKeys:
                // Both keys must be exactly 32 bytes; otherwise the frame is dropped without
                // storing anything or raising an event.
                if (Wire.Parse<KeysBody>(payload) is { UnlockKey: { Length: 32 } u, BeaconKey: { Length: 32 } b })
                {
                    _peers.SetKeys(Phone.PublicKey, u, b);
                    KeysReceived?.Invoke();
                }
                break;
            case Protocol.TNotify:
                if (Wire.Parse<PhoneNotification>(payload) is { Key: not null } n) NotificationPosted?.Invoke(n);
                break;
            case Protocol.TNotifyRemoved:
                if (Body(payload) is { } rm && Str(rm, "key") is { } key) NotificationRemoved?.Invoke(key);
                break;
            case Protocol.TSmsNew:
                if (Wire.Parse<SmsIncoming>(payload) is { } sms) SmsReceived?.Invoke(sms);
                break;
            case Protocol.TCallState:
                // A body without a calls array clears the list, and CallsChanged is still raised.
                Calls = Wire.Parse<CallsBody>(payload)?.Calls ?? [];
                CallsChanged?.Invoke();
                break;
            case Protocol.TCallAudioConfig:
                if (Wire.Parse<CallAudioFormat>(payload) is { } fmt) CallAudioConfigReceived?.Invoke(fmt);
                break;
            case Protocol.TCallAudioDown:
                CallAudioReceived?.Invoke(payload);
                break;
            case Protocol.THandoff:
                if (Wire.Parse<HandoffRequest>(payload) is { Url: not null } h) HandoffReceived?.Invoke(h);
                break;
            case Protocol.TCamState:
                if (Wire.Parse<WebcamState>(payload) is { } st)
                {
                    WebcamStateChanged?.Invoke(st);
                    // A camera state that carries a req answers a waiting StartWebcamAsync. While
                    // the state is "asking" (consent pending), only the event fires and the
                    // request keeps waiting.
                    if (st.Req is int sr && st.State != Webcam.StAsking) Answer(sr, payload);
                }
                break;
            case Protocol.TCamConfig:
                if (Webcam.ParseConfig(payload) is { } cfg) WebcamConfigReceived?.Invoke(cfg);
                break;
            case Protocol.TCamFrame:
                if (Webcam.ParseFrame(payload, out var k, out var pts, out var data)) WebcamFrameReceived?.Invoke(data, k, pts);
                break;
            case Protocol.TPhoneFileGet:
                // Das Handy lehnt einen Abruf ab, ohne die Datei zu schicken.
                if (Body(payload) is { } fg && Int(fg, "req") is int fr && _fetches.TryRemove(fr, out var fetch))
                    fetch.Done.TrySetException(new PhoneFilesException(Str(fg, "error") ?? "io"));
                break;
            default:
                // Antworten auf Anfragen: SMS, Anrufe, Kontakte, Hotspot, Entsperren, Dateiliste, Links.
                if (Body(payload) is { } r && Int(r, "req") is int id) Answer(id, payload);
                break;
        }
    }

    private void Answer(int req, byte[] payload)
    {
        // Removal is atomic, so a late or duplicate reply for the same number is dropped.
        if (!_pending.TryRemove(req, out var tcs)) return;
        using var doc = JsonDocument.Parse(payload);
        // The root is cloned because the document is disposed when the method returns.
        tcs.TrySetResult(doc.RootElement.Clone());
    }

    private static JsonElement? Body(byte[] payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            // Invalid JSON and roots that are not objects (arrays, strings) both give null.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    private static T Read<T>(JsonElement e) => e.Deserialize<T>(Wire.Read)!;

    private sealed record KeysBody(byte[]? UnlockKey, byte[]? BeaconKey);
    private sealed record CallsBody(CallInfo[]? Calls);

    // ----- Anfragen -----

    private int NextReq() => Interlocked.Increment(ref _req);

    /// <summary>Schickt eine Anfrage mit neuer Nummer und wartet auf die Antwort; eine abgelaufene Frist wirft OperationCanceledException.</summary>
    private async Task<JsonElement> RequestAsync(int type, Func<int, object> body, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!IsAlive) throw new OperationCanceledException("Nicht verbunden.");
        // The interlocked increment gives concurrent callers distinct numbers.
        var req = NextReq();
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry exists before the frame is sent, so even an immediate reply finds it.
        _pending[req] = tcs;
        try
        {
            // The body factory receives the number so the payload can carry it as "req".
            var value = body(req);
            if (value is RawJson raw) Link.Send(type, raw.Bytes);
            else Link.SendJson(type, value);
            // When the deadline passes, WaitAsync throws TimeoutException, which is rethrown as
            // OperationCanceledException. Cancellation through ct propagates directly.
            return await tcs.Task.WaitAsync(timeout ?? RequestTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException) { throw new OperationCanceledException("timeout"); }
        finally { _pending.TryRemove(req, out _); }
    }

    private async Task<OpResult> OpAsync(int type, Func<int, object> body)
    {
        try
        {
            var r = await RequestAsync(type, body).ConfigureAwait(false);
            // Success only when "ok" is the JSON literal true; a missing error becomes "".
            // Timeout, close and "not connected" all end in (false, "timeout").
            return new OpResult(r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True, Str(r, "error") ?? "");
        }
        catch (OperationCanceledException) { return new OpResult(false, "timeout"); }
    }

    private static void ThrowSms(JsonElement r)
    {
        // Only a non-empty error throws. Two known codes get their own messages, and any other
        // code is quoted in a generic one.
        if (Str(r, "error") is { Length: > 0 } err)
            throw new SmsException(err, err switch
            {
                "permission" => "Am Handy fehlt die SMS-Berechtigung.",
                "disabled" => "Am Handy ist SMS für den PC ausgeschaltet.",
                _ => "SMS-Fehler am Handy (" + err + ").",
            });
    }

    public async Task<IReadOnlyList<SmsThread>> GetSmsThreadsAsync(int limit)
    {
        var r = await RequestAsync(Protocol.TSmsThreads, req => new { req, limit }).ConfigureAwait(false);
        ThrowSms(r);
        // A reply without a threads array gives an empty list instead of an error.
        return r.TryGetProperty("threads", out var t) ? Read<SmsThread[]>(t) : [];
    }

    public async Task<IReadOnlyList<SmsMessage>> GetSmsMessagesAsync(long thread, int limit)
    {
        var r = await RequestAsync(Protocol.TSmsMessages, req => new { req, thread, limit }).ConfigureAwait(false);
        ThrowSms(r);
        return r.TryGetProperty("messages", out var m) ? Read<SmsMessage[]>(m) : [];
    }

    public Task<OpResult> SendSmsAsync(IEnumerable<string> to, string body) =>
        OpAsync(Protocol.TSmsSend, req => new { req, to = to.ToArray(), body });

    public async Task<IReadOnlyList<Contact>> GetContactsAsync(string query, int limit, CancellationToken ct)
    {
        var r = await RequestAsync(Protocol.TContacts, req => new { req, query, limit }, null, ct).ConfigureAwait(false);
        return r.TryGetProperty("contacts", out var c) ? Read<Contact[]>(c) : [];
    }

    public async Task<IReadOnlyList<CallLogEntry>> GetCallLogAsync(int limit)
    {
        var r = await RequestAsync(Protocol.TCallLog, req => new { req, limit }).ConfigureAwait(false);
        return r.TryGetProperty("calls", out var c) ? Read<CallLogEntry[]>(c) : [];
    }

    // Anrufbefehle
    public Task<OpResult> DialAsync(string number) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "dial", number });
    /// <summary>
    /// onPc routes the answered call's audio to the PC ("pc") instead of the phone.
    /// </summary>
    public Task<OpResult> AnswerAsync(string id, bool onPc) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "answer", id, audio = onPc ? "pc" : "phone" });
    public Task<OpResult> RejectAsync(string id) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "reject", id });
    public Task<OpResult> HangupAsync(string id) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "hangup", id });
    public Task<OpResult> MuteAsync(bool on) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "mute", on });
    public Task<OpResult> HoldAsync(string id, bool on) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "hold", id, on });
    public Task<OpResult> DtmfAsync(char digit) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "dtmf", digit = digit.ToString() });
    public Task<OpResult> SwitchCallAudioAsync(bool toPc) => OpAsync(Protocol.TCallCmd, req => new { req, cmd = "audio", audio = toPc ? "pc" : "phone" });

    /// <summary>
    /// Announces the uplink audio format: mono 16-bit PCM at the protocol rate and frame length,
    /// matching what SendCallAudio sends.
    /// </summary>
    public void SendCallAudioConfig() =>
        Link.SendJson(Protocol.TCallAudioConfig, new { codec = "pcm16", rate = Protocol.CallRate, channels = 1, frameMs = Protocol.CallFrameMs });

    public void SendCallAudio(byte[] frame) => Link.Send(Protocol.TCallAudioUp, frame);

    // Benachrichtigungen
    public void NotificationAction(string key, int action, string? text = null) =>
        Link.SendJson(Protocol.TNotifyAction, new { key, action, text });

    public void DismissNotification(string key) => Link.SendJson(Protocol.TNotifyRemoved, new { key });

    /// <summary>Hotspot am Handy schalten; die Antwort trägt SSID und Passwort.</summary>
    public async Task<HotspotInfo> HotspotAsync(bool on)
    {
        var r = await RequestAsync(Protocol.THotspot, req => new { req, on }, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        return Read<HotspotInfo>(r);
    }

    /// <summary>Fragt das Handy um Freigabe; die Antwort muss den Nachweis über die frische Herausforderung tragen.</summary>
    public async Task<UnlockResult> RequestUnlockAsync(string host, string mode, TimeSpan timeout, CancellationToken ct)
    {
        // The keys come from an earlier keys frame; without them no request goes to the phone.
        var keys = _peers.GetKeys(Phone.PublicKey);
        if (keys is null) return UnlockResult.Fail("no-keys");
        // A fresh random challenge per request means a proof captured for an earlier request
        // cannot match this one.
        var challenge = RandomNumberGenerator.GetBytes(32);
        JsonElement r;
        try
        {
            r = await RequestAsync(Protocol.TUnlockReq, req => new { req, host, mode, challenge = Convert.ToBase64String(challenge) }, timeout, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return UnlockResult.Fail("timeout"); }
        if (!(r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
            return UnlockResult.Fail(Str(r, "reason") ?? Str(r, "error") ?? "denied");
        byte[] proof;
        // A proof that is not valid Base64 fails as "bad-proof" instead of throwing.
        try { proof = Convert.FromBase64String(Str(r, "proof") ?? ""); }
        catch (FormatException) { return UnlockResult.Fail("bad-proof"); }
        // The received proof must equal the one computed locally from the stored unlock key, this
        // challenge and the host.
        return Crypto.Same(proof, Crypto.UnlockProof(keys.UnlockKey, challenge, host))
            ? UnlockResult.Success : UnlockResult.Fail("bad-proof");
    }

    // Dateien und Zwischenablage
    public Task SendFileAsync(string path, IProgress<double>? progress, CancellationToken ct = default) =>
        Link.SendFileAsync(path, progress, ct);

    /// <summary>Legt ein Bild in die Zwischenablage des Handys. False, wenn es zu groß ist oder das Handy keine Bilder nimmt.</summary>
    public async Task<bool> SendClipImageAsync(ClipImage img)
    {
        // Empty images, images over ClipImageMax, or a phone without the feature are rejected
        // before any frame is sent.
        if (!IsAlive || !Has(Protocol.FClipImage) || img.Data.Length is 0 or > Protocol.ClipImageMax) return false;
        Link.Send(Protocol.TClipImageOpen, img.OpenPayload());
        // For data of 2.5 × ChunkSize, offsets 0, ChunkSize and 2 × ChunkSize send three chunks,
        // the last one half-size.
        for (int off = 0; off < img.Data.Length; off += Protocol.ChunkSize)
        {
            // Waits for the link's send queue before each chunk; this wait cannot be cancelled.
            await Link.WaitForQueueAsync(CancellationToken.None).ConfigureAwait(false);
            Link.Send(Protocol.TClipImageChunk, img.Data[off..Math.Min(img.Data.Length, off + Protocol.ChunkSize)]);
        }
        Link.Send(Protocol.TClipImageClose, []);
        return true;
    }

    public async Task<IReadOnlyList<PhoneFile>> GetPhoneFilesAsync(int limit, bool thumbs, CancellationToken ct)
    {
        // The requested limit is capped at PhoneFilesMax before it is sent.
        var r = await RequestAsync(Protocol.TPhoneFiles, req => new { req, limit = Math.Min(limit, Protocol.PhoneFilesMax), thumbs, thumbPx = Protocol.ThumbMaxPx }, null, ct).ConfigureAwait(false);
        if (Str(r, "error") is { Length: > 0 } err) throw new PhoneFilesException(err);
        return r.TryGetProperty("files", out var f) ? Read<PhoneFile[]>(f) : [];
    }

    /// <summary>Holt eine Datei des Handys nach <paramref name="dest"/>; liefert den Pfad.</summary>
    public async Task<string> FetchPhoneFileAsync(PhoneFile file, string dest, IProgress<double>? progress, CancellationToken ct)
    {
        if (!IsAlive) throw new PhoneFilesException("closed");
        // Fetches draw from the same counter as requests, so their numbers never collide with
        // pending request numbers.
        var req = NextReq();
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so ResolveTarget knows the path when the first data arrives.
        _fetches[req] = (dest, done, progress);
        try
        {
            Link.SendJson(Protocol.TPhoneFileGet, new { req, id = file.Id });
            // There is no deadline: only ct, a closed link, or a rejection or failure from the
            // phone ends the wait.
            return await done.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally { _fetches.TryRemove(req, out _); }
    }

    // Links
    public async Task<HandoffResult> HandoffAsync(string url)
    {
        try
        {
            var r = await RequestAsync(Protocol.THandoff, req => new { req, url, title = "" }).ConfigureAwait(false);
            return Read<HandoffResult>(r);
        }
        catch (OperationCanceledException) { return new HandoffResult(false, null, "timeout"); }
    }

    public void ReplyHandoff(int req, bool ok, string action) =>
        Link.SendJson(Protocol.THandoffResult, new { req, ok, action });

    public void SendPcCaps(IEnumerable<string> features, string version) =>
        Link.SendJson(Protocol.TPcCaps, new { features = features.ToArray(), version });

    // Webcam
    public async Task<WebcamState> StartWebcamAsync(WebcamRequest? request, double? zoom = null, CancellationToken ct = default)
    {
        // A null request is answered locally with an error state, without contacting the phone.
        if (request is null) return new WebcamState { State = Webcam.StError, Error = "bad_request" };
        try
        {
            // Die Frist lässt Zeit für die Zustimmung am Handy.
            var r = await RequestAsync(Protocol.TCamStart, req => new RawJson(Webcam.StartPayload(req, request, zoom)),
                Webcam.ConsentTimeout + RequestTimeout, ct).ConfigureAwait(false);
            return Read<WebcamState>(r);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new WebcamState { State = Webcam.StError, Error = "timeout" };
        }
    }

    /// <summary>
    /// Sent without waiting for a reply; the resulting state arrives later as a camera-state event.
    /// </summary>
    public void StopWebcam() => Link.SendJson(Protocol.TCamStop, new { });

    public void WebcamControl(object control) => Link.SendJson(Protocol.TCamControl, control);

    /// <summary>Schon fertig kodierter Rumpf, den RequestAsync unverändert hinausschickt.</summary>
    private sealed record RawJson(byte[] Bytes);

    public void Dispose()
    {
        // The link is disposed before the file receiver.
        Link.Dispose();
        Files.Dispose();
    }
}
