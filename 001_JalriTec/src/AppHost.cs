using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalriTec.Core;
using JalriTec.Platform;
using JalriTec.Views;

namespace JalriTec;

/// <summary>
/// Besitzt den ganzen Zustand der App und verdrahtet ihn; die Fenster sind
/// dünne Ansichten darüber.
/// </summary>
public sealed partial class AppHost : IDisposable
{
    /// <summary>
    /// Set by the constructor, so the most recently constructed host is the one returned.
    /// </summary>
    public static AppHost? Current { get; private set; }

    public IPlatformServices Platform { get; }
    public SettingsStore Settings { get; }
    public Peers Peers { get; }
    public ECDiffieHellman PcKey { get; }
    public ConnectionManager Connection { get; }
    public UnlockService? Unlock { get; }
    public CallManager Calls { get; }
    public WebcamManager Webcam { get; }
    WebcamWindow? _webcamWindow;
    UnlockSocketServer? _unlockSocket;
    public bool HotspotConnected { get; private set; }
    public bool HotspotBusy { get; private set; }

    public MainWindow? MainWindow { get; set; }
    public string Activity { get; private set; } = "";

    public PhoneFilesManager PhoneFiles { get; }

    MirrorWindow? _mirror;
    SmsWindow? _sms;

    public bool DraggingOut { get; set; }

    /// <summary>Letzter eingegangener Link vom Handy.</summary>
    public HandoffRequest? LastPhoneLink { get; private set; }

    /// <summary>
    /// Remembers posted phone notifications so that actions and replies can find them again by the
    /// phone's key, without the "n:" prefix.
    /// </summary>
    readonly NotificationTracker _phoneNotes = new();
    /// <summary>
    /// Keyed "sms:" plus thread id, so a newer message in the same thread replaces the one a
    /// notification action will answer.
    /// </summary>
    readonly Dictionary<string, SmsIncoming> _smsNotes = new();
    readonly ClipboardEchoGuard _echo = new();
    readonly DispatcherTimer _clipTimer;
    long? _lastClipSeq;
    string? _lastClipStamp; // Windows: TIMESTAMP|Formate – die billige Vorselektion
    int _clipTick;   // Zähler ohne Sequenzzahl: jede 3. Runde Bild-Check
    /// <summary>
    /// The bitmap last put on the clipboard stays referenced until the next phone image replaces
    /// it, and is only disposed then.
    /// </summary>
    Bitmap? _clipBitmap; // hält ein gerade eingesetztes Bitmap am Leben
    bool _clipBusy;

    /// <summary>
    /// Paths wait here while one pump sends them one at a time; the counters cover the whole batch,
    /// including files added mid-run.
    /// </summary>
    readonly Queue<string> _sendQueue = new();
    bool _sending;
    int _sendTotal, _sendDone, _sendFailed;
    int _linkSeq;
    readonly Dictionary<string, string> _links = new();

    public AppHost()
    {
        Current = this;
        Platform = PlatformFactory.Create();

        var cfgDir = AppPaths.ConfigDir;
        Settings = new SettingsStore(cfgDir);
        Peers = new Peers(cfgDir, Platform.Secrets);
        PcKey = Peers.LoadOrCreateKey();

        Connection = new ConnectionManager(Peers, Settings, PcKey,
            () => AppPaths.DownloadsDir);
        if (Platform.UnlockSupported)
        {
            Unlock = new UnlockService(Connection, Settings, Peers, Platform.Proximity);
            Unlock.Requested += (mode, r) => Ui(() => SetActivity(
                r.Ok ? (mode == "auto" ? "PC mit dem Handy entsperrt." : "Entsperren am Handy bestätigt.")
                     : $"Entsperren abgelehnt ({r.Reason})."));
        }
        Calls = new CallManager(this);
        Calls.Changed += () => Changed?.Invoke();
        PhoneFiles = new PhoneFilesManager(this);
        Webcam = new WebcamManager(this);
        Webcam.Changed += () => Changed?.Invoke();
        // Created stopped and only started in Start. The async handler can overlap the next tick,
        // which _clipBusy guards against.
        _clipTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1200), DispatcherPriority.Background,
            async (_, _) => await PollClipboardAsync());
    }

    /// <summary>Die Sitzung, wenn eine gerade steht.</summary>
    public PhoneSession? Session
    {
        // A dead session reads as null, so callers only need one null check.
        get { var s = Connection.Session; return s is { IsAlive: true } ? s : null; }
    }

    public event Action? Changed;

    public void Start()
    {
        // All handlers are attached before Connection.Start below, so the first session's start
        // cannot be missed.
        Connection.SessionStarted += OnSessionStarted;
        Connection.SessionEnded += (_, _) => Ui(() => { UpdateProximityScan(); Changed?.Invoke(); });
        Connection.StateChanged += () => Ui(() => Changed?.Invoke());
        Settings.Changed += () =>
        {
            UpdateProximityScan();
            // Settings decide which capabilities are offered (clipimage), so the live phone is
            // told again after every change.
            if (Session is { } s) SendPcCaps(s);
            Changed?.Invoke();
        };

        var notifier = Platform.Notifier;
        notifier.ActionInvoked += (key, a) => Ui(() => OnNotificationAction(key, a, null));
        notifier.Replied += (key, a, text) => Ui(() => OnNotificationAction(key, a, text));
        notifier.Dismissed += key => Ui(() =>
        {
            if (key.StartsWith("n:")) { Session?.DismissNotification(key[2..]); _phoneNotes.Remove(key[2..]); }
        });

        if (Unlock is not null)
        {
            var dir = AppPaths.RuntimeDir;
            // The unlock socket exists only on Linux with a runtime directory; if it fails to
            // start, unlocking simply has no socket.
            if (dir is not null && OperatingSystem.IsLinux())
            {
                try
                {
                    _unlockSocket = new UnlockSocketServer(Path.Combine(dir, "unlock.sock"), Unlock.HandleLineAsync);
                    _unlockSocket.Start();
                }
                catch { _unlockSocket = null; }
            }
        }
        // ContinueWith also runs after a faulted start, so the UI refreshes either way.
        _ = Platform.StartAsync().ContinueWith(_ => Ui(() => Changed?.Invoke()));
        Connection.Start();
        _clipTimer.Start();
    }

    /// <summary>Aktion auf den UI-Thread.</summary>
    static void Ui(Action a) => Dispatcher.UIThread.Post(a);

    public void SetActivity(string text)
    {
        Activity = text;
        Changed?.Invoke();
    }

    // --- Sitzung geht auf: Capabilities, Ereignisse verdrahten ---

    void OnSessionStarted(PhoneSession s)
    {
        Calls.Attach(s);
        s.NotificationPosted += n => Ui(() => ShowPhoneNotification(n));
        s.NotificationRemoved += key => Ui(() =>
        {
            _phoneNotes.Remove(key);
            _ = Platform.Notifier.CloseAsync("n:" + key);
        });
        s.SmsReceived += m => Ui(() => OnSmsReceived(m));
        s.StatusChanged += () => Ui(() => Changed?.Invoke());
        // The caps can arrive after the start below, so the phone's files are loaded once they say "phonefiles".
        s.CapsChanged += () => Ui(() => { UpdateProximityScan(); Changed?.Invoke(); if (MainWindow is { IsVisible: true } w) _ = PhoneFiles.RefreshAsync(w, TimeSpan.FromSeconds(20)); });
        s.KeysReceived += () => Ui(UpdateProximityScan);
        s.Files.Started += (name, size) => Ui(() => SetActivity($"Empfange {name} ({FormatSize(size)}) …"));
        s.Files.Completed += path => Ui(() => OnFileReceived(path));
        s.Files.Failed += (name, err) => Ui(() => SetActivity($"Empfang von {name} fehlgeschlagen ({err})."));
        s.Link.ClipboardReceived += text => Ui(() => SetLocalClipboardAsync(text));
        s.ClipImageReceived += img => Ui(() => SetLocalImageAsync(img));
        s.HandoffReceived += h => Ui(() => OnHandoff(s, h));

        SendPcCaps(s);
        Webcam.Attach(s);
        // Remembers the current clipboard before the first poll, so content already on the PC is
        // not pushed as a fresh copy.
        Ui(async () =>
        {
            await RememberCurrentClipboardAsync();
            UpdateProximityScan();
            Changed?.Invoke();
            // Ist das Hauptfenster sichtbar, die Handydateien frisch laden.
            if (MainWindow is { IsVisible: true } w) PhoneFiles.RefreshAsync(w);
        });
    }

    void UpdateProximityScan()
    {
        var s = Session;
        // Scanning needs the unlock service, the setting, a live session offering "presence" and
        // stored keys for that phone; if any is missing, the scan is switched off.
        var active = Unlock is not null && Settings.Value.UnlockEnabled &&
                     s is not null && s.Has("presence") &&
                     Peers.GetKeys(s.Phone.PublicKey) is not null;
        Platform.SetProximityScan(active);
    }

    // --- Benachrichtigungen ---

    void ShowPhoneNotification(PhoneNotification n)
    {
        var key = "n:" + n.Key;
        // Post returning false means the note is filtered by the notification settings and not
        // shown.
        if (!_phoneNotes.Post(n, Settings.Value.Notifications)) return;
        // Action keys are "reply:" or "act:" plus the phone's action id; OnNotificationAction
        // parses the id back, e.g. reply id 3 becomes "reply:3" and action[6..] yields "3".
        var actions = (n.Actions ?? [])
            .Where(a => !string.IsNullOrWhiteSpace(a.Title))
            .Select(a => (key: (a.Reply ? "reply:" : "act:") + a.Id, title: a.Title!))
            .ToList();
        _ = Platform.Notifier.ShowAsync(new DesktopNote(
            Key: key, App: n.App ?? "Handy", Title: n.Title ?? n.App ?? "Benachrichtigung",
            Text: n.Text ?? "", Icon: n.Icon, Actions: actions, SoundKey: "im.received"));
    }

    void OnSmsReceived(SmsIncoming m)
    {
        _sms?.OnIncoming(m);
        if (!Settings.Value.SmsNotifications) return;
        var key = "sms:" + m.Thread;
        _smsNotes[key] = m;
        _ = Platform.Notifier.ShowAsync(new DesktopNote(
            Key: key, App: "SMS", Title: m.Display, Text: m.Body ?? "",
            Actions: [("reply:sms", "Antworten"), ("open", "Unterhaltung öffnen")],
            SoundKey: "im.received"));
    }

    void OnFileReceived(string path)
    {
        SetActivity("Empfangen: " + Path.GetFileName(path) + " (Downloads/JalriTec)");
        // The key carries the full path; key[5..] strips "file:" to open it again.
        _ = Platform.Notifier.ShowAsync(new DesktopNote(
            Key: "file:" + path, App: "JalriTec",
            Title: "Datei vom Handy empfangen", Text: Path.GetFileName(path),
            Actions: [("open", "Öffnen"), ("folder", "Ordner zeigen")],
            Persistent: true, SoundKey: "transfer.complete"));
    }

    /// <summary>Meldet eine vom Handy gespeicherte Datei.</summary>
    public void NotifySaved(string path)
    {
        SetActivity("Gespeichert: " + Path.GetFileName(path) + " (Downloads/JalriTec)");
        _ = Platform.Notifier.ShowAsync(new DesktopNote(
            Key: "file:" + path, App: "JalriTec",
            Title: "Datei vom Handy gespeichert", Text: Path.GetFileName(path),
            Actions: [("open", "Öffnen"), ("folder", "Ordner zeigen")],
            Persistent: true, SoundKey: "transfer.complete"));
    }

    void OnNotificationAction(string key, string action, string? replyText)
    {
        var s = Session;
        if (key.StartsWith("call:") || key.StartsWith("missed:"))
            Calls.OnNotificationAction(key, action);
        else if (key.StartsWith("link:"))
        {
            if (_links.TryGetValue(key, out var url))
            {
                // "default" is handled like "open". "copy" passes fromPhone false, so neither the
                // sync setting nor the echo check blocks it.
                if (action is "open" or "default") { Platform.OpenUrl(url); _ = Platform.Notifier.CloseAsync(key); }
                else if (action == "copy") _ = SetLocalClipboardAsync(url, false);
            }
        }
        else if (key.StartsWith("file:")) { var p = key[5..]; if (action is "open" or "default") Platform.OpenPath(p); else if (action == "folder") Platform.RevealPath(p); }
        else if (key.StartsWith("sms:") && _smsNotes.TryGetValue(key, out var sms))
        {
            // Without inline reply text from the notifier, a ReplyWindow asks for it instead.
            if (action.StartsWith("reply:"))
            {
                if (replyText is not null) _ = ReplySmsAsync(sms, replyText);
                else ReplyWindow.Open("SMS an " + sms.Display, sms.Body ?? "",
                     text => _ = ReplySmsAsync(sms, text));
            }
            else ShowSms(sms.Thread);
        }
        else if (key.StartsWith("n:") && _phoneNotes.Get(key[2..]) is { } n && s is not null)
        {
            var phoneKey = key[2..];
            if (action.StartsWith("act:") && int.TryParse(action[4..], out var aid))
                s.NotificationAction(phoneKey, aid);
            else if (action.StartsWith("reply:") && int.TryParse(action[6..], out var rid))
            {
                if (replyText is not null) s.NotificationAction(phoneKey, rid, replyText);
                else ReplyWindow.Open("Antwort an " + (n.Title ?? n.App), n.Text ?? "",
                     text => Session?.NotificationAction(phoneKey, rid, text));
            }
        }
    }

    async Task ReplySmsAsync(SmsIncoming sms, string text)
    {
        var s = Session;
        if (s is null || string.IsNullOrEmpty(sms.Address))
        { SetActivity("Nicht verbunden – SMS nicht gesendet."); return; }
        var res = await s.SendSmsAsync([sms.Address], text);
        SetActivity(res.Ok ? $"SMS an {sms.Display} gesendet." : $"SMS nicht gesendet ({res.Error}).");
        // The notification closes only on success, so a failed reply can be retried from it.
        if (res.Ok) _ = Platform.Notifier.CloseAsync("sms:" + sms.Thread);
    }

    // --- Zwischenablage (Text und Bilder) ---

    IClipboard? Clipboard =>
        (MainWindow as TopLevel ?? TopLevel.GetTopLevel(MainWindow))?.Clipboard;

    /// <summary>Was gerade in der lokalen Zwischenablage liegt.</summary>
    async Task<ClipSnapshot?> ReadClipboardAsync(bool wantImage, bool force = false)
    {
        // Return values: null means unreadable (callers retry), Sensitive means skip, otherwise
        // Text, Image or Unchanged.
        try
        {
            var cb = Clipboard;
            if (cb is null) return null;
            using var data = await cb.TryGetDataAsync();
            if (data is null) return new ClipSnapshot(false, null, null, null);

            var formats = data.Formats.Select(f => f.Identifier).ToList();
            var zero = new Dictionary<string, byte[]?>();
            // Only formats named in ZeroMeansSecret are read as bytes (case-insensitive); the
            // sensitivity check runs before any text is read.
            foreach (var f in formats.Where(f => ClipboardSensitivity.ZeroMeansSecret.Contains(f, StringComparer.OrdinalIgnoreCase)))
                zero[f] = await data.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(f));
            if (ClipboardSensitivity.IsSensitive(formats, f => zero.GetValueOrDefault(f)))
                return new ClipSnapshot(true, null, null, null);

            // Text wins when the clipboard holds both text and an image.
            var text = await data.TryGetTextAsync();
            if (!string.IsNullOrEmpty(text))
                return new ClipSnapshot(false, text, null, null);

            var hasImage = formats.Any(f => f is ClipImageCodec.MimePng or ClipImageCodec.MimeJpeg
                or "PNG" or "JFIF" or "Bitmap" or "CF_DIB" or "CF_BITMAP" or "DeviceIndependentBitmap");
            if (!wantImage || !hasImage) return new ClipSnapshot(false, null, null, null);

            // Stammt der Inhalt aus diesem Prozess, ist er schon bekannt.
            using (var inProcess = await cb.TryGetInProcessDataAsync())
            if (inProcess is not null)
                return new ClipSnapshot(false, null, null, null, Unchanged: true);

            string? stamp = null;
            // The stamp joins the hex TIMESTAMP bytes with the format list, e.g. bytes 01 02 with
            // TIMESTAMP and PNG give "0102|TIMESTAMP,PNG". An equal stamp skips decoding unless
            // force is set.
            if (formats.Contains("TIMESTAMP"))
            {
                var seq = await data.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat("TIMESTAMP"));
                if (seq is { Length: > 0 })
                    stamp = Convert.ToHexString(seq) + "|" + string.Join(",", formats);
            }
            if (!force && stamp is not null && stamp == _lastClipStamp)
                return new ClipSnapshot(false, null, null, stamp, Unchanged: true);

            // PNG/JPEG aus den rohen Bytes, nur mit erkennbarem Bildkopf;
            // sonst das Bitmap der Zwischenablage.
            byte[]? raw = null;
            // PNG is preferred over JPEG. Bytes count only if Sniff recognises them; otherwise raw
            // is reset and the next format is tried.
            foreach (var fmt in new[] { ClipImageCodec.MimePng, "PNG", ClipImageCodec.MimeJpeg, "JFIF" })
                if (formats.Contains(fmt)) { raw = await data.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(fmt));
                    if (raw is { Length: > 0 } && ClipImage.Sniff(raw) is not null) break;
                    raw = null; }
            // The platform bitmap is decoded only when no usable raw bytes were found.
            var bitmap = raw is null ? await data.TryGetBitmapAsync() : null;
            var img = ClipImageCodec.Normalize(raw, bitmap);
            return new ClipSnapshot(false, null, img, stamp);
        }
        catch { return null; }
    }

    /// <summary>
    /// Beim Verbinden den zuletzt kopierten Inhalt nur merken – sonst schickt
    /// der erste Timerdurchlauf den PC-Inhalt als vermeintlich neu.
    /// </summary>
    async Task RememberCurrentClipboardAsync()
    {
        // Taken before reading, and force ignores the stamp, so the current image's hash is
        // learned even when its stamp is already known.
        _lastClipSeq = Platform.ClipboardSequence;
        var snap = await ReadClipboardAsync(wantImage: true, force: true);
        if (snap is null) return;
        if (snap.Text is not null) _echo.KnowText(snap.Text);
        if (snap.Image is not null) _echo.KnowImage(snap.Image.Hash);
        _lastClipStamp = snap.Stamp;
    }

    async Task PollClipboardAsync()
    {
        var s = Session;
        if (_clipBusy || s is null || !Settings.Value.ClipboardSync ||
            (s.Caps is not null && !s.Has("clipboard"))) return;
        // Mit Sequenzzahl: unveränderte Zwischenablage gar nicht erst lesen.
        var seq = Platform.ClipboardSequence;
        // A null sequence means the platform has none, so every tick reads. The _clipTick counter
        // below advances only then, giving images on ticks 0, 3, 6 and so on.
        if (seq is { } q && q == _lastClipSeq) return;
        _clipBusy = true;
        try
        {
            // Ohne Sequenzzahl nur jede 3. Runde nach Bildern sehen, außer es
            // liegt schon ein Stempel zur Vorselektion vor.
            var wantImage = Settings.Value.ClipboardImages && s.Has("clipimage") &&
                            (seq is not null || _clipTick++ % 3 == 0 || _lastClipStamp is not null);
            var snap = await ReadClipboardAsync(wantImage);
            if (snap is null) return;
            // Jeden Kopiervorgang nur einmal auswerten.
            _lastClipSeq = seq;
            if (snap.Sensitive || snap.Unchanged) return;

            if (snap.Text is not null)
            {
                // Text that came from the phone, or was already sent, is not echoed back.
                if (!_echo.IsNewText(snap.Text)) return;
                _echo.KnowText(snap.Text);
                // Text over 1,000,000 characters is remembered but not sent.
                if (snap.Text.Length <= 1_000_000) s.Link.SetClipboard(snap.Text);
                return;
            }

            if (snap.Image is { } img)
            {
                // The stamp is stored before the echo check, so a known image also short-circuits
                // later reads.
                _lastClipStamp = snap.Stamp;
                if (!_echo.IsNewImage(img.Hash)) return;
                // Erst merken, dann aufs Handy legen.
                _echo.KnowImage(img.Hash);
                if (await s.SendClipImageAsync(img))
                    SetActivity($"Bild ({FormatSize(img.Data.Length)}) in die Zwischenablage des Handys kopiert.");
            }
        }
        catch { }
        finally { _clipBusy = false; }
    }

    async Task SetLocalClipboardAsync(string text, bool fromPhone = true)
    {
        if (fromPhone && (!Settings.Value.ClipboardSync || !_echo.IsNewText(text))) return;
        _echo.KnowText(text);
        try { var cb = Clipboard; if (cb is not null) await cb.SetTextAsync(text); } catch { }
        // Read after setting, so our own write matches on the next poll.
        _lastClipSeq = Platform.ClipboardSequence; // eigenes Setzen nicht als Änderung zählen
    }

    async Task SetLocalImageAsync(ClipImage img)
    {
        if (!Settings.Value.ClipboardSync || !Settings.Value.ClipboardImages || !_echo.IsNewImage(img.Hash)) return;
        // Erst merken, dann setzen: sonst ginge das Bild als neue Kopie zurück.
        _echo.KnowImage(img.Hash);
        try
        {
            var cb = Clipboard;
            if (cb is null) return;
            // If SetBitmapAsync throws, the new bitmap is disposed, the previous bitmap stays
            // referenced and _lastClipSeq is left unchanged.
            var bmp = new Bitmap(new MemoryStream(img.Data));
            try { await cb.SetBitmapAsync(bmp); } catch { bmp.Dispose(); throw; }
            _clipBitmap?.Dispose();
            _clipBitmap = bmp;
            _lastClipSeq = Platform.ClipboardSequence; // eigenes Setzen nicht als Änderung zählen
            SetActivity($"Bild vom Handy in der Zwischenablage ({bmp.PixelSize.Width}×{bmp.PixelSize.Height}).");
        }
        catch (Exception) { SetActivity("Bild vom Handy ließ sich nicht in die Zwischenablage legen."); }
    }

    // --- Handy öffnet Links vom PC ---

    void SendPcCaps(PhoneSession s)
    {
        var caps = new List<string> { "handoff", "phonefiles" };
        // clipimage is offered only when both clipboard settings are on.
        if (Settings.Value.ClipboardSync && Settings.Value.ClipboardImages) caps.Insert(0, "clipimage");
        if (Platform.WebcamSupported) caps.Add("webcam");
        try { s.SendPcCaps(caps, AppInfo.Version); }
        catch { }
    }

    void OnHandoff(PhoneSession s, HandoffRequest h)
    {
        LastPhoneLink = h;
        var text = h.Title ?? h.Url;
        if (Settings.Value.HandoffOpenDirectly)
        {
            Platform.OpenUrl(h.Url);
            s.ReplyHandoff(h.Req, true, "opened");
            SetActivity("Link vom Handy geöffnet: " + text);
            return;
        }
        // A running counter gives each link notification its own key, so several links can wait at
        // once.
        var key = "link:" + (++_linkSeq);
        _links[key] = h.Url;
        _ = Platform.Notifier.ShowAsync(new DesktopNote(
            Key: key, App: "JalriTec", Title: "Link vom Handy",
            Text: h.Title is null ? h.Url : h.Title + "\n" + h.Url,
            Actions: [("open", "Öffnen"), ("copy", "Link kopieren")],
            SoundKey: "im.received"));
        s.ReplyHandoff(h.Req, true, "notified");
        SetActivity("Link vom Handy: " + text);
    }

    /// <summary>Öffnet eine Adresse am Handy (Shortcut/Knopf).</summary>
    public async Task OpenOnPhoneAsync(string url)
    {
        var s = Session;
        if (s is null) { SetActivity("Nicht verbunden – Link nicht gesendet."); return; }
        if (!s.Has("handoff")) { SetActivity("Das Handy kann noch keine Links vom PC öffnen (ViseOS aktualisieren)."); return; }
        // The handoff result's Action "notified" means the phone did not open the link directly.
        var r = await s.HandoffAsync(url.Trim());
        SetActivity(r.Ok ? r.Action == "notified" ? "Das Handy ist gesperrt – der Link wartet dort als Benachrichtigung."
                                                  : "Am Handy geöffnet."
                         : r.Error switch
            {
                "bad_url" => "Nur http- und https-Links lassen sich am Handy öffnen.",
                "timeout" => "Das Handy hat nicht geantwortet.",
                "disabled" => "Am Handy ist das Öffnen von Links ausgeschaltet.",
                _ => $"Link nicht geöffnet ({r.Error}).",
            });
    }

    /// <summary>Shortcut: Link aus der Zwischenablage ans Handy schicken, mit Dialog.</summary>
    public async Task ShowOpenOnPhoneAsync()
    {
        string? pre = null;
        try
        {
            var cb = Clipboard;
            if (cb is not null)
                pre = HandoffUrl.Extract(await cb.TryGetTextAsync());
        }
        catch { }
        HandoffWindow.Open(pre ?? "", url => _ = OpenOnPhoneAsync(url));
    }

    // --- Dateien ---

    /// <summary>
    /// Schickt Dateien nacheinander ans Handy; Ordner werden übersprungen.
    /// Läuft schon eine Übertragung, kommen neue Dateien hinten in die Liste,
    /// und die Statuszeile zählt mit, wie weit sie ist.
    /// </summary>
    public void SendFiles(IEnumerable<string> paths)
    {
        var all = paths.ToList();
        var dirCount = all.Count(Directory.Exists);
        var files = all.Where(File.Exists).ToList();
        if (files.Count == 0)
        {
            if (dirCount > 0) SetActivity("Ordner lassen sich nicht senden – bitte die Dateien darin auswählen.");
            return;
        }

        // Neue Charge, wenn gerade nichts lief; sonst anhängen.
        if (!_sending) { _sendTotal = 0; _sendDone = 0; _sendFailed = 0; }
        // Counters reset only while idle; otherwise these files join the running batch and
        // _sendTotal grows.
        foreach (var f in files) _sendQueue.Enqueue(f);
        _sendTotal += files.Count;
        // The pump sets _sending before its first await, so a call right after this one sees it.
        // Only the batch that starts the pump reports skipped folders.
        if (!_sending) _ = PumpSendQueueAsync(dirCount);
    }

    async Task PumpSendQueueAsync(int skippedDirs)
    {
        _sending = true;
        string? lastError = null;
        try
        {
            while (_sendQueue.Count > 0)
            {
                var path = _sendQueue.Dequeue();
                var s = Session;
                if (s is null)
                {
                    SetActivity("Nicht verbunden – Datei nicht gesendet.");
                    // On disconnect, the current file and everything still queued count as failed.
                    _sendFailed += _sendQueue.Count + 1;
                    _sendQueue.Clear();
                    return;
                }
                var name = Path.GetFileName(path);
                var n = _sendDone + _sendFailed + 1;
                var prefix = _sendTotal > 1 ? $"Sende {n}/{_sendTotal}: " : "Sende ";

                // Die Bestätigung des Handys abwarten, bevor die nächste Datei startet.
                var done = new TaskCompletionSource<(bool ok, string? err)>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Subscribed before sending starts, so an early result is not lost; removed in
                // finally. RunContinuationsAsynchronously keeps the continuation out of the event
                // raiser.
                void OnResult(bool ok, string? n, string? err) => done.TrySetResult((ok, err));
                s.Link.FileResultDetail += OnResult;
                try
                {
                    var lastPct = -1;
                    // Updates only when the whole percentage changes, e.g. 0.421 and 0.428 both
                    // give 42 and post once.
                    var progress = new Progress<double>(p => { var pct = (int)(p * 100); if (pct != lastPct) { lastPct = pct; SetActivity($"{prefix}{name} … {pct} %"); } });
                    await s.SendFileAsync(path, progress);
                    SetActivity(prefix + name + " … wird am Handy gespeichert");
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    // Waits up to 60 seconds after the transfer; the timeout surfaces as
                    // OperationCanceledException and is reported as "das Handy hat nicht
                    // bestätigt".
                    var (ok, err) = await done.Task.WaitAsync(cts.Token);
                    if (ok) _sendDone++;
                    else { _sendFailed++; lastError = name + ": " + FileError(err); SetActivity("Nicht gesendet – " + lastError); }
                }
                catch (Exception e)
                {
                    _sendFailed++;
                    lastError = name + ": " + (e is OperationCanceledException ? "das Handy hat nicht bestätigt" : e.Message);
                    SetActivity("Nicht gesendet – " + lastError);
                }
                finally { s.Link.FileResultDetail -= OnResult; }
            }
        }
        finally
        {
            _sending = false;
            var skipped = skippedDirs > 0 ? " Ordner wurden übersprungen." : "";
            // A single failed file gets no summary; its error message from the loop stays.
            if (_sendFailed == 0)
                SetActivity((_sendTotal == 1 ? "Gesendet (Download/JalriTec am Handy)." : $"{_sendTotal} Dateien gesendet (Download/JalriTec am Handy).") + skipped);
            else if (_sendTotal > 1)
                SetActivity($"{_sendDone} von {_sendTotal} Dateien gesendet – {lastError}" + skipped);
        }
    }

    static string FileError(string? err) => err switch
    {
        "locked" => "Handy gesperrt – entsperren und erneut senden",
        "cancelled" => "abgebrochen",
        "io" => "Speichern am Handy fehlgeschlagen (Speicher voll?)",
        _ => string.IsNullOrEmpty(err) ? "Fehler am Handy" : err,
    };

    // --- Mobile Hotspot ---

    /// <summary>WLAN-Knopf: Hotspot am Handy einschalten, mitmachen, Verbindung aufbauen.</summary>
    public async Task ToggleHotspotAsync()
    {
        // Guards against a second press while a toggle is running; the finally always clears it.
        if (HotspotBusy) return;
        HotspotBusy = true;
        Changed?.Invoke();
        try
        {
            if (HotspotConnected || await Platform.Hotspot.IsConnectedAsync())
            {
                SetActivity("Trenne Hotspot …");
                await Platform.Hotspot.DisconnectAsync();
                HotspotConnected = false;
                // Kurz auf die neue Sitzung warten, dann den Hotspot am Handy ausschalten.
                for (var i = 0; i < 30 && Session is null; i++) await Task.Delay(500);
                // The wait before this (30 × 500 ms, up to 15 seconds) is for a session; if none
                // returns, the phone's hotspot stays on.
                if (Session is { } ds) try { await ds.HotspotAsync(false); } catch { }
                SetActivity("Hotspot getrennt.");
                return;
            }

            var s = Session;
            if (s is null) { SetActivity("Nicht verbunden."); return; }
            if (!Platform.Hotspot.Supported)
            {
                SetActivity("WLAN-Verbindungen werden hier nicht unterstützt (NetworkManager fehlt).");
                return;
            }
            SetActivity("Schalte Hotspot am Handy ein …");
            HotspotInfo info;
            try { info = await s.HotspotAsync(true); }
            catch (OperationCanceledException) { SetActivity("Das Handy hat nicht geantwortet."); return; }
            if (!info.Enabled || !string.IsNullOrEmpty(info.Error))
            {
                SetActivity("Hotspot nicht verfügbar: " + (info.Error ?? "am Handy aus"));
                return;
            }
            SetActivity($"Verbinde mit „{info.Ssid}“ …");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var err = await Platform.Hotspot.ConnectAsync(info, cts.Token);
            // The connection is kicked below even when err is set.
            HotspotConnected = err is null;
            SetActivity(err ?? $"Mit dem Hotspot „{info.Ssid}“ verbunden.");

            // Verbindungsaufbau zum Handy sofort neu anstoßen.
            Connection.Kick();
        }
        catch (Exception e) { SetActivity("Hotspot: " + e.Message); }
        finally { HotspotBusy = false; Changed?.Invoke(); }
    }

    // --- Fenster ---

    public void ShowMain() { var w = MainWindow; if (w is null) return; w.Show(); if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal; w.Activate(); }

    public void ShowMirror()
    {
        var phone = Session?.Phone ?? Peers.Primary();
        if (phone is null) { ShowMain(); return; }
        // One mirror window at most; Closed clears the field so the next call creates a new one.
        if (_mirror is null) { _mirror = new MirrorWindow(this, phone); _mirror.Closed += (_, _) => _mirror = null; _mirror.Show(); }
        _mirror.Activate();
    }

    public void ShowWebcam()
    {
        if (!Webcam.Supported) { SetActivity("„Handy als Webcam“ kommt für Windows bald."); return; }
        if (_webcamWindow is null)
        {
            _webcamWindow = new WebcamWindow(this);
            _webcamWindow.Closed += (_, _) => _webcamWindow = null;
            _webcamWindow.Show();
        }
        _webcamWindow.Activate();
    }

    public void ShowSms(long? thread = null)
    {
        if (_sms is null) { _sms = new SmsWindow(this); _sms.Closed += (_, _) => _sms = null; _sms.Show(); }
        _sms.Activate();
        if (thread is { } t) _sms.SelectThread(t);
    }

    public void ShowCalls(string? number = null) => Calls.ShowWindow(number);

    /// <summary>Öffnet einen Link im Browser des PCs.</summary>
    public void OpenInBrowser(string? url) { if (url is not null) Platform.OpenUrl(url); }

    /// <summary>Trennen, wenn eine Sitzung steht, sonst jetzt verbinden.</summary>
    public void ToggleConnection() { if (Session != null) Connection.Pause(); else Connection.Kick(true); }

    /// <summary>Beendet die App (das Schließen des Hauptfensters legt sie nur ab).</summary>
    public void Shutdown() =>
        (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    /// <summary>„Dateien senden …“: öffnet sofort den Auswahldialog.</summary>
    public async Task PickAndSendFilesAsync(Avalonia.Controls.Window owner)
    {
        var provider = owner.StorageProvider;
        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Dateien aufs Handy senden",
            AllowMultiple = true,
        });
        // Picks without a local path give null and are dropped by OfType.
        SendFiles(picked.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    /// <summary>
    /// Example: 1536 bytes give "1.5 KB", with the decimal separator following the current culture.
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024:0.#} MB",
        _ => $"{bytes / 1024.0 / 1024 / 1024:0.##} GB",
    };

    public void Dispose()
    {
        // The timer stops first, so no clipboard poll starts during teardown.
        _clipTimer.Stop();
        PhoneFiles.ClearCache();
        _unlockSocket?.Dispose();
        Webcam.Dispose();
        Calls.Dispose();
        Connection.Dispose();
        Platform.Dispose();
    }
}
