/*
 * Keeps one session with the paired phone alive in the background. Start runs a loop that sleeps
 * on a semaphore until Kick, a timeout or a network change wakes it. On each pass it checks for a
 * live session, a paired phone and permission to connect: not paused, and either auto-connect is
 * on or the user asked. It then tries every candidate address in turn, each with its own time
 * limit. A working link is handed to Adopt, which installs a PhoneSession whose Closed handler
 * clears the session and kicks the loop again. PairAsync and OpenMirrorLinkAsync share the address
 * parsing and key but manage their own links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace JalriTec.Core;

/// <summary>
/// Hält die Verbindung zum Handy: sucht es im Netz, verbindet sich mit dem
/// gekoppelten Schlüssel und baut die Verbindung nach einer Trennung wieder auf.
/// Anstöße von außen (<see cref="Kick"/>, <see cref="Pause"/>) steuern die Suche.
/// Solange das Handy weg ist, wird seltener gesucht.
/// </summary>
public sealed class ConnectionManager : IDisposable
{
    /// <summary>
    /// Port used when an address has none, and for every gateway and USB candidate.
    /// </summary>
    private const int DefaultPort = 8787;
    /// <summary>
    /// Resolved once when the type is first used; the local address wins over the USB gateway
    /// whenever it is set.
    /// </summary>
    public static readonly string UsbHost = AppPaths.LocalAddress ?? Protocol.UsbGateway;
    /// <summary>
    /// Compared with LinkException.Status in the catch filters below; StatusOffline is the status
    /// thrown when no mirror candidate worked.
    /// </summary>
    private const int StatusNotPaired = 2;
    private const int StatusDenied = -10;
    private const int StatusOffline = -11;
    private const int StatusOutdated = -14;

    private readonly Peers _peers;
    private readonly SettingsStore _settings;
    private readonly ECDiffieHellman _key;
    private readonly Func<string> _downloads;
    /// <summary>
    /// Starts at zero, and Kick never raises it above one, so several kicks before the next wait
    /// collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _kick = new(0);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>The network change handler, kept so that Dispose can remove it again.</summary>
    private readonly System.Net.NetworkInformation.NetworkAddressChangedEventHandler _netChanged;
    /// <summary>
    /// Written by callers and event handlers on other threads and read by the loop; _userKick
    /// allows exactly one attempt while auto-connect is off.
    /// </summary>
    private volatile bool _paused, _userKick;
    /// <summary>
    /// Counts consecutive failed rounds for the backoff; Kick and a successful Adopt reset it to
    /// zero.
    /// </summary>
    private int _attempt;
    private Task? _loop;

    /// <summary>Die aktive Sitzung mit dem Handy oder null.</summary>
    public PhoneSession? Session { get; private set; }

    /// <summary>Adresse der laufenden Verbindung (für die Anzeige im Dashboard).</summary>
    public string? CurrentAddress { get; private set; }

    /// <summary>
    /// Starts as Idle with an empty StateText, which Loop reads as "first pass" so the Idle text
    /// still gets set.
    /// </summary>
    public LinkState State { get; private set; } = LinkState.Idle;

    /// <summary>Ergänzende Zeile zum Zustand (z. B. warum gerade nichts klappt).</summary>
    public string StateText { get; private set; } = "";

    /// <summary>
    /// These events are raised on whichever thread calls SetState or Adopt, usually the loop's
    /// thread-pool thread.
    /// </summary>
    public event Action? StateChanged;
    public event Action<PhoneSession>? SessionStarted;
    public event Action<PhoneSession, string>? SessionEnded;

    /// <summary>Findet Handys im Netz (mDNS); austauschbar.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<MdnsService>>> Discover { get; set; } =
        static ct => Mdns.BrowseAsync(Protocol.MdnsService, TimeSpan.FromSeconds(1.5), ct);

    /// <summary>Rahmenzeit für jeden Verbindungsversuch.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Zusätzliche Verbindungswege: USB-Tethering-Adresse und Standard-Gateways.</summary>
    public bool IncludeUsbGateway { get; set; } = true;
    public bool IncludeGateways { get; set; } = true;

    /// <summary>
    /// The downloads directory is passed as a function, so each new PhoneSession reads the current
    /// value.
    /// </summary>
    public ConnectionManager(Peers peers, SettingsStore settings, ECDiffieHellman key, Func<string> downloadsDir)
    {
        _peers = peers; _settings = settings; _key = key; _downloads = downloadsDir;
        // Netzwechsel (WLAN an/aus, neuer Hotspot): sofort suchen.
        _netChanged = (_, _) =>
        {
            // resume is false, so a network change never lifts a pause the user set.
            if (Session == null) { Kick(false); }
        };
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += _netChanged;
        }
        catch
        {
            // Betriebssystem ohne diese Meldung – der Takt sucht weiter.
        }
    }

    public void Start()
    {
        // A second call does nothing, because _loop is already set.
        if (_loop == null) { _loop = Task.Run(Loop); }
    }

    /// <summary>Anstoß: jetzt verbinden; hebt auf Wunsch eine Pause auf.</summary>
    public void Kick(bool resume = true)
    {
        // A resuming kick is the user's own: it also makes one attempt while auto-connect is off.
        if (resume) { _paused = false; _userKick = true; }
        // Resetting the counter makes the next failure wait 3 seconds again instead of the grown
        // delay.
        _attempt = 0;
        if (_kick.CurrentCount == 0) { _kick.Release(); }
    }

    /// <summary>Mit dem Handy trennen.</summary>
    public void Pause()
    {
        // _paused is set before the session is disposed, so its Closed handler skips
        // SetState(Searching) and only kicks the loop.
        _paused = true;
        Session?.Dispose();
        SetState(LinkState.Idle, "Getrennt.");
    }

    private void SetState(LinkState s, string text)
    {
        State = s; StateText = text;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Each pass ends in WaitKick or continue; only cancelling _cts leaves the loop.
    /// </summary>
    private async Task Loop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With a live session the loop sleeps until a kick, for example the one sent by
                // the session's Closed handler.
                if (Session is { IsAlive: true })
                {
                    await WaitKick(Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
                    continue;
                }
                var phone = _peers.Primary();
                if (phone == null)
                {
                    SetState(LinkState.NoPhone, "Noch kein Handy gekoppelt.");
                    await WaitKick(Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
                    continue;
                }
                // SetState is called only on the change to Idle (or on the first pass, whose Idle has
                // no text yet), so a repeated kick while paused does not raise StateChanged again.
                if (_paused || (!_settings.Value.AutoConnect && !_userKick))
                {
                    if (State != LinkState.Idle || StateText.Length == 0)
                    {
                        SetState(LinkState.Idle, _paused ? "Getrennt." : "Automatisches Verbinden ist aus.");
                    }
                    await WaitKick(Timeout.InfiniteTimeSpan, ct).ConfigureAwait(false);
                    continue;
                }
                // A NeedsUpdate or Error text stays visible during a retry instead of being
                // replaced by "Searching".
                if (State is not LinkState.NeedsUpdate and not LinkState.Error)
                {
                    SetState(LinkState.Searching, $"Suche {phone.Name} …");
                }
                // Cleared before the attempt, so one user kick grants exactly one round while
                // auto-connect is off.
                _userKick = false;
                var result = await TryConnectAsync(phone, ct).ConfigureAwait(false);
                // Eine Sitzung wurde übernommen → weiter warten.
                if (result is null) { _attempt = 0; continue; }
                // Wenn es länger nicht klappt, seltener suchen.
                var wait = result.Value.State == LinkState.NeedsUpdate
                    ? TimeSpan.FromMinutes(5)
                    : TimeSpan.FromSeconds(Math.Min(30, 3 * (1 << Math.Min(_attempt++, 4))));
                // The backoff doubles from 3 seconds: for _attempt 0, 1, 2, 3 and 4 or more the
                // wait is 3, 6, 12, 24 and 30 seconds (48 is capped at 30). NeedsUpdate waits 5
                // minutes and does not advance _attempt.
                SetState(result.Value.State, result.Value.Text);
                // The result of the wait is ignored, so a kick and a timeout both just start the
                // next pass.
                await WaitKick(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                // Any unexpected error is shown as Error and retried after 10 seconds or sooner on
                // a kick.
                SetState(LinkState.Error, $"Fehler: {e.Message}");
                try { await WaitKick(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task WaitKick(TimeSpan timeout, CancellationToken ct)
    {
        await _kick.WaitAsync(timeout, ct).ConfigureAwait(false);
    }

    /// <returns>null = Sitzung übernommen; sonst Zustand + Begleittext.</returns>
    private async Task<(LinkState State, string Text)?> TryConnectAsync(Peers.Phone phone, CancellationToken ct)
    {
        // Candidates come back in priority order; a result is returned only after a success, an
        // outdated phone, or once all candidates have been tried.
        var candidates = await CandidatesAsync(phone, ct).ConfigureAwait(false);
        var last = (LinkState.Searching, $"{phone.Name} nicht erreichbar – neuer Versuch gleich.");
        foreach (var address in candidates)
        {
            // Addresses that cannot be parsed are skipped without affecting the result.
            var (host, port) = ParseAddress(address);
            if (host == null) { continue; }
            var link = new LinkClient();
            try
            {
                // The linked source gives each candidate its own ConnectTimeout while still
                // honouring the loop's cancellation.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(ConnectTimeout);
                // Passes the stored phone key and no pairing code, unlike PairAsync, which passes
                // the code and no key.
                await link.ConnectAsync(host, port, _key, null, phone.PublicKeyBytes, timeout.Token, false).ConfigureAwait(false);
                Adopt(link, phone, address);
                return null;
            }
            catch (LinkException e) when (e.Status == StatusOutdated)
            {
                link.Dispose();
                // An outdated phone ends the whole round at once; the remaining candidates are not
                // tried.
                return (LinkState.NeedsUpdate, e.Message);
            }
            catch (LinkException e) when (e.Status == StatusDenied)
            {
                link.Dispose();
                // A refusal is remembered but the other candidates are still tried; the last
                // recorded message wins.
                last = (LinkState.Error, e.Message);
            }
            catch (LinkException e) when (e.Status == StatusNotPaired)
            {
                // A not-paired answer is remembered for every address except the default USB
                // address.
                link.Dispose();
                // Über die USB-Adresse ohne Meldung weitersuchen.
                if (address != $"{UsbHost}:{DefaultPort}") { last = (LinkState.Error, e.Message); }
            }
            catch (LinkException)
            {
                link.Dispose();
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A per-candidate timeout surfaces as OperationCanceledException while ct itself
                // is not cancelled, so this filter treats it as an ordinary failure and moves on
                // to the next address.
                link.Dispose();
            }
            // Cancelling ct still ends the loop, after the link is closed.
            catch { link.Dispose(); throw; }
        }
        return last;
    }

    /// <summary>
    /// The order is manual address, mDNS results, stored address, gateways, then the USB host.
    /// Distinct keeps the first occurrence, ignoring case, so earlier sources are tried first.
    /// </summary>
    private async Task<List<string>> CandidatesAsync(Peers.Phone phone, CancellationToken ct)
    {
        var list = new List<string>();
        var manual = _settings.Value.ManualAddress.Trim();
        if (manual.Length > 0) { list.Add(WithPort(manual)); }
        try
        {
            // Discovery errors are swallowed unless ct was cancelled, in which case the exception
            // propagates out of the method.
            foreach (var m in await Discover(ct).ConfigureAwait(false))
            {
                // Nur Dienste, deren Kennung zum Handy passt oder fehlt.
                if (m.Id is null || string.Equals(m.Id, phone.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Format puts brackets around IPv6 addresses, so ParseAddress can split them
                    // again later.
                    foreach (var addr in m.Addresses) { list.Add(Format(addr.ToString(), m.Port)); }
                }
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
        if (phone.Address.Length > 0) { list.Add(WithPort(phone.Address)); }
        if (IncludeGateways) { list.AddRange(Gateways().Select(g => Format(g, DefaultPort))); }
        if (IncludeUsbGateway) { list.Add(Format(UsbHost, DefaultPort)); }
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// If a local address is set, it alone is returned. Otherwise the IPv4 gateways of interfaces
    /// that are up and not loopback are collected; an enumeration error returns whatever was
    /// gathered so far.
    /// </summary>
    private static IEnumerable<string> Gateways()
    {
        var list = new List<string>();
        if (AppPaths.LocalAddress is { } local) { return [local]; }
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) { continue; }
                foreach (var gw in ni.GetIPProperties().GatewayAddresses)
                {
                    if (gw.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !gw.Address.Equals(IPAddress.Any)) { list.Add(gw.Address.ToString()); }
                }
            }
        }
        catch
        {
        }
        return list;
    }

    /// <summary>
    /// Adopt installs the session, saves the peer, announces it and only then starts the link.
    /// </summary>
    private void Adopt(LinkClient link, Peers.Phone phone, string address)
    {
        Session?.Dispose();
        var session = new PhoneSession(link, _peers, phone, _downloads);
        session.Closed += reason =>
        {
            // A Closed event from a session that is no longer current is ignored, so it cannot
            // clear a newer one.
            if (!ReferenceEquals(Session, session)) { return; }
            Session = null; CurrentAddress = null;
            SessionEnded?.Invoke(session, reason);
            if (!_paused) { SetState(LinkState.Searching, reason); }
            // The kick does not resume, so a reconnect starts unless the user has paused.
            Kick(resume: false);
        };
        session.CapsChanged += () =>
        {
            // Gerätename kam nach dem Verbinden – Anzeigename ggf. nachziehen.
            var name = session.Caps?.Device;
            if (!string.IsNullOrEmpty(name) && name != phone.Name)
            {
                // Stores the device's own name together with the same address and version as the
                // first save.
                _peers.Save(phone.PublicKey, name, address, link.Version);
            }
        };
        Session = session;
        CurrentAddress = address;
        _peers.Save(phone.PublicKey, phone.Name, address, link.Version);
        // Subscribers receive the session before link.Start is called.
        SessionStarted?.Invoke(session);
        link.Start();
        SetState(LinkState.Connected, "Verbunden mit " + session.DisplayName);
    }

    /// <summary>Koppelt ein Handy per Code; der Sicherheits-Code wird über <paramref name="showSas"/> angezeigt.</summary>
    public async Task<Peers.Phone> PairAsync(
        string address, string code, Action<string> showSas, CancellationToken ct)
    {
        // Pairing connects with the code within 10 seconds and then shows the SAS. It then waits
        // up to 100 seconds for confirmation; any failure disposes the link and rethrows.
        var (host, port) = ParseAddress(address);
        if (host == null) { throw new ArgumentException("Adresse ungültig. Beispiel: 192.168.1.20:8787"); }
        var link = new LinkClient();
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await link.ConnectAsync(host, port, _key, code, null, timeout.Token, true).ConfigureAwait(false);
            }
            showSas(link.Sas!);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(100));
                await link.WaitPairConfirmAsync(timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            link.Dispose();
            throw;
        }
        // The phone is saved under the placeholder name "Handy"; CapsChanged in Adopt replaces it
        // once the device reports its own name.
        var pub = Convert.ToBase64String(link.PhonePublic!);
        var where = WithPort(address);
        _peers.Save(pub, "Handy", where, link.Version);
        // Find is expected to return the entry written by the Save just above.
        var saved = _peers.Find(pub)!;
        // A companion-capable phone is adopted right away and lifts the pause; any other phone has
        // its link closed and is shown as NeedsUpdate.
        if (link.Companion)
        {
            _paused = false;
            Adopt(link, saved, where);
        }
        else
        {
            link.Dispose();
            SetState(LinkState.NeedsUpdate, "Gekoppelt. Das Handy kann nur Spiegeln – für die Begleitfunktionen bitte ViseOS aktualisieren.");
        }
        return saved;
    }

    /// <summary>Öffnet eine eigene, gestartete Verbindung zum Handy für die Spiegelung.</summary>
    public async Task<LinkClient> OpenMirrorLinkAsync(Peers.Phone phone, CancellationToken ct)
    {
        // Builds a separate started link for mirroring and leaves Session untouched. A refusal
        // stops the search at once; other errors move on to the next address. At the end, the last
        // LinkException is rethrown, or a StatusOffline error is thrown if there was none.
        Exception? last = null;
        foreach (var address in await CandidatesAsync(phone, ct).ConfigureAwait(false))
        {
            var (host, port) = ParseAddress(address);
            if (host == null) { continue; }
            var link = new LinkClient();
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(ConnectTimeout);
                    await link.ConnectAsync(host, port, _key, null, phone.PublicKeyBytes, timeout.Token, true).ConfigureAwait(false);
                    link.Start();
                    _peers.Save(phone.PublicKey, phone.Name, address, link.Version);
                    return link;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                link.Dispose();
                last = ex;
                if (ex is LinkException { Status: StatusDenied }) { throw; }
            }
            catch { link.Dispose(); throw; }
        }
        throw last as LinkException ?? new LinkException(StatusOffline, $"{phone.Name} ist nicht erreichbar.");
    }

    /// <summary>
    /// The kick does not resume, so the loop picks the next primary phone or shows NoPhone.
    /// </summary>
    public void Forget(string publicKey)
    {
        if (Session?.Phone.PublicKey == publicKey) { Session.Dispose(); }
        _peers.Remove(publicKey);
        Kick(resume: false);
    }

    /// <summary>
    /// A host containing ':' is treated as IPv6, so ("fe80::1", 8787) becomes "[fe80::1]:8787".
    /// </summary>
    public static string Format(string host, int port)
    {
        return host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
    }

    /// <summary>"192.168.1.20" bekommt den Standardport, "host:port" bleibt.</summary>
    public static string WithPort(string address)
    {
        var (host, port) = ParseAddress(address);
        return host != null ? Format(host, port) : address.Trim();
    }

    /// <summary>
    /// "[fe80::1]:9000" gives ("fe80::1", 9000), and "[fe80::1]" uses the default port. An
    /// unbracketed "fe80::1" has more than one colon, so it stays whole as the host with port 8787.
    /// "host:0" and "host:x" fail with (null, 0).
    /// </summary>
    public static (string? Host, int Port) ParseAddress(string address)
    {
        address = address.Trim();
        int port = DefaultPort;
        if (address.StartsWith('['))
        {
            var end = address.IndexOf(']');
            if (end < 0) { return (null, 0); }
            var rest = address[(end + 1)..];
            if (rest.StartsWith(':') && (!int.TryParse(rest[1..], out port) || port is <= 0 or > 65535))
            {
                return (null, 0);
            }
            address = address[1..end];
            return address.Length > 0 ? (address, port) : (null, 0);
        }
        var colon = address.LastIndexOf(':');
        if (colon > 0 && address.IndexOf(':') == colon)
        {
            var p = address[(colon + 1)..];
            if (!int.TryParse(p, out port) || port is <= 0 or > 65535) { return (null, 0); }
            address = address[..colon];
        }
        // Empty hosts, and hosts containing '?' or a space, are rejected.
        return address.Length > 0 && !address.Contains('?') && !address.Contains(' ') ? (address, port) : (null, 0);
    }

    /// <summary>
    /// Cancelling the token ends the loop at its next wait; the session is disposed after the
    /// network handler is removed.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= _netChanged; } catch { }
        Session?.Dispose();
    }
}
