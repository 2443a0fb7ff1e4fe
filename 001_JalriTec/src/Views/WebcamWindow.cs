/*
 * Shows a live preview of the phone's camera and lets the user change its settings through the
 * WebcamManager held by AppHost, with a driver-help card when the virtual camera device is not
 * ready. The constructor builds the layout and wires each control so that user input calls a
 * Webcam method. Refresh copies the host and webcam state back into the controls and sets the
 * `_updating` flag so those handlers do not echo the values back. Refresh runs when either object
 * raises Changed, on a one-second tick while the camera is active, and when the window opens.
 * OnPreview copies each frame into a reusable bitmap on the UI thread, and all subscriptions end
 * when the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using JalriTec.Theme;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalriTec.Core;
using JalriTec.Platform;

namespace JalriTec.Views;

/// <summary>Das Handy als Webcam: Vorschau, Einstellungen und der Treiber-Assistent.</summary>
public sealed class WebcamWindow : Window
{
    private readonly AppHost _host;
    private readonly Image _preview;
    private readonly Border _previewHost;
    private readonly TextBlock _overlay;
    private readonly TextBlock _status;
    private readonly TextBlock _driverText;
    private readonly TextBlock _info;
    private readonly Button _startButton;
    private readonly Button _assistantButton;
    private readonly Button _loadButton;
    private readonly Button _focusButton;
    private readonly ViseFrame _driverCard;
    private readonly ComboBox _facing, _resolution, _quality;
    private readonly Slider _zoom;
    private readonly ToggleSwitch _torch;
    /// <summary>
    /// Frame buffer shown by `_preview`. It is reused across frames, rebuilt when the preview row
    /// count changes and dropped by Refresh when the camera is off.
    /// </summary>
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// True while Refresh writes into the controls, so their change handlers ignore those writes
    /// instead of sending them back to the phone.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Debounce timer for the zoom slider, created on first use by ScheduleZoom; Refresh reads its
    /// IsEnabled state.
    /// </summary>
    private DispatcherTimer? _zoomTimer;
    private WebcamManager Webcam => _host.Webcam;

    public WebcamWindow(AppHost host)
    {
        _host = host;
        Title = "JalriTec – Handy als Webcam";
        Width = 720;
        Height = 760;
        MinWidth = 480;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // If the icon asset cannot be loaded, the window opens without an icon rather than
        // failing.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://JalriTec/Assets/logo.png"))); } catch { }

        _preview = new Image { Stretch = Stretch.Uniform };
        _overlay = new TextBlock
        {
            Foreground = Res("Dim"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20),
            Background = Res("Scrim"), Padding = new Thickness(12, 8),
        };
        var stack = new Grid();
        stack.Children.Add(_preview);
        stack.Children.Add(_overlay);
        _previewHost = new Border
        {
            Background = Brushes.Black, CornerRadius = new CornerRadius(12, 3, 12, 3), ClipToBounds = true,
            Child = stack, Height = 360, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross),
        };
        ToolTip.SetTip(_previewHost, "Klick ins Bild: dort scharfstellen");
        // Maps a click to coordinates from 0 to 1 inside the letterboxed image. Example: host
        // 700×360 and output 1280×720 give aspect 1.78, width min(700, 640) = 640, left 30, top 0,
        // so a click at X 350 gives x 0.5. Clicks on the black bars fall outside 0..1 and are
        // ignored.
        _previewHost.PointerPressed += (_, e) =>
        {
            var p = e.GetPosition(_previewHost);
            var b = _previewHost.Bounds;
            var aspect = (double)Webcam.OutWidth / Webcam.OutHeight;
            var width = Math.Min(b.Width, b.Height * aspect);
            var height = width / aspect;
            var left = (b.Width - width) / 2;
            var top = (b.Height - height) / 2;
            var x = (p.X - left) / width;
            var y = (p.Y - top) / height;
            // The hint is shown only when FocusAt reports that the request was accepted.
            if (x >= 0 && x <= 1 && y >= 0 && y <= 1 && Webcam.FocusAt(x, y)) _info.Text = "Stelle scharf …";
        };

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        _info = new TextBlock { Classes = { "dim", "mono" }, FontSize = 11 };

        _startButton = new Button { Classes = { "hud", "filled" }, Content = "Kamera starten", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        _startButton.Click += async (_, _) =>
        {
            // Stops a running or starting camera; when the camera is off or in the error phase it
            // retries instead, matching the button label chosen in Refresh.
            if (Webcam.Active && Webcam.State != WebcamManager.Phase.Error) Webcam.Stop(); else await Webcam.RetryAsync();
        };

        _driverText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        _assistantButton = new Button { Classes = { "hud" }, Content = "Treiber-Assistent öffnen" };
        _assistantButton.Click += (_, _) =>
        {
            // A false return means no assistant could be opened, so the card shows the manual
            // install hint instead.
            if (!Webcam.OpenDriverAssistant())
                _driverText.Text = "Der Treiber-Assistent fehlt (nur ViseOS Desk). Sonst im Terminal: sudo apt install v4l2loopback-dkms (ab Version 0.13; bei Debian 12 aus bookworm-backports).";
        };
        _loadButton = new Button { Classes = { "hud" }, Content = "Treiber laden", Margin = new Thickness(8, 0, 0, 0) };
        _loadButton.Click += async (_, _) =>
        {
            // Disabled while the load runs, so a second click cannot start another load at the
            // same time.
            _loadButton.IsEnabled = false;
            await Webcam.LoadDriverAsync();
            _loadButton.IsEnabled = true;
        };
        var refreshButton = new Button { Classes = { "hud" }, Content = "Erneut prüfen", Margin = new Thickness(8, 0, 0, 0) };
        refreshButton.Click += (_, _) => Webcam.RefreshDriver();
        var assistant = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        assistant.Children.Add(_assistantButton);
        assistant.Children.Add(_loadButton);
        assistant.Children.Add(refreshButton);
        _driverCard = new ViseFrame { Classes = { "card", "warn" }, Margin = new Thickness(0, 0, 0, 12) };
        var driverStack = new StackPanel { Spacing = 6 };
        driverStack.Children.Add(new TextBlock { Classes = { "label" }, Text = "KAMERATREIBER", Foreground = Res("Warn") });
        driverStack.Children.Add(_driverText);
        driverStack.Children.Add(assistant);
        _driverCard.Child = driverStack;

        _facing = Combo("Rückkamera", "Frontkamera");
        _resolution = Combo("1280 × 720 (HD)", "1920 × 1080 (Full HD)");
        _quality = Combo("Niedrig (spart WLAN)", "Mittel", "Hoch");
        // Index 1 is the front camera and index 0 the back one. Refresh uses the same mapping in
        // reverse.
        _facing.SelectionChanged += (_, _) => { if (!_updating) Webcam.SetFacing(_facing.SelectedIndex == 1 ? "front" : "back"); };
        // Index 1 requests 1080 lines and anything else requests 720. Refresh selects index 1 only
        // when OutHeight is 1080.
        _resolution.SelectionChanged += async (_, _) => { if (!_updating) await Webcam.SetResolutionAsync(_resolution.SelectedIndex == 1 ? 1080 : 720); };
        // The list position (0 low, 1 medium, 2 high) is passed directly as the quality level.
        _quality.SelectionChanged += (_, _) => { if (!_updating) Webcam.SetQuality(_quality.SelectedIndex); };
        // Starts with the range 1..1. Refresh replaces it with the zoom range the phone reports.
        _zoom = new Slider { Minimum = 1, Maximum = 1, Value = 1, Margin = new Thickness(10, 0) };
        // PropertyChanged fires for every slider property, so only changes to Value made outside
        // Refresh schedule a zoom.
        _zoom.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !_updating) ScheduleZoom(); };
        _torch = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0 };
        _torch.IsCheckedChanged += (_, _) => { if (!_updating) Webcam.SetTorch(_torch.IsChecked == true); };
        _focusButton = new Button { Classes = { "hud", "small" }, Content = "Scharfstellen" };
        _focusButton.Click += (_, _) => Webcam.FocusAuto();

        var settings = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        // Puts the label in column 0 and the control in column 1 of row r. The control's vertical
        // margins are replaced, but its horizontal ones, such as the zoom slider's 10, are kept.
        void Row(int r, string label, Control c)
        {
            var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 14, 6) };
            Grid.SetRow(l, r);
            Grid.SetRow(c, r); Grid.SetColumn(c, 1);
            c.Margin = new Thickness(c.Margin.Left, 4, c.Margin.Right, 4);
            settings.Children.Add(l);
            settings.Children.Add(c);
        }
        Row(0, "Kamera", _facing);
        Row(1, "Auflösung", _resolution);
        Row(2, "Qualität", _quality);
        var zoomRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        zoomRow.Children.Add(_zoom);
        Grid.SetColumn(_focusButton, 1);
        zoomRow.Children.Add(_focusButton);
        Row(3, "Zoom", zoomRow);
        Row(4, "Taschenlampe", _torch);

        var root = new StackPanel { Margin = new Thickness(20, 16, 20, 20), Spacing = 10 };
        root.Children.Add(new TextBlock { Classes = { "label", "accent" }, Text = "JALRITEC · WEBCAM" });
        root.Children.Add(new TextBlock { Classes = { "title" }, Text = "Handy als Webcam" });
        root.Children.Add(new TextBlock
        {
            Classes = { "dim" }, FontSize = 12,
            Text = "Die Kamera des Handys erscheint am PC als „JalriTec Kamera“ – in Browser (Jitsi, Meet, Teams), OBS oder Zoom einfach auswählen. Am Handy zeigt eine Benachrichtigung, dass die Kamera genutzt wird; dort lässt sie sich jederzeit stoppen.",
        });
        root.Children.Add(_driverCard);
        root.Children.Add(_previewHost);
        root.Children.Add(_info);
        root.Children.Add(_status);
        root.Children.Add(_startButton);
        root.Children.Add(new ViseFrame { Classes = { "card" }, Child = settings });
        Content = new ScrollViewer { Content = root };

        // Without the unsubscriptions on Closed, these events would keep updating a window that is
        // already closed.
        _host.Changed += Refresh;
        Webcam.Changed += Refresh;
        Webcam.PreviewReady += OnPreview;
        Closed += (_, _) => { _host.Changed -= Refresh; Webcam.Changed -= Refresh; Webcam.PreviewReady -= OnPreview; };
        // Refreshes once a second while the camera is active, so the frame rate and bitrate in the
        // info line stay current even without Changed events.
        var tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => { if (Webcam.Active) Refresh(); });
        // Checks the driver again on every open, so the driver card reflects the current system
        // state.
        Opened += (_, _) => { Webcam.RefreshDriver(); Refresh(); tick.Start(); };
        Closed += (_, _) => tick.Stop();
    }

    /// <summary>
    /// Looks up a theme brush for the current theme variant and falls back to gray when the key is
    /// missing or is not a brush.
    /// </summary>
    private IBrush Res(string key) =>
        Application.Current!.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;

    private static ComboBox Combo(params string[] items)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var item in items) combo.Items.Add(item);
        return combo;
    }

    /// <summary>
    /// Every slider change restarts a 120 ms countdown, and SetZoom sends only the value present
    /// once the slider has rested that long. The tick stops the timer itself, and that lets Refresh
    /// write the phone's zoom into the slider again.
    /// </summary>
    private void ScheduleZoom()
    {
        _zoomTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) =>
        {
            _zoomTimer!.Stop();
            Webcam.SetZoom(_zoom.Value);
        });
        _zoomTimer.Stop();
        _zoomTimer.Start();
    }

    private void OnPreview()
    {
        // The work is posted to the UI thread at render priority, so the bitmap and the Image are
        // touched only there. PreviewRows is read when the posted work runs.
        Dispatcher.UIThread.Post(() =>
        {
            var rows = Webcam.PreviewRows;
            // No preview rows yet, so there is nothing to draw.
            if (rows <= 0) return;
            // The width is fixed at PreviewWidth, so a new bitmap is needed only when the row
            // count differs or none exists.
            if (_bitmap is null || _bitmap.PixelSize.Height != rows)
            {
                _bitmap = new WriteableBitmap(new PixelSize(WebcamManager.PreviewWidth, rows), new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
                _preview.Source = _bitmap;
            }
            // The lock exposes the pixel address and row stride that CopyPreview fills with BGRA
            // rows. It is released before the redraw is requested.
            using (var fb = _bitmap.Lock())
                Webcam.CopyPreview(fb.Address, fb.RowBytes);
            // The pixels changed in place while Source stayed the same, so a redraw has to be
            // requested.
            _preview.InvalidateVisual();
        }, DispatcherPriority.Render);
    }

    private void Refresh()
    {
        // The finally block resets the flag even if an update throws, so the controls keep
        // reacting to user input afterwards.
        _updating = true;
        try
        {
        var w = Webcam;
        var session = _host.Session;
        var driver = w.Driver;
        // The card appears only when the webcam is supported, the driver is not ready and there is
        // a message to show.
        _driverCard.IsVisible = w.Supported && !driver.Ready && driver.Message.Length > 0;
        _driverText.Text = driver.Message;
        // Loading is offered for OtherDevice and NotLoaded. The assistant is offered for
        // NotInstalled and NotLoaded.
        _loadButton.IsVisible = driver.Problem is VirtualCameraProblem.OtherDevice or VirtualCameraProblem.NotLoaded;
        _assistantButton.IsVisible = driver.Problem is VirtualCameraProblem.NotInstalled or VirtualCameraProblem.NotLoaded;

        // These lines mirror the mappings in the selection handlers.
        _facing.SelectedIndex = w.Facing == "front" ? 1 : 0;
        _resolution.SelectedIndex = w.OutHeight == 1080 ? 1 : 0;
        _quality.SelectedIndex = w.Quality;
        var phone = w.Phone;
        var streaming = w.Active && w.State == WebcamManager.Phase.Running;
        // Without a phone, or with a non-positive ZoomMin, the range is 1..1. The maximum is kept
        // at or above the minimum so the slider range stays valid.
        _zoom.Minimum = phone is { ZoomMin: > 0 } ? phone.ZoomMin : 1;
        _zoom.Maximum = Math.Max(_zoom.Minimum, phone?.ZoomMax ?? 1);
        // While a slider change waits for its debounce timer, the phone's older zoom does not
        // replace it.
        if (_zoomTimer is not { IsEnabled: true }) _zoom.Value = Math.Clamp(phone?.Zoom ?? 1, _zoom.Minimum, _zoom.Maximum);
        _zoom.IsEnabled = streaming && _zoom.Maximum > _zoom.Minimum;
        _torch.IsChecked = phone?.Torch ?? false;
        _torch.IsEnabled = streaming && (phone?.HasTorch ?? false);
        _focusButton.IsEnabled = streaming;
        // Switching is allowed when the phone reports more than one lens or the current facing is
        // not among its lenses. When no lens list is present, the current IsEnabled state is left
        // as it is.
        if (phone?.Cameras is { } lenses) _facing.IsEnabled = lenses.Length > 1 || !lenses.Contains(w.Facing);
        var canAsk = session?.Has("webcam") == true;
        _startButton.Content = w.Active && w.State != WebcamManager.Phase.Error ? "Kamera beenden" : w.Active ? "Erneut versuchen" : "Kamera starten";
        // Enabled while active, so the camera can be stopped or retried, or when the phone offers
        // the webcam feature and the driver is ready.
        _startButton.IsEnabled = w.Active || (canAsk && driver.Ready);
        // The first match wins: webcam message, then no phone, then feature missing (no feature
        // list means outdated software, otherwise the feature is switched off), then ready.
        // Otherwise the text is empty and the driver card explains.
        _status.Text = w.Message.Length > 0 ? w.Message
            : session is null ? "Kein Handy verbunden."
            : !canAsk ? session.Caps?.Features is null
                ? "Das Handy kennt „Handy als Webcam“ noch nicht (ViseOS aktualisieren)."
                : "Am Handy in JalriTec „Handy als Webcam“ einschalten."
            : driver.Ready ? "Bereit. Beim ersten Mal fragt das Handy, ob dieser PC die Kamera nutzen darf."
            : "";
        _status.Foreground = w.State == WebcamManager.Phase.Error ? Res("Danger")
            : w.State == WebcamManager.Phase.Running ? Res("Ok") : Res("Text");
        // The overlay is hidden only while the camera is active and running. Otherwise it shows
        // the webcam message or "Kamera aus".
        _overlay.IsVisible = !w.Active || w.State != WebcamManager.Phase.Running;
        _overlay.Text = w.Active ? (w.State == WebcamManager.Phase.Running ? "" : w.Message) : "Kamera aus";
        // Dropping the bitmap when inactive clears the last frame, and the next start allocates a
        // new buffer.
        if (!w.Active) { _preview.Source = null; _bitmap = null; }
        // The bitrate is shown in Mbit/s with one optional decimal, for example 2,500,000 becomes
        // 2.5 (decimal separator per culture). When the camera is not active, the line shows only
        // the driver's device, or nothing.
        _info.Text = w.Active && w.Device is not null
            ? $"{w.Device} · {w.OutWidth}×{w.OutHeight} YUYV · {w.Fps:0} fps · {(phone?.Facing == "front" ? "Frontkamera" : "Rückkamera")}"
              + (phone is { Bitrate: > 0 } ? $" · {phone.Bitrate / 1_000_000.0:0.#} Mbit/s" : "")
              + (phone is not null ? $" · Drehung {phone.Rotation}°" : "")
            : driver.Ready ? driver.Device ?? "" : "";
        }
        finally { _updating = false; }
    }
}
