/*
 * Mirrors one phone's screen into a window and sends mouse, keyboard, text and dropped files back
 * over a LinkClient. When the window opens, AttachAsync either borrows the host's companion
 * control session for the same phone or opens a mirror link of its own, then starts a background
 * thread that decodes H.264 units from a bounded queue filled by the link's video events. Decoded
 * frames go into a WriteableBitmap shared under _bitmapLock, and redraws are posted to the UI
 * thread. Pointer positions are mapped from the letterboxed picture to device pixels before being
 * sent as touches. Detach undoes the attach, and OnClosed calls it with stopRemote.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using JalriTec.Core;
using static JalriTec.Core.Peers;
using JalriTec.Platform;
using JalriTec.Video;
using JalriTec.Theme;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace JalriTec.Views;

/// <summary>Bildschirm des Telefons auf dem Computer – mit Maus-, Tastatur- und Textsteuerung.</summary>
public class MirrorWindow : Window
{
    private readonly AppHost _host;
    private readonly Phone _phone;
    private LinkClient? _link;
    /// <summary>
    /// Decides what Detach does: an owned link is disposed, while a borrowed one stays open and is
    /// only told to stop streaming.
    /// </summary>
    private bool _ownsLink;                 // false: mitbenutzte Steuerungsverbindung
    private Thread? _decodeThread;
    /// <summary>
    /// Holds codec config blobs and video packets for the decode thread; AttachAsync creates it and
    /// Detach completes it.
    /// </summary>
    private BlockingCollection<(byte[] Data, bool Key)>? _queue;
    private readonly object _bitmapLock = new();
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Either 0 or 1, swapped with Interlocked so that at most one redraw request waits in the UI
    /// queue.
    /// </summary>
    private int _invalidatePending;
    private IAudioSink? _audio;
    /// <summary>
    /// Volatile because ApplyAudio writes it on the UI thread while the audio callbacks read it.
    /// </summary>
    private volatile bool _audioEnabled;
    private bool _touching;
    private bool _closed;
    /// <summary>
    /// Device resolution used by Map to turn pointer positions into touch coordinates; 0 until a
    /// link reports it.
    /// </summary>
    private int _devW, _devH;
    private readonly Image _screen;
    private readonly Border ScreenHost;
    private readonly TextBlock _overlay;
    private readonly TextBlock InfoText;
    private readonly CheckBox AudioBox;
    private readonly CheckBox AwakeBox;
    private readonly ComboBox QualityBox;
    public MirrorWindow() : this(AppHost.Current, AppHost.Current.Peers.Primary()) { }

    public MirrorWindow(AppHost host, Phone phone)
    {
        _host = host;
        _phone = phone;
        AvaloniaXamlLoader.Load(this);

        // Throws with the control's name if the XAML lacks it, so the readonly fields below are
        // never null.
        T Ctl<T>(string n) where T : Control => this.FindControl<T>(n) ?? throw new InvalidOperationException(n);
        Title = phone.Name + " – JalriTec";
        _screen = Ctl<Image>("Screen");
        ScreenHost = Ctl<Border>("ScreenHost");
        _overlay = Ctl<TextBlock>("Overlay");
        InfoText = Ctl<TextBlock>("InfoText");
        AudioBox = Ctl<CheckBox>("AudioBox");
        AwakeBox = Ctl<CheckBox>("AwakeBox");
        QualityBox = Ctl<ComboBox>("QualityBox");
        var s = host.Settings.Value;
        AudioBox.IsChecked = s.MirrorAudio;
        AwakeBox.IsChecked = s.KeepAwake;
        // Clamped to the three cases in ApplyQuality, so a stored 5 becomes 2 and -1 becomes 0.
        QualityBox.SelectedIndex = Math.Clamp(s.Quality, 0, 2);

        // These buttons do nothing while no link is attached.
        Ctl<Button>("BackButton").Click += (_, _) => _link?.NavKey("back");
        Ctl<Button>("HomeButton").Click += (_, _) => _link?.NavKey("home");
        Ctl<Button>("RecentsButton").Click += (_, _) => _link?.NavKey("recents");
        Ctl<Button>("FileButton").Click += async (_, _) => await _host.PickAndSendFilesAsync(this);
        AudioBox.IsCheckedChanged += (_, _) =>
        {
            // Each option is saved to the settings first and then applied to the live link.
            host.Settings.Update(x => x.MirrorAudio = AudioBox.IsChecked == true);
            ApplyAudio();
        };
        AwakeBox.IsCheckedChanged += (_, _) =>
        {
            host.Settings.Update(x => x.KeepAwake = AwakeBox.IsChecked == true);
            _link?.SetAwake(AwakeBox.IsChecked == true);
        };
        QualityBox.SelectionChanged += (_, _) =>
        {
            host.Settings.Update(x => x.Quality = QualityBox.SelectedIndex);
            ApplyQuality();
        };

        // Eingaben am Bildschirm
        ScreenHost.PointerPressed += OnPointerPressed;
        ScreenHost.PointerMoved += OnPointerMoved;
        ScreenHost.PointerReleased += OnPointerReleased;
        ScreenHost.PointerWheelChanged += OnWheel;
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);

        // Dateien auf den Bildschirm ziehen → aufs Handy senden
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is offered only for file data, and not while the host is running its own
            // outgoing drag.
            e.DragEffects = !host.DraggingOut && e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (host.DraggingOut) return;       // unsere eigene Ziehbewegung → ignorieren
            var files = e.DataTransfer.TryGetFiles();
            if (files != null)
                host.SendFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Lets a session that arrives after opening be adopted; OnClosed removes the handler.
        _host.Changed += OnHostChanged;
        Opened += async (_, _) =>
        {
            ScreenHost.Focus();                 // Tastatur sofort lenken
            await AttachAsync();
        };
    }

    private void OnHostChanged()
    {
        // eine Sitzung, die einen Moment zu spät eintraf, übernehmen
        if (!_closed && _link == null && _host.Session is { Link: { Companion: true } } s
            && s.Phone.PublicKey == _phone.PublicKey)
        {
            _ = AttachAsync();
        }
        // Refreshed on every host change, so battery and connection state stay current.
        InfoText.Text = Info();
    }

    private string Info()
    {
        var st = _host.Session?.Status;
        // For battery 80 while charging this gives "  ·  80 % ⚡"; with no session it is empty.
        var batt = st == null ? "" : $"  ·  {st.Battery} %{(st.Charging ? " ⚡" : "")}";
        return _link == null
            ? "getrennt"
            : (_link.DeviceName.Length > 0 ? _link.DeviceName : _phone.Name) + batt
              + (_link.Companion ? "" : "  ·  ALTES PROTOKOLL – nur Spiegeln");
    }

    /// <summary>Holt die Bildstrom-Verbindung: erst eine mitbenutzte Steuerungsverbindung, sonst eine eigene.</summary>
    private async Task AttachAsync()
    {
        // Both Opened and OnHostChanged call this, so a second call must not attach twice.
        if (_link != null || _closed) return;
        // Probe returns null when the decoder works and a message otherwise; on failure the window
        // only shows that message.
        var probe = H264Decoder.Probe();
        if (probe != null)
        {
            _overlay.Text = "H.264-Dekoder (FFmpeg) nicht verfügbar:\n" + probe +
                (OperatingSystem.IsLinux() ? "\n\nDie mitgelieferten FFmpeg-Bibliotheken (/usr/lib/jalritec) fehlen – bitte das Paket jalritec neu installieren." : "");
            return;
        }
        _overlay.Text = "Verbinde …";
        _overlay.IsVisible = true;

        LinkClient link;
        // Three cases: borrow a matching companion session, refuse while another phone is
        // connected, or open a dedicated link.
        if (_host.Session is { Link: { Companion: true } } s && s.Phone.PublicKey == _phone.PublicKey)
        {
            link = s.Link!;                      // die Steuerungsverbindung mitbenutzen
            _ownsLink = false;
        }
        else if (_host.Session is { } other && other.Phone.PublicKey != _phone.PublicKey)
        {
            _overlay.Text = "Ein anderes Handy ist verbunden.";
            return;
        }
        else
        {
            // eigene Verbindung – bei v3 öffnet nur die Steuerung-App eine,
            // das hier wartet dann auf die Bestätigung am Handy.
            if (_phone.Version >= 3 || _host.Connection.State == LinkState.Searching)
            {
                _overlay.Text = "Handy nicht verbunden – warte auf Verbindung …";
                _host.Connection.Kick(true);
                return;
            }
            try
            {
                link = await _host.Connection.OpenMirrorLinkAsync(_phone, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _overlay.Text = ex.Message;
                return;
            }
            // The window closed, or a shared control session was attached, during the await, so
            // the link opened for it is disposed.
            if (_closed || _link != null) { link.Dispose(); return; }
            // Only links opened here are owned and later disposed.
            _ownsLink = true;
        }

        _link = link;
        // With a capacity of 120, a full queue makes OnVideoPacket drop the packet and ask for a
        // keyframe instead of blocking the link.
        _queue = new BlockingCollection<(byte[], bool)>(boundedCapacity: 120);
        // A background thread, so it does not keep the process alive after the windows close.
        _decodeThread = new Thread(DecodeLoop) { IsBackground = true, Name = "JalriTec-Decode" };
        _decodeThread.Start();
        // Events are wired only after the queue and thread exist, so early packets have somewhere
        // to go.
        link.VideoConfig += OnVideoConfig;
        link.VideoPacket += OnVideoPacket;
        link.AudioConfig += OnAudioConfig;
        link.AudioPacket += OnAudioPacket;
        link.Closed += OnLinkClosed;
        link.DeviceChanged += OnDeviceChanged;
        _devW = link.DeviceWidth;
        _devH = link.DeviceHeight;
        ApplyQuality();
        link.SetAwake(AwakeBox.IsChecked == true);
        if (link.Companion) link.SetVideo(true); // nur im v3-Modus steuert diese Verbindung den Bildkanal
        // A keyframe lets decoding start at once rather than waiting for the next one the phone
        // sends on its own.
        link.RequestKeyframe();
        ApplyAudio();
        _overlay.Text = "Warte auf Bild …";
        InfoText.Text = Info();
    }

    private void Detach(bool stopRemote)
    {
        // _link is cleared before unsubscribing, so handlers running now see no link and send
        // nothing.
        var link = _link;
        _link = null;
        if (link != null)
        {
            link.VideoConfig -= OnVideoConfig;
            link.VideoPacket -= OnVideoPacket;
            link.AudioConfig -= OnAudioConfig;
            link.AudioPacket -= OnAudioPacket;
            link.Closed -= OnLinkClosed;
            link.DeviceChanged -= OnDeviceChanged;
            if (_ownsLink) link.Dispose();
            else if (stopRemote && !link.IsClosed) { link.SetVideo(false); link.SetAudio(false); link.SetAwake(false); }
        }
        // CompleteAdding ends GetConsumingEnumerable in DecodeLoop, which then exits and disposes
        // its decoder.
        _queue?.CompleteAdding();
        _queue = null;
        _audio?.Dispose();
        _audio = null;
    }

    private void OnDeviceChanged()
    {
        if (_link is { } l) { _devW = l.DeviceWidth; _devH = l.DeviceHeight; }
    }

    private void OnVideoConfig(int w, int h, byte[] cfg)
    {
        _devW = w;
        _devH = h;
        // Codec config is queued like a packet, ahead of the frames that need it; if the queue is
        // full it is dropped silently.
        _queue?.TryAdd((cfg, true));
    }

    private void OnVideoPacket(byte[] data, bool key)
    {
        var q = _queue;
        if (q == null) return;
        if (!q.TryAdd((data, key))) _link?.RequestKeyframe(); // überlastet → neuen Vollbild holen, nicht hängen
    }

    private void OnAudioConfig(int rate, int channels)
    {
        // The sink is created on first use and reused for later configs until ApplyAudio disposes
        // it.
        if (!AudioEnabled) return;
        try
        {
            _audio ??= _host.Platform.CreateAudioSink("Ton vom Handy");
            _audio.Configure(rate, channels);
        }
        catch (Exception ex) { Dispatcher.UIThread.Post(() => _host.SetActivity("Ton: " + ex.Message)); }
    }

    private bool AudioEnabled => _audioEnabled;

    private void OnAudioPacket(byte[] pcm)
    {
        if (_audioEnabled) _audio?.Feed(pcm);
    }

    private void ApplyAudio()
    {
        _audioEnabled = AudioBox.IsChecked == true;
        // Disposing here means the next AudioConfig after re-enabling builds a fresh sink.
        if (!_audioEnabled) { _audio?.Dispose(); _audio = null; }
        _link?.SetAudio(_audioEnabled);
    }

    private void ApplyQuality()
    {
        // Index 0 gives (1024, 3,000,000), index 2 gives (2560, 16,000,000), and anything else,
        // including 1, gives (1600, 8,000,000).
        var (size, rate) = QualityBox.SelectedIndex switch { 0 => (1024, 3_000_000), 2 => (2560, 16_000_000), _ => (1600, 8_000_000) };
        _link?.SetQuality(size, rate);
    }

    /// <summary>
    /// Posted to the UI thread because Detach and the overlay touch UI state. Detach(false) sends
    /// no stop commands, since the link is already closed.
    /// </summary>
    private void OnLinkClosed(string reason) => Dispatcher.UIThread.Post(() =>
    {
        if (_closed) return;
        Detach(false);
        _overlay.IsVisible = true;
        // _ownsLink is still the attached link's value here; a borrowed link waits for
        // OnHostChanged to bring a new session.
        _overlay.Text = "Verbindung getrennt: " + reason + (_ownsLink ? "" : "\nWarte auf neue Verbindung …");
        InfoText.Text = Info();
    });

    private void DecodeLoop()
    {
        // Keeps its own reference, so Detach setting _queue to null does not disturb a running
        // loop.
        var queue = _queue;
        if (queue == null) return;
        H264Decoder? decoder = null;
        try
        {
            decoder = new H264Decoder();
            foreach (var (au, _) in queue.GetConsumingEnumerable())
            {
                // Decode calls Present on this thread for each finished frame; a false result asks
                // the phone for a fresh keyframe.
                if (!decoder.Decode(au, () => Present(decoder)))
                    _link?.RequestKeyframe();          // Referenzbild weg → neuen Vollbild holen
            }
        }
        catch (Exception ex)
        {
            // A decoder error ends the loop for this attach, and the message is shown unless the
            // window has closed.
            Dispatcher.UIThread.Post(() => { if (!_closed) { _overlay.IsVisible = true; _overlay.Text = "Videofehler: " + ex.Message; } });
        }
        finally { decoder?.Dispose(); }
    }

    private void Present(H264Decoder d)
    {
        int w = d.Width, h = d.Height;
        if (w <= 0 || h <= 0) return;
        WriteableBitmap? bmp;
        lock (_bitmapLock) bmp = _bitmap;
        // A new bitmap is made only on the first frame or a size change; that post also hides the
        // "Warte auf Bild" overlay.
        if (bmp == null || bmp.PixelSize.Width != w || bmp.PixelSize.Height != h)
        {
            bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            lock (_bitmapLock) _bitmap = bmp;
            Dispatcher.UIThread.Post(() => { _screen.Source = bmp; _overlay.IsVisible = false; });
        }
        // The framebuffer lock keeps the copy from overlapping a render of the same bitmap.
        using (var fb = bmp.Lock())
            d.CopyBgra(fb.Address, fb.RowBytes);
        // Nur ein Neuzeichnen gleichzeitig vormerken – sonst staut sich die UI-Warteschlange
        if (Interlocked.Exchange(ref _invalidatePending, 1) == 0)
            Dispatcher.UIThread.Post(() => { Interlocked.Exchange(ref _invalidatePending, 0); _screen.InvalidateVisual(); }, DispatcherPriority.Render);
    }

    // ------------------------------------------------------------------ Eingabe

    private bool Map(Point p, out float dx, out float dy)
    {
        dx = dy = 0;
        int w = _devW, h = _devH;
        // Falls back to the decoded bitmap size while the device size is still unknown.
        if (w == 0 && _bitmap is { } b) { w = b.PixelSize.Width; h = b.PixelSize.Height; }
        var area = ScreenHost.Bounds.Size;
        if (_link == null || w == 0 || h == 0 || area.Width <= 0) return false;
        // das Bild wird einheitlich (Uniform) eingepasst
        double scale = Math.Min(area.Width / w, area.Height / h);
        double ox = (area.Width - w * scale) / 2, oy = (area.Height - h * scale) / 2;
        double x = (p.X - ox) / scale, y = (p.Y - oy) / scale;
        // Clicks in the letterbox bars are rejected; points exactly on the edge are kept.
        if (x < 0 || y < 0 || x > w || y > h) return false;
        dx = (float)x;
        dy = (float)y;
        return true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        ScreenHost.Focus();
        var pt = e.GetCurrentPoint(ScreenHost);
        if (pt.Properties.IsLeftButtonPressed)
        {
            if (!Map(pt.Position, out float dx, out float dy)) return;
            // A gesture starts only when the press lands on the picture; capture keeps the move
            // and release events coming even outside the host.
            _touching = true;
            e.Pointer.Capture(ScreenHost);
            _link?.Touch(Protocol.TouchDown, dx, dy, 1f);
        }
        else if (pt.Properties.IsRightButtonPressed)
        {
            _link?.NavKey("back");
        }
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves outside the picture are dropped, not clamped, and the gesture stays open.
        if (!_touching || !Map(e.GetPosition(ScreenHost), out float dx, out float dy)) return;
        _link?.Touch(Protocol.TouchMove, dx, dy, 1f);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_touching) return;
        _touching = false;
        e.Pointer.Capture(null);
        // Releasing outside the picture cancels the gesture instead of lifting the finger at a
        // clamped point.
        if (Map(e.GetPosition(ScreenHost), out float dx, out float dy))
            _link?.Touch(Protocol.TouchUp, dx, dy, 0f);
        else
            _link?.Touch(Protocol.TouchCancel, 0, 0, 0f); // außerhalb → Geste abbrechen
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (Map(e.GetPosition(ScreenHost), out float dx, out float dy))
            _link?.Scroll(dx, dy, (float)e.Delta.X, (float)e.Delta.Y);
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys aimed at the quality box are left alone so it stays usable; the tunnel handler
        // would otherwise take them first.
        if (_link == null || e.Source is ComboBox or ComboBoxItem) return;
        // Strg+V → das Handy tippt, was hier in der Zwischenablage liegt
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.V)
        {
            e.Handled = true;
            // _link is checked again because it may have been detached during the clipboard await;
            // empty text sends nothing.
            if (Clipboard is { } cb && await cb.TryGetTextAsync() is { Length: > 0 } t)
                _link?.Text(t);
            return;
        }
        // Keys that map to 0 are not handled, so printable ones arrive through OnTextInput.
        int code = AndroidKeys.Map(e.Key);
        if (code == 0) return;
        int meta = AndroidKeys.Meta(e.KeyModifiers);
        // Down and up go out together, so each KeyDown event is a full press, repeated keys
        // included.
        _link.Key(Protocol.KeyDown, code, meta);
        _link.Key(Protocol.KeyUp, code, meta);
        e.Handled = true;
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Text starting with a control character is skipped.
        if (_link == null || string.IsNullOrEmpty(e.Text) || e.Text[0] < ' ') return; // Steuerzeichen über OnKeyDown
        _link.Text(e.Text);
        e.Handled = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set first so posted callbacks and a pending AttachAsync stop once the window is gone.
        _closed = true;
        _host.Changed -= OnHostChanged;
        // stopRemote turns off video, audio and keep-awake on a borrowed control link that is
        // still open.
        Detach(stopRemote: true);
        base.OnClosed(e);
    }
}
