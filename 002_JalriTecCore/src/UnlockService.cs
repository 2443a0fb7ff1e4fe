/*
 * Decides whether this PC may be unlocked by the connected phone and answers such requests over a
 * Unix socket owned by the same user. UnlockService checks the setting, a live companion session
 * offering "presence", stored peer keys, a local rate limit and, in "auto" mode, a recent phone
 * unlock plus Bluetooth proximity, then asks the phone through the session and counts failures.
 * HandleLineAsync turns one JSON request line into one JSON reply line. UnlockSocketServer accepts
 * connections, compares the peer uid with the process euid, reads newline-terminated lines under
 * length and time limits, hands each to the handler delegate and cancels it when the client hangs
 * up.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace JalriTec.Core;

public sealed class UnlockService
{
    /// <summary>Wie lange eine gesehene Beacon-Meldung als Nähe gilt.</summary>
    public static readonly TimeSpan ProximityWindow = TimeSpan.FromSeconds(10);

    private readonly ConnectionManager _conn;
    private readonly SettingsStore _settings;
    private readonly Peers _peers;
    private readonly IProximitySource _proximity;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Until this instant every request fails with "rate-limited"; the default value means no
    /// pause. Written and read under the _failures lock.
    /// </summary>
    private DateTimeOffset _pausedUntil;

    /// <summary>
    /// Reply deadlines passed to the phone request by mode; ScanTime bounds the active Bluetooth
    /// scan used when no recent sighting is cached.
    /// </summary>
    public TimeSpan AutoTimeout { get; set; } = TimeSpan.FromSeconds(6);
    public TimeSpan ConfirmTimeout { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan ScanTime { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Raised after every decision, failures included, with the mode and the result.
    /// </summary>
    public event Action<string, UnlockResult>? Requested;

    /// <summary>
    /// Count 1 and a zero wait: a second concurrent request gets "busy" right away instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    /// <summary>
    /// Timestamps of counted failures; the list also serves as the lock for _pausedUntil.
    /// </summary>
    private readonly List<DateTimeOffset> _failures = new();

    public UnlockService(ConnectionManager conn, SettingsStore settings, Peers peers,
                         IProximitySource proximity, Func<DateTimeOffset>? now = null)
    {
        _conn = conn;
        _settings = settings;
        _peers = peers;
        _proximity = proximity;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The session only counts when it is alive, on a companion link and offers the "presence"
    /// capability; otherwise null.
    /// </summary>
    private PhoneSession? Usable
    {
        get
        {
            var s = _conn.Session;
            return s is { IsAlive: true, Link.Companion: true } && s.Has("presence") ? s : null;
        }
    }

    /// <summary>
    /// Snapshot for the "status" request; proximity here uses only cached sightings and never
    /// starts a scan.
    /// </summary>
    public object Status()
    {
        var s = Usable;
        var keys = s != null ? _peers.GetKeys(s.Phone.PublicKey) : null;
        bool near = s != null && keys != null
            && _proximity is { Available: true }
            && _proximity.SeenRecently(keys.BeaconKey, _settings.Value.UnlockRssi, ProximityWindow);
        return new
        {
            available = s != null && keys != null,
            phone = s?.DisplayName ?? "",
            proximity = near,
            phoneUnlocked = s?.Status?.UnlockedRecently(_now()) == true,
            enabled = _settings.Value.UnlockEnabled,
        };
    }

    public Task<UnlockResult> AutoAsync(string host, CancellationToken ct) => RunAsync(host, "auto", ct);
    public Task<UnlockResult> ConfirmAsync(string host, CancellationToken ct) => RunAsync(host, "confirm", ct);

    private async Task<UnlockResult> RunAsync(string host, string mode, CancellationToken ct)
    {
        // A blank host becomes the machine name; an 80-character name is cut to its first 64
        // characters.
        host = string.IsNullOrWhiteSpace(host) ? Environment.MachineName : host.Trim();
        if (host.Length > 64) host = host[..64];
        var r = await DecideAsync(host, mode, ct).ConfigureAwait(false);
        Requested?.Invoke(mode, r);
        return r;
    }

    private async Task<UnlockResult> DecideAsync(string host, string mode, CancellationToken ct)
    {
        // Cheap checks come first, and all of them run before the semaphore is taken, so a
        // rejected request never holds it.
        if (!_settings.Value.UnlockEnabled) return UnlockResult.Fail("disabled");
        var s = Usable;
        var keys = s != null ? _peers.GetKeys(s.Phone.PublicKey) : null;
        if (s == null || keys == null) return UnlockResult.Fail("no-session");

        lock (_failures)
        {
            if (_now() < _pausedUntil) return UnlockResult.Fail("rate-limited");
        }
        if (!await _busy.WaitAsync(0, ct).ConfigureAwait(false)) return UnlockResult.Fail("busy");
        try
        {
            if (mode == "auto")
            {
                // Only "auto" needs a Bluetooth source, a phone unlocked within
                // Protocol.UnlockedRecently and a nearby beacon; "confirm" goes straight to the
                // phone.
                if (_proximity is not { Available: true }) return UnlockResult.Fail("no-bluetooth");
                if (s.Status?.UnlockedRecently(_now()) != true) return UnlockResult.Fail("phone-locked");

                var rssi = _settings.Value.UnlockRssi;
                // A sighting from the last 10 seconds that passes the RSSI threshold is enough;
                // only without one does an active scan run for ScanTime.
                bool near = _proximity.SeenRecently(keys.BeaconKey, rssi, ProximityWindow);
                if (!near)
                    near = await _proximity.ScanAsync(keys.BeaconKey, rssi, ScanTime, ct).ConfigureAwait(false);
                if (!near) return UnlockResult.Fail("no-proximity");
            }

            var r = await s.RequestUnlockAsync(host, mode, mode == "auto" ? AutoTimeout : ConfirmTimeout, ct)
                .ConfigureAwait(false);
            // Only these three reasons count toward the failure limit; "busy", "disabled" and
            // others do not.
            bool failed = !r.Ok && r.Reason is "denied" or "timeout" or "bad-proof";
            if (failed) RecordFailure();
            // When the phone itself reports a rate limit, requests here pause for 5 minutes as
            // well, without touching the failure list.
            if (!r.Ok && r.Reason == "rate-limited")
                lock (_failures) _pausedUntil = _now() + TimeSpan.FromMinutes(5);
            return r;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller, for example when the socket client hangs up, is reported
            // as "timeout" but is not counted as a failure.
            return UnlockResult.Fail("timeout");
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Three counted failures within 5 minutes start a 5-minute pause and clear the list. Failures
    /// at 0:00, 1:00 and 4:00 pause until 9:00; failures at 0:00, 2:00 and 6:00 do not, because the
    /// 0:00 entry is dropped at 6:00, leaving two.
    /// </summary>
    private void RecordFailure()
    {
        lock (_failures)
        {
            var now = _now();
            _failures.Add(now);
            _failures.RemoveAll(t => now - t > TimeSpan.FromMinutes(5));
            if (_failures.Count >= 3)
            {
                _pausedUntil = now + TimeSpan.FromMinutes(5);
                _failures.Clear();
            }
        }
    }

    /// <summary>
    /// Invalid JSON or a non-object root gives "bad-request"; a missing or non-string "op" or
    /// "host" stays empty, so an empty op also gives "bad-request" and an empty host becomes the
    /// machine name. {"op":"status"} returns the Status object.
    /// </summary>
    public async Task<string> HandleLineAsync(string line, CancellationToken ct)
    {
        string op = "", host = "";
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException();
            if (doc.RootElement.TryGetProperty("op", out var o) && o.ValueKind == JsonValueKind.String)
                op = o.GetString()!;
            if (doc.RootElement.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String)
                host = h.GetString()!;
        }
        catch (JsonException)
        {
            return Serialize(UnlockResult.Fail("bad-request"));
        }

        return op switch
        {
            "status" => JsonSerializer.Serialize(Status()),
            "auto" => Serialize(await AutoAsync(host, ct).ConfigureAwait(false)),
            "confirm" => Serialize(await ConfirmAsync(host, ct).ConfigureAwait(false)),
            _ => Serialize(UnlockResult.Fail("bad-request"))
        };
    }

    private static string Serialize(UnlockResult r)
    {
        // Failures carry reason and detail; success is always the fixed reply {"ok":true} without
        // further fields.
        if (!r.Ok) return JsonSerializer.Serialize(
            new { ok = false, reason = r.Reason, detail = r.Detail }, Json.Options);
        return "{\"ok\":true}";
    }
}

/// <summary>Unix-Socket, über den das Entsperr-Hilfsprogramm desselben Nutzers
/// zeilenweise JSON-Anfragen stellt. Die Gegenseite wird über ihre Nutzerkennung
/// geprüft; Zeilenlänge und Wartezeit sind begrenzt.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed partial class UnlockSocketServer : IDisposable
{
    public const int MaxLine = 4096;

    /// <summary>
    /// Linux poll revents bits for POLLERR, POLLHUP and POLLNVAL.
    /// </summary>
    private const short PollErr = 0x08;
    private const short PollHup = 0x10;
    private const short PollNval = 0x20;

    private readonly string _path;
    private readonly Func<string, CancellationToken, Task<string>> _handle;
    private Socket? _listener;

    public string SocketPath => _path;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Frist für das Lesen einer ganzen Zeile insgesamt, nicht für
    /// einzelne Byteteile.</summary>
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(120);

    public UnlockSocketServer(string socketPath, Func<string, CancellationToken, Task<string>> handle)
    {
        _path = socketPath;
        _handle = handle;
    }

#pragma warning disable CA1416 // nur unter Linux aufgerufen (Plattformprüfung im Host)
    [System.Runtime.InteropServices.DllImport("libc")] private static extern uint geteuid();
#pragma warning restore CA1416

    /// <summary>
    /// Order matters: the directory is restricted to the owner, a leftover socket file is removed
    /// only if nobody answers on it, then bind, file mode 0600, listen with backlog 8, and the
    /// accept loop starts in the background while Start returns.
    /// </summary>
    public void Start()
    {
        // Der Ordner gehört nur dem eigenen Nutzer.
        var dir = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(dir);
        File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        if (File.Exists(_path))
        {
            // Antwortet noch ein anderer Host auf dem Socket, wird er nicht gelöscht.
            if (IsAlive(_path))
                throw new IOException("Der Entsperr-Socket wird schon von einem anderen JalriTec benutzt.");
            File.Delete(_path);
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.Bind(new UnixDomainSocketEndPoint(_path));
        File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);

        socket.Listen(8);
        _listener = socket;
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>Nimmt jemand Verbindungen auf dem Pfad an?</summary>
    private static bool IsAlive(string path)
    {
        // A successful connect means another process is listening; a refused connect marks the
        // file as stale.
        try
        {
            using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.Connect(new UnixDomainSocketEndPoint(path));
            return true;
        }
        catch (SocketException) { return false; }
    }

    private async Task AcceptLoop()
    {
        var ct = _cts.Token;
        // Each client is served on its own task; socket errors outside shutdown only skip that
        // accept.
        while (!ct.IsCancellationRequested)
        {
            Socket client;
            try { client = await _listener!.AcceptAsync(ct).ConfigureAwait(false); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            _ = Task.Run(() => Serve(client, ct));
        }
    }

    private async Task Serve(Socket client, CancellationToken ct)
    {
        using (client)
        {
            // Nur Verbindungen desselben Nutzers annehmen.
            uint peer = PeerUid(client) ?? uint.MaxValue;
            // An unknown peer uid falls back to uint.MaxValue, so the comparison rejects it and
            // the connection closes without a reply.
            if (peer != geteuid()) return;
            // The stream does not own the socket; the surrounding using of client closes it.
            using var stream = new NetworkStream(client, ownsSocket: false);
            // Bytes accumulate across reads, because a line can arrive split over several reads or
            // several lines in one read.
            var buf = new List<byte>(256);
            var chunk = new byte[1024];
            while (!ct.IsCancellationRequested)
            {
                // Die Frist gilt je Zeile.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The deadline covers the whole line, not each read; a client trickling single
                // bytes is still dropped after IdleTimeout.
                idle.CancelAfter(IdleTimeout);
                string? line = null;
                while (line == null)
                {
                    int nl = buf.IndexOf((byte)'\n');
                    if (nl >= 0)
                    {
                        // A trailing CR is removed and the bytes after the newline stay in buf for
                        // the next line.
                        line = Encoding.UTF8.GetString(buf.GetRange(0, nl).ToArray()).TrimEnd('\r');
                        buf.RemoveRange(0, nl + 1);
                        break;
                    }
                    // The length is checked only while no newline is buffered, so buf can grow to
                    // MaxLine plus one chunk: 4,000 buffered bytes plus a 1,024-byte read gives
                    // 5,024, and the next pass closes the connection.
                    if (buf.Count > MaxLine) return; // zu lang
                    int n;
                    try { n = await stream!.ReadAsync(chunk, idle.Token).ConfigureAwait(false); }
                    catch (Exception) { return; }
                    if (n <= 0) return;
                    buf.AddRange(chunk.AsSpan(0, n).ToArray());
                }

                // A line taken from a large buffer can still exceed the limit; this check counts
                // decoded characters.
                if (line.Length > MaxLine) return;
                // Blank lines get no reply.
                if (line.Trim().Length == 0) continue;
                // Legt die Gegenseite auf, wird die Bearbeitung abgebrochen.
                using (var gone = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The handler gets gone.Token, which the watcher cancels when the peer
                    // disconnects; the watcher stops as soon as the handler returns.
                    var watch = WatchHangup(client, gone);
                    string resp;
                    try
                    {
                        resp = await _handle(line, gone.Token).ConfigureAwait(false);
                    }
                    finally { watch.Dispose(); }
                    // After a hangup no reply is written and the connection ends.
                    if (gone.IsCancellationRequested) return;
                    try
                    {
                        await stream!.WriteAsync(Encoding.UTF8.GetBytes(resp + "\n"), ct).ConfigureAwait(false);
                    }
                    catch (Exception) { return; }
                }
            }
        }
    }

    /// <summary>Bricht <paramref name="gone"/> ab, sobald die Gegenseite die
    /// Verbindung schließt.</summary>
    private static IDisposable WatchHangup(Socket client, CancellationTokenSource gone)
    {
        // The polling task runs every 250 ms until the returned Stopper is disposed; an exception
        // while checking the socket is treated like a hangup.
        var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    if (HungUp(client)) { gone.Cancel(); break; }
                }
                catch (Exception)
                {
                    try { gone.Cancel(); break; } catch { break; }
                }
                try { await Task.Delay(TimeSpan.FromMilliseconds(250), stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        });
        return new Stopper(stop);
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)] [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static extern int poll(ref PollFd fds, nuint nfds, int timeout);

    private struct PollFd { public int Fd; public short Events; public short Revents; }

    private static bool HungUp(Socket s)
    {
        // With no requested events and a timeout of 0 the call returns at once; the kernel reports
        // error, hangup and invalid descriptor in revents even when they were not requested.
        var fd = new PollFd { Fd = (int)s.Handle, Events = 0 };
        return poll(ref fd, 1, 0) > 0 && (fd.Revents & (PollErr | PollHup | PollNval)) != 0;
    }

    public static uint CurrentUid() => geteuid();

    /// <summary>
    /// Cancelling first makes AcceptLoop treat the exception from the disposed listener as shutdown
    /// and return; the socket file is removed afterwards.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        try { _listener?.Dispose(); } catch { }
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    /// <summary>
    /// Dispose swallows exceptions from Cancel, so the watcher can be stopped without raising an
    /// error.
    /// </summary>
    private sealed class Stopper : IDisposable
    {
        private readonly CancellationTokenSource _stop;
        public Stopper(CancellationTokenSource cts) { _stop = cts; }
        public void Dispose() { try { _stop.Cancel(); } catch { } }
    }
}
