using System.Diagnostics;
using Avalonia.Threading;
using JalriTec.Core;
using JalriTec.Platform;
using JalriTec.Views;

namespace JalriTec;

/// <summary>Telefonie an einer verbundenen Sitzung: Anrufliste spiegeln, Anrufe steuern, Ton über den PC leiten,
/// ankommende Anrufe melden (Fenster + Systembenachrichtigung), dabei klingeln und verpasste Anrufe melden.
/// Die Sitzungsereignisse kommen vom Leserthread und werden an den UIThread weitergereicht.</summary>
public sealed class CallManager : IDisposable
{
    private readonly AppHost _host;
    private PhoneSession? _session;
    private ICallPlayback? _playback;
    private ICallCapture? _capture;
    private Ringer? _ringer;
    private CallWindow? _window;
    private volatile bool _muted;
    public int FramesUp;
    public int FramesDown { get; private set; }
    private readonly JitterBuffer _jitter = new();

    public event Action? Changed;

    private readonly Dictionary<string, CallInfo> _prev = new();         // letzter Stand nach Zustand ≠ beendet
    private readonly HashSet<string> _wasLive = [];                      // schon mal aktiv (für verpasst)
    private readonly Dictionary<string, IncomingCallWindow> _incoming = new();
    /// <summary>Hinweis zum Anrufton (z. B. Format nicht unterstützt, Gerät nicht verfügbar); leer, wenn es
    /// nichts zu zeigen gibt.</summary>
    public string AudioNote { get; private set; } = "";

    public CallManager(AppHost host) => _host = host;

    public PhoneSession? Session => _host.Session;
    public IReadOnlyList<CallInfo> Calls => Session?.Calls ?? [];
    public bool CanCall => Session?.Has("calls") == true;
    public bool CanAudio => Session?.Has("callaudio") == true;
    public bool AudioRunning => _playback != null;
    public bool MicOpen => _capture != null;
    public JitterBuffer Jitter => _jitter;

    /// <summary>Einhängen, wenn eine Sitzung aufgebaut wird. Die Ereignisse kommen
    /// vom Leserthread: nur an den UIThread weiterleiten.</summary>
    public void Attach(PhoneSession s)
    {
        // CallsChanged is raised on the reader thread, so it is posted to the UI thread. The
        // handler gets the session that raised it, so a replaced session can still be told apart.
        s.CallsChanged += () => Dispatcher.UIThread.Post(() => OnCallsChanged(s));
        s.CallAudioReceived += f =>
        {
            // Frames go straight into the jitter buffer on the reader thread, with no UI hop. They
            // are dropped unless this is the current session and playback is running.
            if (ReferenceEquals(_session, s) && _playback != null) { _jitter.Push(f); FramesDown++; }
        };
        s.CallAudioConfigReceived += fmt => Dispatcher.UIThread.Post(() =>
        {
            if (!fmt.Supported) { AudioNote = $"Tonformat des Handys wird nicht unterstützt ({fmt.Codec} {fmt.Rate} Hz)."; Changed?.Invoke(); }
        });
        // Only the current session is acted on. Passing a dead session gives an empty call list,
        // which closes banners, stops the ringer and stops audio.
        s.Closed += _ => Dispatcher.UIThread.Post(() => { if (ReferenceEquals(_session, s)) OnCallsChanged(s); });
    }

    private void OnCallsChanged(PhoneSession? s)
    {
        // A dead session counts as "no calls" so everything tied to calls is torn down.
        var all = s is { IsAlive: true } ? s.Calls : Array.Empty<CallInfo>();
        if (s is { IsAlive: true }) _session = s; // beendete Sitzung nicht wieder einsetzen
        // Call ids must be unique within one snapshot, because ToDictionary throws on a duplicate.
        var now = all.ToDictionary(c => c.Id);

        // ankommende Anrufe: je ein Banner öffnen bzw. ein offenes nachziehen
        var ringing = all.Where(c => c.Ringing && c.Incoming).ToList();
        foreach (var c in ringing)
        {
            if (!_incoming.TryGetValue(c.Id, out var win))
            {
                win = new IncomingCallWindow(this, c);
                _incoming[c.Id] = win;
                win.Show();
                // zusätzlich als Systembenachrichtigung mit Aktionen
                List<(string Tag, string Label)> acts = [];
                if (CanAudio) acts.Add(("answer-pc", "Annehmen (PC)"));
                acts.Add(("answer-phone", "Annehmen (Handy)"));
                acts.Add(("reject", "Ablehnen"));
                // The key "call:" + id is what OnNotificationAction splits apart again.
                _ = _host.Platform.Notifier.ShowAsync(new DesktopNote("call:" + c.Id, "Anruf", "Eingehender Anruf: " + c.Display, c.Number ?? "", null, acts, true, true, "call.incoming"));
            }
            else win.Update(c);
        }
        // The keys are copied first because entries are removed from _incoming inside the loop.
        foreach (var id in _incoming.Keys.ToList()) if (!now.TryGetValue(id, out var c) || !c.Ringing)
        {
            _incoming[id].Close(); _incoming.Remove(id);
            _host.Platform.Notifier.CloseAsync("call:" + id);   // beantwortet/abgelehnt: eigene Benachrichtigung räumen
        }

        // Klingelton: läuft, solange ein ankommender Anruf klingelt
        var ring = ringing.Any();
        // At most one Ringer exists. It starts on the first ringing call and is disposed once none
        // rings.
        if (ring && _ringer == null) { _ringer = new Ringer(_host.Platform); _ringer.Start(); }
        if (!ring && _ringer != null) { _ringer.Dispose(); _ringer = null; }

        // verpasste Anrufe: ein ankommender Anruf, der geklingelt hat, nie lief und jetzt weg oder beendet ist
        if (s is { IsAlive: true })
        {
            // This must read _prev before it is rebuilt below, because _prev holds the previous
            // snapshot.
            foreach (var (id, p) in _prev)
                if (p.Ringing && p.Incoming && !_wasLive.Contains(id)
                    && (!now.TryGetValue(id, out var e) || e.State == "ended"))
                {
                    List<(string Tag, string Label)> acts = [];
                    if (!string.IsNullOrEmpty(p.Number)) acts.Add(("callback", "Zurückrufen"));
                    // With no number the key is "missed:" with nothing after it, and the action
                    // then only opens the window.
                    _ = _host.Platform.Notifier.ShowAsync(new DesktopNote("missed:" + p.Number, "Anruf", "Verpasster Anruf",
                        p.Display + (string.IsNullOrEmpty(p.Name) ? "" : "  ·  " + p.Number), null, acts, false, false, "call.unanswered"));
                }
        }

        foreach (var c in all.Where(c => c.Live)) _wasLive.Add(c.Id);

        _prev.Clear();
        // Ended calls are left out of _prev, so a call is reported as missed at most once.
        foreach (var c in all.Where(c => c.State != "ended")) _prev[c.Id] = c;
        // Ids that are gone from the list are pruned so _wasLive cannot grow without bound.
        _wasLive.RemoveWhere(id => !now.ContainsKey(id));

        // ein laufender Anruf holt das Anruffenster nach vorn
        if (all.Any(c => c.Live))
            ShowWindow();

        UpdateAudio(all);
        Changed?.Invoke();
    }

    private void UpdateAudio(IReadOnlyList<CallInfo> calls)
    {
        var s = _session;
        // Wiedergabe am PC, solange ein am PC geführter Anruf läuft
        bool shouldPlay = s is { IsAlive: true } && CanAudio && calls.Any(c => c.AudioOnPc && c.Live);
        // Mikrofon erst, wenn ein solcher Anruf angenommen (aktiv) ist
        bool shouldCapture = shouldPlay && calls.Any(c => c.AudioOnPc && c.State == "active");
        // _muted is volatile because the capture callback reads it on another thread.
        _muted = calls.Any(c => c.Muted); // stumm: Mikrofon an der Quelle verwerfen, Verbindung bleibt
        if (shouldPlay && _playback == null)
        {
            // The buffer is cleared before new playback so frames from an earlier call are not
            // played.
            _jitter.Reset();
            try { _playback = _host.Platform.CreateCallPlayback(); _playback.Start(_jitter.Pull); AudioNote = _host.Platform.EchoCancelInfo; }
            catch (Exception ex) { _playback?.Dispose(); _playback = null; AudioNote = "Lautsprecher nicht verfügbar: " + ex.Message; }
        }
        else if (!shouldPlay && _playback != null) { _playback.Dispose(); _playback = null; AudioNote = ""; }

        if (shouldCapture && _capture == null && s != null)
            try
            {
                // The audio config is sent before the first captured frame goes out.
                s.SendCallAudioConfig();
                // Bei Stumm gehen Stille-Rahmen raus, die Verbindung bleibt.
                _capture = _host.Platform.CreateCallCapture();
                // Frames keep going to the session this capture started with, even if _session
                // changes later.
                var session = s;
                // When muted, a zeroed array of the same length (PCM silence) is sent so the frame
                // stream keeps its pace. The counter is updated with Interlocked because the
                // callback runs on the capture thread.
                _capture.Start(f => { session.SendCallAudio(_muted ? new byte[f.Length] : f); Interlocked.Increment(ref FramesUp); });
            }
            catch (Exception ex) { _capture?.Dispose(); _capture = null; AudioNote = "Mikrofon nicht verfügbar: " + ex.Message; }
        else if (!shouldCapture && _capture != null) { _capture.Dispose(); _capture = null; }
    }

    // Anrufbefehle: Ergebnis nicht anzeigen, der Anruflisten-Spiegel aktualisiert die Oberfläche selbst

    private async Task Run(Func<PhoneSession, Task<OpResult>> cmd, string what)
    {
        var s = Session;
        if (s == null) { _host.SetActivity("Nicht verbunden."); return; }
        var r = await cmd(s);
        // Failures only show as an activity note, and Explain turns the error code into readable
        // text.
        if (!r.Ok) _host.SetActivity(what + " fehlgeschlagen (" + Explain(r.Error) + ").");
    }

    /// <summary>Fehlercodes der Phone-Anfragen in Lesbares übersetzen.</summary>
    public static string Explain(string? error) => error switch
    {
        "" or null => "unbekannt",
        "timeout" => "keine Antwort vom Handy",
        "unsupported" => "am Handy nicht möglich",
        "permission" => "am Handy fehlt die Berechtigung",
        "disabled" => "am Handy ausgeschaltet",
        _ => error,
    };

    public Task DialAsync(string number)
    {
        // nur Ziffern, #, * und + behalten
        number = new string(number.Where(ch => char.IsDigit(ch) || ch is '#' or '*' or '+').ToArray());
        if (number.Length == 0) { _host.SetActivity("Bitte eine Nummer eingeben."); return Task.CompletedTask; }
        ShowWindow();
        return Run(s => s.DialAsync(number), "Anrufen");
    }
    /// <summary>
    /// Answering on the PC is only requested when the session offers call audio.
    /// </summary>
    public Task AnswerAsync(string id, bool onPc) => Run(s => s.AnswerAsync(id, onPc && CanAudio), "Annehmen");
    public Task RejectAsync(string id) => Run(s => s.RejectAsync(id), "Ablehnen");
    public Task HangupAsync(string id) => Run(s => s.HangupAsync(id), "Auflegen");
    public Task MuteAsync(bool on) => Run(s => s.MuteAsync(on), "Stummschalten");
    public Task HoldAsync(string id, bool on) => Run(s => s.HoldAsync(id, on), "Halten");
    public Task DtmfAsync(char digit) => Run(s => s.DtmfAsync(digit), "Tonwahl");
    public Task SwitchAudioAsync(bool toPc) => Run(s => s.SwitchCallAudioAsync(toPc), "Ton umschalten");

    /// <summary>Antwort aus einer eigenen Benachrichtigung: „call:ID" mit den Tags answer-pc/answer-phone/reject,
    /// sonst das Banner nach vorn holen; „missed:Nummer" mit Tag callback ruft zurück, sonst öffnet es das
    /// Anruffenster mit der Nummer.</summary>
    public void OnNotificationAction(string key, string? action)
    {
        if (key.StartsWith("call:"))
        {
            // Strips the 5-character "call:" prefix.
            var id = key[5..];
            switch (action)
            {
                case "answer-pc": _ = AnswerAsync(id, true); break;
                case "answer-phone": _ = AnswerAsync(id, false); break;
                case "reject": _ = RejectAsync(id); break;
                default: if (_incoming.TryGetValue(id, out var win)) win.Activate(); break; // Banner nach vorn holen
            }
        }
        else if (key.StartsWith("missed:"))
        {
            // Strips the 7-character "missed:" prefix. An empty number opens the window instead of
            // dialling.
            var number = key[7..];
            if (action == "callback" && number.Length > 0) _ = DialAsync(number);
            else ShowWindow(number);
        }
    }

    /// <summary>Anruffenster öffnen (oder aktivieren). Nummer vorbelegen, ohne zu wählen.</summary>
    public void ShowWindow(string? prefill = null)
    {
        // Clearing the field on Closed makes the next call create a fresh window.
        if (_window == null) { _window = new CallWindow(_host, this); _window.Closed += (_, _) => _window = null; _window.Show(); }
        if (prefill != null) _window.Prefill(prefill);
        _window.Activate();
    }

    public void Dispose()
    {
        _ringer?.Dispose(); _playback?.Dispose(); _capture?.Dispose();
    }
}

/// <summary>Klingelton für eingehende Anrufe: zweimal kurz (660+880 Hz, je 0,35 s mit 0,15 s Abstand), dann 1,6 s
/// Pause, aus einem im Speicher erzeugten Puffer in 100-ms-Stücken fortlaufend eingespielt.</summary>
public sealed class Ringer : IDisposable
{
    private readonly IPlatformServices _platform;
    private volatile bool _stop;
    private Thread? _thread;

    public Ringer(IPlatformServices platform) => _platform = platform;

    public void Start()
    {
        _thread = new Thread(() =>
        {
            IAudioSink? sink = null;
            try
            {
                const int rate = 16000;
                sink = _platform.CreateAudioSink("Klingelton");
                sink.Configure(rate, 1);
                var pattern = Pattern(rate);
                int pos = 0;
                // Frei laufender Takt, kein Sleep-im-Kreis, der die Wartezeiten aufsummiert (das setzt sonst den Ton aus).
                const int step = 3200;  // 100 ms pro Einspeisung (16 bit mono)
                var clock = Stopwatch.StartNew();
                long fed = 0;
                while (!_stop)
                {
                    var chunk = new byte[step];
                    // The pattern is 78400 bytes (2.45 s). Both that length and the step are even,
                    // so samples never split across a wrap.
                    for (int k = 0; k < step; k++) { chunk[k] = pattern[pos]; pos = (pos + 1) % pattern.Length; }
                    sink.Feed(chunk);
                    fed += 100;
                    // The loop stays about 150 ms ahead of the wall clock. For example, fed=1000
                    // and elapsed=700 gives a 150 ms sleep. The first two chunks go out without
                    // sleeping.
                    var wait = fed - clock.ElapsedMilliseconds - 150; // ein kleines Polster voraus
                    if (wait > 0) Thread.Sleep((int)wait);
                }
            }
            catch (Exception) { }
            finally { sink?.Dispose(); }
        })
        { IsBackground = true, Name = "JalriTec-Ring" };
        _thread.Start();
    }

    /// <summary>Eine Periode des Klingeltons, 16 bit PCM mono.</summary>
    private static byte[] Pattern(int rate)
    {
        var ms = new MemoryStream();
        void Tone(double sec)
        {
            int n = (int)(rate * sec);
            for (int t = 0; t < n; t++)
            {
                // A linear ramp over 160 samples (10 ms) at each end. For example t=80 gives 0.5.
                double env = Math.Min(1, Math.Min(t, n - t) / (rate * 0.01)); // 10 ms Ein/Aus
                // The two sines peak at 2, times 0.22 gives at most 0.44 of full scale, so there
                // is no clipping.
                short v = (short)((Math.Sin(2 * Math.PI * 660 * t / rate) + Math.Sin(2 * Math.PI * 880 * t / rate)) * 0.22 * env * short.MaxValue);
                // Little-endian: the low byte is written first.
                ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8));
            }
        }
        // Silence is zero bytes, two per sample.
        void Pause(double sec) => ms.Write(new byte[(int)(rate * sec) * 2]);
        Tone(0.35);
        Pause(0.15);
        Tone(0.35);
        Pause(1.6);
        return ms.ToArray();
    }

    public void Dispose()
    {
        _stop = true;
        // Waits a bounded 300 ms and does not block indefinitely on the sink.
        _thread?.Join(300);
    }
}
