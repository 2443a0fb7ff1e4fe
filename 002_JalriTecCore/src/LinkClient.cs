/*
 * Runs the desktop side of an encrypted JalriTec link to a phone over TCP. ConnectAsync opens the
 * socket and runs a versioned key-exchange handshake. If the phone is older, it retries on a fresh
 * connection with the mirror version or with the legacy v1 exchange. A successful handshake stores
 * the session keys, resets the frame counters and starts a single writer task that drains a queue,
 * so every public send method only enqueues. Start then launches the read loop, which decrypts
 * frames in counter order and raises events, and a keep-alive task. Close is the one idempotent
 * teardown path for all of them.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace JalriTec.Core;

/// <summary>Eine JalriTec-Verbindung vom Desktop aus (HANDSHAKE v3 + PAIR).</summary>
public sealed class LinkClient : IDisposable
{
    private TcpClient _tcp = new();
    private Stream _stream = Stream.Null;
    /// <summary>
    /// Filled by a successful handshake: in v3 the two directions get separate keys, while v1 uses
    /// one key for both.
    /// </summary>
    private byte[] _sendKey = [], _recvKey = [];
    /// <summary>
    /// Frame nonces. Each side must count up by exactly one per frame, because ReadFrameAsync
    /// rejects any nonce other than the next expected one.
    /// </summary>
    private long _sendCounter, _recvCounter;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null until a handshake succeeds, so Send silently drops frames queued before that.
    /// </summary>
    private Channel<(int type, byte[] payload)>? _out;
    /// <summary>
    /// Payload bytes queued but not yet written. Send adds to it and the writer subtracts after
    /// WriteFrame; WaitForQueueAsync and FlushAsync read it.
    /// </summary>
    private long _queuedBytes;
    /// <summary>
    /// Set to 1 exactly once by Close through Interlocked.Exchange.
    /// </summary>
    private int _closed;

    /// <summary>
    /// Stays 0 until a handshake completes, so Legacy and Companion are both false before then.
    /// </summary>
    public int Version { get; private set; }
    public bool Legacy => Version == Protocol.LegacyVersion;
    /// <summary>Gekoppelt: Companion-Track + Steuerung (v3). v2 = nur Spiegeln, bis das Handy aktualisiert ist.</summary>
    public bool Companion => Version >= Protocol.Version;
    public byte[] PhonePublic { get; private set; } = [];
    public string Sas { get; private set; } = "";
    public string DeviceName { get; private set; } = "";
    public string DeviceOs { get; private set; } = "";
    public int DeviceWidth { get; private set; }
    public int DeviceHeight { get; private set; }
    public string RemoteAddress { get; private set; } = "";
    /// <summary>
    /// Tick of the last decrypted frame, compared by KeepAlive against Protocol.PeerTimeout.
    /// </summary>
    private long _lastRx = Environment.TickCount64;

    public event Action<int, int, byte[]>? VideoConfig; // Breite, Höhe, AVCC
    public event Action<byte[], bool>? VideoPacket; // AVCC, key
    public event Action<string>? Closed;
    public event Action? DeviceChanged;
    public event Action<string>? ClipboardReceived;
    public event Action<bool, string>? FileResult;
    public event Action<bool, string, string?>? FileResultDetail; // ok, Name, Fehler?
    public event Action<int, int>? AudioConfig;  // rate, channels
    public event Action<byte[]>? AudioPacket;

    /// <summary>Jeder weitere Rahmen-Typ (Notifications, SMS, Kontakte, Hotspot, Telefon …).</summary>
    public event Action<int, byte[]>? FrameReceived;

    /// <summary>
    /// Verbindet und handelt v3 (bzw. v2) aus. pairCode = null → Code-Handshake ohne Code
    /// (nur zu einem bereits gekoppelten Handy; pinnt den Schlüssel).
    /// </summary>
    public async Task ConnectAsync(string host, int port, ECDiffieHellman ourKey,
        string? pairCode, byte[]? expectedPhoneKey, CancellationToken ct,
        bool allowMirrorFallback = true)
    {
        // Without a code the connect role can only authenticate against a pinned key. The v1
        // fallback below relies on this check, because it dereferences expectedPhoneKey
        // unconditionally.
        if (pairCode is null && expectedPhoneKey is null)
            throw new ArgumentException("Ohne Code nur zu einem gekoppelten Handy.");
        RemoteAddress = host;
        await OpenAsync(host, port, ct).ConfigureAwait(false);
        try
        {
            // The first attempt always asks for the newest protocol; the two catch filters below
            // choose a retry based on what the phone answered.
            await HandshakeAsync(Protocol.Version, ourKey, pairCode, expectedPhoneKey, ct).ConfigureAwait(false);
        }
        catch (LinkException e) when (e is { Status: (int)HandshakeStatus.Version, PhoneVersion: Protocol.MirrorVersion })
        {
            // Reached only when the phone reported a version error and its own version is
            // Protocol.MirrorVersion.
            if (!allowMirrorFallback)
                throw new LinkException(LinkException.NeedsPhoneUpdate,
                    "Das Handy kann nur Spiegeln. Für Benachrichtigungen, SMS, Hotspot und Co. bitte ViseOS auf dem Handy aktualisieren.");
            // The first socket has already been used by the failed handshake, so the retry needs a
            // new one.
            await ReopenAsync(host, port, ct).ConfigureAwait(false);
            await HandshakeAsync(Protocol.MirrorVersion, ourKey, pairCode, expectedPhoneKey, ct).ConfigureAwait(false);
        }
        catch (LinkException e) when (e is { Status: (int)HandshakeStatus.Closed } && pairCode is null && allowMirrorFallback)
        {
            // A silent close is answered with the legacy exchange only for an already paired phone
            // (no code); a pairing attempt keeps the Closed error.
            await ReopenAsync(host, port, ct).ConfigureAwait(false);
            await HandshakeV1Async(ourKey, expectedPhoneKey, ct).ConfigureAwait(false);
        }
    }

    private async Task OpenAsync(string host, int port, CancellationToken ct)
    {
        await _tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        // Disables Nagle so that small input frames such as touch and key events are not held
        // back.
        _tcp.NoDelay = true;
        _stream = _tcp.GetStream();
    }

    private async Task ReopenAsync(string host, int port, CancellationToken ct)
    {
        // Neue Verbindung mit frischem Schlüsselpaar – sonst sieht der Handshake fremden Müll.
        _stream.Dispose();
        // A disposed TcpClient cannot connect again, so a new instance replaces it.
        _tcp.Dispose();
        _tcp = new TcpClient();
        await OpenAsync(host, port, ct).ConfigureAwait(false);
    }

    internal ECDiffieHellman? TestEphemeral { get; set; }   // Cross-Tests: feste Schlüssel
    internal byte[]? TestNonce { get; set; }

    /// <summary>
    /// Sends msg1, reads the phone's header, status, static key, ephemeral key and nonce, and
    /// derives session keys from a transcript hash of both messages. Then the two sides swap
    /// confirmation values: ours first, then a final status, then the phone's value. All connection
    /// state is set only after every check has passed.
    /// </summary>
    private async Task HandshakeAsync(int version, ECDiffieHellman ourKey, string? pairCode,
        byte[]? expectedPhoneKey, CancellationToken ct)
    {
        // Only a key created here is disposed at the end; an injected test key belongs to the
        // caller.
        using var eph = TestEphemeral == null ? Crypto.NewKeyPair() : null;
        var e = TestEphemeral ?? eph!;
        var sc = Crypto.PublicBytes(ourKey);
        var ec = Crypto.PublicBytes(e);
        var nc = TestNonce ?? RandomNumberGenerator.GetBytes(Protocol.NonceLen);
        // The role tells the phone whether this is a first pairing with a code or a reconnect of a
        // known PC.
        int role = pairCode != null ? Protocol.RolePair : Protocol.RoleConnect;
        var msg1 = Msg1(version, role, sc, ec, nc);

        await _stream.WriteAsync(msg1, ct).ConfigureAwait(false);
        await _stream.FlushAsync(ct).ConfigureAwait(false);

        byte[] hdr;
        try { hdr = await ReadExactAsync(4, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
            // IOException is caught here as well as end-of-stream, because a peer that resets the
            // socket surfaces as IOException; both become Closed, which ConnectAsync may answer
            // with the v1 fallback.
            throw new LinkException((int)HandshakeStatus.Closed,
                "Das Handy hat die Verbindung ohne Antwort beendet. Vermutlich ist dort noch eine ältere JalriTec-Version – bitte ViseOS aktualisieren.");
        }
        if (!hdr.AsSpan().SequenceEqual(Protocol.Magic))
            throw new LinkException((int)HandshakeStatus.Malformed, "Kein JalriTec-Gerät.");
        int phoneVersion = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false));
        int status = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false));
        // 1 = Versionswunsch nicht erfüllt (v3-Handshake gegen älteres Handy)
        if (status == (int)HandshakeStatus.Version || (status == (int)HandshakeStatus.Ok && phoneVersion != version))
            throw StatusError((int)HandshakeStatus.Version, phoneVersion);
        if (status != (int)HandshakeStatus.Ok)
            throw StatusError(status, phoneVersion);

        var sp = await ReadKeyAsync(ct).ConfigureAwait(false);
        var ep = await ReadKeyAsync(ct).ConfigureAwait(false);
        var np = await ReadExactAsync(Protocol.NonceLen, ct).ConfigureAwait(false);

        // The pinned key is checked before any secret is derived, so a different phone fails with
        // KeyMismatch instead of a confirmation error.
        if (expectedPhoneKey != null && !Crypto.Same(sp, expectedPhoneKey))
            throw KeyMismatch();

        // msg2 is rebuilt from the received fields with status Ok, so the transcript matches the
        // bytes the phone hashed on its side.
        var msg2 = Msg2(phoneVersion, sp, ep, np);
        var transcript = Crypto.Sha256(Protocol.TranscriptLabel, msg1, msg2);
        Crypto.SessionKeys keys;
        try
        {
            // Four Diffie-Hellman results mix ephemeral and static keys from both sides. In the
            // connect role an empty code is passed in place of a pairing code.
            keys = Crypto.DeriveSession(transcript,
                new[] { Crypto.Dh(e, ep), Crypto.Dh(ourKey, ep), Crypto.Dh(e, sp), Crypto.Dh(ourKey, sp) },
                pairCode ?? "");
        }
        catch (CryptographicException) { throw new LinkException((int)HandshakeStatus.Malformed, "Ungültiger Schlüssel vom Handy."); }

        // Our confirmation goes first; the phone answers with its status and only then proves
        // itself.
        await _stream.WriteAsync(keys.ConfirmC, ct).ConfigureAwait(false);
        await _stream.FlushAsync(ct).ConfigureAwait(false);

        int final;
        try { final = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false)); }
        catch (EndOfStreamException) { throw StatusError((int)HandshakeStatus.PairAborted, phoneVersion); }
        if (final != (int)HandshakeStatus.Ok)
            throw StatusError(final, phoneVersion);
        // Das Handy beweist umgekehrt, dass es den Code kennt (und nicht nur zuhört).
        var confirmP = await ReadExactAsync(Protocol.ConfirmLen, ct).ConfigureAwait(false);
        if (!Crypto.Same(confirmP, keys.ConfirmP))
            throw new LinkException((int)HandshakeStatus.Malformed, "Das Handy konnte sich nicht ausweisen – Verbindung abgebrochen.");

        // Counters restart at 0 for v3 sessions. StartWriter must come last, because the writer
        // reads _sendKey and _sendCounter.
        PhonePublic = sp;
        Sas = keys.Sas;
        _sendKey = keys.C2P;
        _recvKey = keys.P2C;
        _sendCounter = 0;
        _recvCounter = 0;
        Version = version;
        StartWriter();
    }

    /// <summary>
    /// Reads one frame directly, so it needs the session keys from a pairing handshake and must run
    /// before Start, or it would compete with the read loop. Anything other than a TPairResult
    /// frame whose payload is the single byte 1 counts as rejection.
    /// </summary>
    public async Task WaitPairConfirmAsync(CancellationToken ct)
    {
        (int type, byte[] payload) f;
        try
        {
            f = await ReadFrameAsync(ct).ConfigureAwait(false);
        }
        catch (EndOfStreamException) { throw new LinkException(LinkException.PairRejected, "Kopplung am Handy abgelehnt oder abgebrochen."); }
        if (f.type != Protocol.TPairResult || f.payload is not [1])
            throw new LinkException(LinkException.PairRejected, "Kopplung am Handy abgelehnt – der Vergleichscode stimmte nicht.");
    }

    public static LinkException KeyMismatch() => new((int)HandshakeStatus.KeyMismatch,
        "WARNUNG: Das Handy unter dieser Adresse weist sich mit einem anderen Schlüssel aus als beim Koppeln. Das kann ein Angriff sein (oder das Handy wurde zurückgesetzt). Verbindung abgebrochen – wenn du sicher bist, entferne das Handy hier und kopple neu.");

    /// <summary>
    /// Turns a handshake status into a user message. For Version it compares the phone's version
    /// with Protocol.Version to say which side needs an update. PhoneVersion is attached so that
    /// ConnectAsync's exception filter can see it.
    /// </summary>
    private static LinkException StatusError(int status, int phoneVersion)
    {
        string msg = (HandshakeStatus)status switch
        {
            HandshakeStatus.Version => phoneVersion > Protocol.Version
                ? "Das Handy nutzt ein neueres JalriTec-Protokoll – bitte JalriTec auf dem PC aktualisieren."
                : "Das Handy nutzt ein älteres JalriTec-Protokoll – bitte ViseOS auf dem Handy aktualisieren.",
            HandshakeStatus.NotPaired => "Dieser PC ist am Handy nicht (mehr) gekoppelt. Bitte am Handy „PC koppeln“ tippen und den Code hier eingeben.",
            HandshakeStatus.NoPair => "Am Handy ist keine Kopplung offen oder der Code ist abgelaufen (2 Minuten). Bitte am Handy „PC koppeln“ neu starten.",
            HandshakeStatus.PairClosed => "Zu viele falsche Codes – der Code ist ungültig. Bitte am Handy eine neue Kopplung starten.",
            HandshakeStatus.PairAborted => "Falscher Code. Nach 3 Fehlversuchen wird der Code ungültig.",
            HandshakeStatus.PairBusy => "Am Handy läuft gerade schon ein Kopplungsversuch. Bitte kurz warten.",
            _ => $"Verbindung vom Handy abgelehnt (Status {status}).",
        };
        return new LinkException(status, msg) { PhoneVersion = phoneVersion };
    }

    // ----- v1-Handshake (Legacy) -----

    private async Task HandshakeV1Async(ECDiffieHellman ourKey, byte[]? expectedPhoneKey, CancellationToken ct)
    {
        // Legacy exchange: header, version and length-prefixed public key in both directions, with
        // no nonces or confirmation. It is reached only without a pairing code, so
        // expectedPhoneKey is non-null here.
        var ourPub = Crypto.PublicBytes(ourKey);
        using (var m = new MemoryStream())
        {
            m.Write(Protocol.Magic);
            WriteInt(m, Protocol.LegacyVersion);
            WriteInt(m, 2);
            WriteInt(m, ourPub.Length);
            m.Write(ourPub);
            await _stream.WriteAsync(m.ToArray(), ct).ConfigureAwait(false);
        }
        await _stream.FlushAsync(ct).ConfigureAwait(false);

        byte[] hdr;
        try { hdr = await ReadExactAsync(4, ct).ConfigureAwait(false); }
        catch (EndOfStreamException) { throw new LinkException((int)HandshakeStatus.Closed, "Das Handy hat die Verbindung ohne Antwort beendet."); }
        if (!hdr.AsSpan().SequenceEqual(Protocol.Magic))
            throw new LinkException((int)HandshakeStatus.Malformed, "Kein JalriTec-Gerät.");
        int proto = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false));
        if (proto != Protocol.LegacyVersion)
            throw StatusError((int)HandshakeStatus.Version, proto);
        int klen = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false));
        // Key lengths are accepted only from 1 to 1024 bytes before a buffer is allocated.
        if (klen is <= 0 or > 1024) throw new LinkException((int)HandshakeStatus.Malformed, "Ungültiger Schlüssel.");
        var phoneKey = await ReadExactAsync(klen, ct).ConfigureAwait(false);
        if (!Crypto.Same(phoneKey, expectedPhoneKey!))
            throw KeyMismatch();

        // One derived key serves both directions, and unlike v3 both counters start at 1.
        var key = Crypto.DeriveKeyV1(ourKey, phoneKey, ourPub);
        PhonePublic = phoneKey;
        _sendKey = _recvKey = key;
        _sendCounter = _recvCounter = 1;
        Version = Protocol.LegacyVersion;
        StartWriter();
        // Queued right away, since the writer task now exists.
        Send(Protocol.TPing, []);
    }

    private async Task<byte[]> ReadKeyAsync(CancellationToken ct)
    {
        int n = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false));
        // Rejects a length of zero, a negative length and anything over 256 bytes before
        // allocating.
        if (n is <= 0 or > 256) throw new LinkException((int)HandshakeStatus.Malformed, "Ungültiger Schlüssel.");
        return await ReadExactAsync(n, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wire layout of the first message: magic, version and role as big-endian ints, the static and
    /// ephemeral keys each behind a 4-byte length, then the raw nonce. The same bytes are sent and
    /// hashed.
    /// </summary>
    internal static byte[] Msg1(int version, int role, byte[] sc, byte[] ec, byte[] nc)
    {
        using var m = new MemoryStream();
        m.Write(Protocol.Magic);
        WriteInt(m, version);
        WriteInt(m, role);
        WriteInt(m, sc.Length); m.Write(sc);
        WriteInt(m, ec.Length); m.Write(ec);
        m.Write(nc);
        return m.ToArray();
    }

    /// <summary>
    /// Layout of the phone's reply as hashed into the transcript; the status is fixed to Ok,
    /// because only a successful reply gets this far.
    /// </summary>
    internal static byte[] Msg2(int version, byte[] sp, byte[] ep, byte[] np)
    {
        using var m = new MemoryStream();
        m.Write(Protocol.Magic);
        WriteInt(m, version);
        WriteInt(m, (int)HandshakeStatus.Ok);
        WriteInt(m, sp.Length); m.Write(sp);
        WriteInt(m, ep.Length); m.Write(ep);
        m.Write(np);
        return m.ToArray();
    }

    // ----- Rahmen -----

    public void Start()
    {
        // A second call is ignored. The handshake may take a long time while a code is typed, so
        // _lastRx is reset here to keep KeepAlive from timing out at once.
        if (_started) return;
        _started = true;
        _lastRx = Environment.TickCount64;
        var ct = _cts.Token;
        _ = Task.Run(() => ReadLoop(ct));
        _ = Task.Run(() => KeepAlive(ct)); // letzte Sicherung gegen „halbtote“ Verbindungen
    }

    /// <summary>Hält die Leitung wach und erkennt ein verschwundenes Handy (AP-Wechsel, Sleep …).</summary>
    private async Task KeepAlive(CancellationToken ct)
    {
        // Each interval it either closes on silence longer than PeerTimeout or sends a ping. Any
        // decrypted frame, including the phone's pongs, refreshes _lastRx.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(Protocol.PingInterval, ct).ConfigureAwait(false);
                if (Environment.TickCount64 - Interlocked.Read(ref _lastRx) > (long)Protocol.PeerTimeout.TotalMilliseconds)
                {
                    Close("Das Handy antwortet nicht mehr.");
                    return;
                }
                Send(Protocol.TPing, []);
            }
        }
        catch (OperationCanceledException) { }
    }
    private bool _started;
    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    /// <summary>
    /// Runs until cancellation or an error. Each exception type becomes a reason string, and
    /// finally always calls Close; if Close already ran, that reason is dropped.
    /// </summary>
    private async Task ReadLoop(CancellationToken ct)
    {
        string? reason = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = await ReadFrameAsync(ct).ConfigureAwait(false);
                Dispatch(type, payload);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Close itself, so no separate reason is given.
            reason = null;
        }
        catch (CryptographicException)
        {
            reason = "Rahmen ließ sich nicht entschlüsseln – Verbindung aus Sicherheitsgründen beendet.";
        }
        catch (EndOfStreamException) { reason = "Das Handy hat die Verbindung beendet."; }
        catch (Exception e) { reason = e.Message; }
        finally
        {
            Close(reason ?? "Verbindung beendet.");
        }
    }

    /// <summary>
    /// Built-in frame types update state or raise typed events; any other type goes to
    /// FrameReceived. Handlers run on the read-loop task, so a slow subscriber delays reading of
    /// later frames.
    /// </summary>
    private void Dispatch(int type, byte[] payload)
    {
        switch (type)
        {
            case Protocol.TPing:
                Send(Protocol.TPong, []); // Antwort, nicht direkt senden – Serialisierung im Writer
                break;
            case Protocol.TPong:
                break;
            case Protocol.THello:
            case Protocol.TDevice:
                ParseHello(payload);
                DeviceChanged?.Invoke();
                break;
            case Protocol.TVideoConfig:
            {
                // TVideoConfig layout: a 4-byte JSON length, the JSON with width and height, then
                // the decoder configuration. For example, jsonLen 30 puts the configuration at
                // byte 34 onward.
                int jsonLen = ReadInt(payload);
                var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload, 4, jsonLen)).RootElement;
                DeviceWidth = doc.GetProperty("width").GetInt32();
                DeviceHeight = doc.GetProperty("height").GetInt32();
                var config = payload[(4 + jsonLen)..];
                VideoConfig?.Invoke(DeviceWidth, DeviceHeight, config);
                break;
            }
            case Protocol.TVideo:
                // Byte 0 equal to 1 marks a keyframe; bytes 1 to 8 are skipped, and a 9-byte
                // payload yields an empty packet.
                if (payload.Length >= 9)
                    VideoPacket?.Invoke(payload[9..], payload[0] == 1);
                break;
            case Protocol.TClipboard:
                ClipboardReceived?.Invoke(Encoding.UTF8.GetString(payload));
                break;
            case Protocol.TAudioConfig:
            {
                var d = JsonDocument.Parse(Encoding.UTF8.GetString(payload)).RootElement;
                AudioConfig?.Invoke(d.GetProperty("rate").GetInt32(), d.GetProperty("channels").GetInt32());
                break;
            }
            case Protocol.TAudio:
                AudioPacket?.Invoke(payload);
                break;
            case Protocol.TFileResult:
            {
                var d = JsonDocument.Parse(Encoding.UTF8.GetString(payload)).RootElement;
                // ok is true only for a JSON true literal, and a missing name becomes an empty
                // string. Both result events fire for the same frame.
                bool ok = d.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                string name = d.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                FileResult?.Invoke(ok, name);
                FileResultDetail?.Invoke(ok, name, d.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null);
                break;
            }
            default:
                FrameReceived?.Invoke(type, payload);
                break;
        }
    }

    /// <summary>
    /// Only fields present in the JSON are overwritten, and a null name or os keeps the previous
    /// value, so a partial TDevice update leaves the other fields as they were.
    /// </summary>
    private void ParseHello(byte[] payload)
    {
        var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload)).RootElement;
        if (doc.TryGetProperty("name", out var n)) DeviceName = n.GetString() ?? DeviceName;
        if (doc.TryGetProperty("os", out var o)) DeviceOs = o.GetString() ?? DeviceOs;
        if (doc.TryGetProperty("width", out var w)) DeviceWidth = w.GetInt32();
        if (doc.TryGetProperty("height", out var h)) DeviceHeight = h.GetInt32();
    }

    public void RequestKeyframe() => SendJson(Protocol.TControl, new { keyframe = true });
    public void NavKey(string key) => SendJson(Protocol.TControl, new { key });
    public void SetVideo(bool on) => SendJson(Protocol.TControl, new { video = on });

    // ----- Eingabe -----

    public void Touch(int action, float x, float y, float pressure)
    {
        // 16 bytes, all big-endian: the action as an int at 0, then x, y and pressure as floats at
        // offsets 4, 8 and 12.
        var p = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(p, action);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(4), x);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(8), y);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(12), pressure);
        Send(Protocol.TTouch, p);
    }

    public void Key(int action, int keyCode, int meta)
    {
        // 12 bytes: action, key code and meta state as big-endian ints.
        var p = new byte[12];
        BinaryPrimitives.WriteInt32BigEndian(p, action);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(4), keyCode);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(8), meta);
        Send(Protocol.TKey, p);
    }

    public void Scroll(float x, float y, float h, float v)
    {
        // Four big-endian floats: position at 0 and 4, horizontal and vertical amount at 8 and 12.
        var p = new byte[16];
        BinaryPrimitives.WriteSingleBigEndian(p, x);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(4), y);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(8), h);
        BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(12), v);
        Send(Protocol.TScroll, p);
    }

    public void Text(string text) => Send(Protocol.TText, Encoding.UTF8.GetBytes(text));
    public void SetClipboard(string text) => Send(Protocol.TClipboard, Encoding.UTF8.GetBytes(text));

    // ----- Handy-Optionen -----
    public void SetAwake(bool awake) => SendJson(Protocol.TControl, new { awake });
    public void SetAudio(bool on) => SendJson(Protocol.TControl, new { audio = on });
    /// <summary>
    /// Both values go in one TControl frame as maxSize and bitrate.
    /// </summary>
    public void SetQuality(int maxSize, int bitrate) => SendJson(Protocol.TControl, new { maxSize, bitrate });

    // ----- Dateien -----

    public async Task SendFileAsync(string path, IProgress<double>? progress, CancellationToken ct)
    {
        // Sends the open message with name and size, then 64 KiB chunks, then a close frame, all
        // through the same queue as other traffic.
        var fi = new FileInfo(path);
        SendJson(Protocol.TFileOpen, new { name = fi.Name, size = fi.Length });
        await using var fs = File.OpenRead(path);
        var buf = new byte[64 * 1024];
        long sent = 0;
        int read;
        while ((read = await fs.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // Waiting before each chunk keeps a large file from piling up in the unbounded queue.
            await WaitForQueueAsync(ct).ConfigureAwait(false);
            // The range copy matters: buf is reused by the next read while this chunk is still
            // queued.
            Send(Protocol.TFileChunk, buf[..read]);
            sent += read;
            // The divisor is guarded so that a length of 0 cannot cause a division by zero.
            progress?.Report(fi.Length == 0 ? 1 : (double)sent / fi.Length);
        }
        Send(Protocol.TFileClose, []);
    }

    /// <summary>Wartet, bis die sendende Schicht nicht blockiert (einfache Rückstau-Bremse).</summary>
    public async Task WaitForQueueAsync(CancellationToken ct)
    {
        // Polls every 10 ms while more than 1 MiB is queued, and throws IOException once the
        // connection has closed instead of waiting for ever.
        while (Interlocked.Read(ref _queuedBytes) > 1L * 1024 * 1024)
        {
            if (Volatile.Read(ref _closed) != 0) throw new IOException("Verbindung beendet.");
            await Task.Delay(10, ct).ConfigureAwait(false);
        }
        if (Volatile.Read(ref _closed) != 0) throw new IOException("Verbindung beendet.");
    }

    /// <summary>
    /// Serialises with the shared Json.Options and sends the UTF-8 bytes as the payload.
    /// </summary>
    public void SendJson(int type, object value) =>
        Send(type, JsonSerializer.SerializeToUtf8Bytes(value, Json.Options));

    // ----- Senden/Empfangen: eine Schreib-Schleife vermeidet verschachtelte Rahmen -----

    public void Send(int type, byte[] payload)
    {
        var channel = _out; // lokale Referenz: Close() schließt den Schreibkanal nebenbei
        // Before a handshake or after Close the frame is dropped without an error. The byte count
        // is added before the write, so the writer can never subtract it first; if TryWrite fails
        // because Close completed the channel, the count is taken back.
        if (channel is null || IsClosed) return;
        Interlocked.Add(ref _queuedBytes, payload.Length);
        if (!channel.Writer.TryWrite((type, payload)))
            Interlocked.Add(ref _queuedBytes, -payload.Length);
    }

    /// <summary>Wartet, bis die Warteschlange leer ist.</summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        // Returns without an error on timeout or close, so callers cannot tell a drained queue
        // from one that was given up on.
        var end = DateTime.UtcNow + timeout;
        // The channel count is checked too, because empty frames such as TPing or TFileClose add no
        // bytes.
        while (Interlocked.Read(ref _queuedBytes) > 0 || (_out?.Reader.Count ?? 0) > 0)
        {
            if (DateTime.UtcNow > end || IsClosed) return;
            await System.Threading.Tasks.Task.Delay(5).ConfigureAwait(false);
        }
        // The byte count drops right after WriteFrame but before the writer's stream flush, so
        // this short pause gives that flush time to run.
        await System.Threading.Tasks.Task.Delay(5).ConfigureAwait(false);
    }

    private void StartWriter()
    {
        // SingleReader holds because only the task below reads; it is also the only code that
        // touches _sendCounter and the stream for writing after the handshake.
        _out = Channel.CreateUnbounded<(int, byte[])>(new UnboundedChannelOptions { SingleReader = true });
        var reader = _out.Reader;
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Drains every item that is ready, then flushes once per batch instead of once per
                // frame.
                while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    while (reader.TryRead(out var item))
                    {
                        WriteFrame(item.type, item.payload);
                        Interlocked.Add(ref _queuedBytes, -item.payload.Length);
                    }
                    await _stream.FlushAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Close("Senden fehlgeschlagen: " + e.Message); // sonst bleibt die Verbindung „offen“ ohne Sender
            }
        });
    }

    /// <summary>Rahmen: Länge (4) + Nonce (8) + AEAD(Typ + Nutzlast).</summary>
    private void WriteFrame(int type, byte[] payload)
    {
        // Header of 12 bytes: the sealed length as a 4-byte int, then this 8-byte counter used as
        // the nonce. For example, the third frame of a v3 session carries nonce 2.
        var nonce = _sendCounter++;
        var plain = new byte[1 + payload.Length];
        plain[0] = (byte)type;
        payload.CopyTo(plain, 1);
        // The last argument is 1 only for a legacy session.
        var sealed_ = Crypto.Seal(_sendKey, nonce, plain, Legacy ? 1 : 0);
        Span<byte> hdr = stackalloc byte[12];
        BinaryPrimitives.WriteInt32BigEndian(hdr, sealed_.Length);
        BinaryPrimitives.WriteInt64BigEndian(hdr[4..], nonce);
        _stream.Write(hdr);
        _stream.Write(sealed_);
    }

    /// <summary>
    /// Reads length, nonce and ciphertext, checks that the nonce equals the next expected counter,
    /// and decrypts. The counter and _lastRx move only after decryption succeeds. The first
    /// plaintext byte is the frame type and the rest is the payload.
    /// </summary>
    internal async Task<(int type, byte[] payload)> ReadFrameAsync(CancellationToken ct)
    {
        int len = ReadInt(await ReadExactAsync(4, ct).ConfigureAwait(false));
        // Lengths of 16 or less are refused, so 17 is the smallest accepted frame; the upper bound
        // keeps a bad length from allocating a huge buffer.
        if (len is <= 16 or > Protocol.MaxFrame)
            throw new IOException($"Ungültige Rahmenlänge {len}.");
        var nonceBytes = await ReadExactAsync(8, ct).ConfigureAwait(false);
        long nonce = BinaryPrimitives.ReadInt64BigEndian(nonceBytes);
        if (nonce != _recvCounter)
            throw new IOException("Unerwarteter Rahmenzähler – Verbindung abgebrochen.");
        var sealed_ = await ReadExactAsync(len, ct).ConfigureAwait(false);
        var plain = Crypto.Open(_recvKey, nonce, sealed_, 0);
        _recvCounter++;
        Interlocked.Exchange(ref _lastRx, Environment.TickCount64);
        if (plain.Length == 0) throw new IOException("Leerer Rahmen.");
        return (plain[0], plain[1..]);
    }

    /// <summary>
    /// Loops until exactly n bytes have arrived. A zero-byte read becomes EndOfStreamException,
    /// which the callers turn into Closed, PairAborted, PairRejected or a read-loop reason.
    /// </summary>
    private async Task<byte[]> ReadExactAsync(int n, CancellationToken ct)
    {
        var buf = new byte[n];
        int read = 0;
        while (read < n)
        {
            int r = await _stream.ReadAsync(buf.AsMemory(read, n - read), ct).ConfigureAwait(false);
            if (r <= 0) throw new EndOfStreamException();
            read += r;
        }
        return buf;
    }

    /// <summary>
    /// Every integer on the wire is a 4-byte big-endian value.
    /// </summary>
    private static void WriteInt(Stream s, int v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        s.Write(b);
    }

    /// <summary>
    /// Reads the first four bytes only, so the 4-byte-prefixed payload of TVideoConfig can be
    /// passed in whole.
    /// </summary>
    private static int ReadInt(byte[] b) => BinaryPrimitives.ReadInt32BigEndian(b);

    // ----- Lebenszyklus -----

    /// <summary>Wird auf der Lese-Schleife aufgerufen – hier nicht ewig auf sie warten (Deadlock).</summary>
    private void Close(string reason)
    {
        // Only the first caller goes on; later calls, for example from the finally block of the
        // read loop after a keep-alive timeout, return at once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Cancellation stops the read loop, keep-alive and writer. Completing the channel makes
        // later TryWrite calls fail, and disposing the stream ends reads that are still pending.
        try { _cts.Cancel(); } catch { }
        _out?.Writer.TryComplete();
        try { _stream.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
        // Raised once, on whichever thread closed first.
        Closed?.Invoke(reason);
    }

    /// <summary>
    /// Uses the same path as a lost connection, so Closed also fires when the caller disconnects on
    /// purpose.
    /// </summary>
    public void Dispose() => Close("Getrennt.");
}
