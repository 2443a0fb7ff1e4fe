/*
 * Starts the Avalonia desktop app and keeps a tray icon in step with the phone link. Initialize
 * loads the palette and fonts into the application resources. On desktop startup it then creates
 * the AppHost and main window, builds the tray menu, subscribes UpdateTray to the host's Changed
 * event and starts the host. It also sends single-instance requests to the UI thread and disposes
 * the host and tray on exit. Each tray item's label, enabled state and visibility come from the
 * current session's capabilities.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using JalriTec.Views;

namespace JalriTec;

public partial class App : Application
{
    /// <summary>
    /// Starts as a default palette so any read before Initialize gets an instance; Initialize
    /// replaces it with the loaded one.
    /// </summary>
    public static Theme.VisePalette Palette { get; private set; } = new Theme.VisePalette();
    private AppHost? _host;
    private TrayIcon? _tray;
    /// <summary>
    /// Kept so UpdateTray can change headers, enabled state and visibility later; these stay null
    /// until CreateTray runs.
    /// </summary>
    private NativeMenuItem? _miWebcam, _miConnect, _miMirror, _miSms, _miCalls, _miFile, _miHotspot, _miLink, _miLastLink;

    public override void Initialize()
    {
        Palette = Theme.VisePalette.Load();
        Palette.ApplyTo(this);
        // The fonts are not palette brushes; a family that is not installed falls back to the default.
        Resources["Mono"] = new Avalonia.Media.FontFamily("JetBrains Mono, Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");
        Resources["Display"] = new Avalonia.Media.FontFamily("avares://JalriTec/Assets/Fonts#Space Grotesk, $Default");
        BuildTheme();
        // Applied again so the palette also reaches the FluentTheme that BuildTheme adds.
        Palette.ApplyTo(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the main window does not end the process; only an explicit Shutdown does, so
            // the tray stays alive.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Absturz im UI-Thread: in die Crash-Datei schreiben und weiterlaufen
            // — JalriTec wirkt sonst einfach „nicht mehr da".
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) => { CrashLog.Write(e.Exception); e.Handled = true; };
            _host = new AppHost();
            var win = new MainWindow(_host);
            _host.MainWindow = win;

            // CreateTray must follow the _host assignment because it dereferences _host. It also
            // comes before the Changed subscription and Start, so UpdateTray finds _tray set and
            // the host's first changes reach the tray.
            CreateTray();
            _host.Changed += UpdateTray;
            _host.Start();

            // These requests may arrive off the UI thread, so the window calls are posted to the
            // dispatcher.
            SingleInstance.ShowRequested += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _host.ShowMain());
            SingleInstance.WebcamRequested += () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _host.ShowWebcam());

            // A hidden start still shows the main window when no primary peer exists, so a first
            // run without a paired phone is never invisible.
            if (Program.OpenWebcam && _host.Webcam.Supported) _host.ShowWebcam();
            else if (!Program.StartHidden || _host.Peers.Primary() == null) win.Show();

            // Exit follows every shutdown, also Shutdown() from the tray or the Quit button, which skips ShutdownRequested.
            desktop.Exit += (_, _) => _host.Dispose();
            desktop.Exit += (_, _) => { _tray?.Dispose(); };
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void CreateTray()
    {
        var menu = new NativeMenu();
        Item("JalriTec öffnen", () => _host?.ShowMain());
        menu.Add(new NativeMenuItemSeparator());
        _miMirror = Item("Bildschirm des Handys", () => _host?.ShowMirror());
        _miSms = Item("SMS", () => _host?.ShowSms());
        _miCalls = Item("Anrufe", () => _host?.ShowCalls());
        _miFile = Item("Dateien senden …", () => { _host?.ShowMain(); _ = _host?.PickAndSendFilesAsync(_host.MainWindow!); });
        _miLink = Item("Link am Handy öffnen …", () => _ = _host?.ShowOpenOnPhoneAsync());
        // Hidden until UpdateTray finds a LastPhoneLink.
        _miLastLink = Item("Zuletzt vom Handy öffnen", () => _host?.OpenInBrowser(_host.LastPhoneLink?.Url)); _miLastLink.IsVisible = false;
        _miHotspot = Item("Hotspot verbinden", () => _ = _host?.ToggleHotspotAsync());
        _miWebcam = Item("Handy als Webcam …", () => _host?.ShowWebcam());
        _miWebcam.IsVisible = _host!.Webcam.Supported;
        menu.Add(new NativeMenuItemSeparator());
        _miConnect = Item("Trennen", () => _host?.ToggleConnection());
        Item("Beenden", () => _host?.Shutdown());

        _tray = new TrayIcon
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://JalriTec/Assets/logo.png"))),
            ToolTipText = "JalriTec",
            Menu = menu,
            IsVisible = true,
        };
        _tray.Clicked += (_, _) => _host?.ShowMain();
        TrayIcon.SetIcons(this, new TrayIcons { _tray });

        // Every item is appended to the menu at the time of the call, so the menu order is the
        // order of these calls.
        NativeMenuItem Item(string text, System.Action action)
        {
            var item = new NativeMenuItem(text);
            item.Click += (_, _) => action();
            menu.Add(item);
            return item;
        }
    }

    private void UpdateTray()
    {
        if (_tray == null || _host == null) return;
        var s = _host.Session;
        // A Connected state without a session falls to the default label. Example: Connected,
        // battery 80, charging gives "Name · 80 % ⚡".
        var label = _host.Connection.State switch
        {
            Core.LinkState.Connected when s != null =>
                $"{s.DisplayName}{(s.Status is { } ph ? $" · {ph.Battery} %{(ph.Charging ? " ⚡" : "")}" : "")}",
            Core.LinkState.Searching => "suche Handy …",
            Core.LinkState.NoPhone => "kein Handy gekoppelt",
            Core.LinkState.NeedsUpdate => "ViseOS-Update am Handy nötig",
            _ => "getrennt",
        };
        _tray.ToolTipText = $"JalriTec – {label}";
        // Availability follows the session, not the link state, so the items stay disabled while
        // Connected lacks a session.
        var connected = s != null;
        if (_miConnect != null)
        {
            _miConnect.Header = connected ? "Trennen" : "Verbinden";
        }
        // s! is only evaluated when connected is true, and that means s is not null.
        if (_miSms != null) _miSms.IsEnabled = connected && s!.Has("sms");
        if (_miCalls != null) _miCalls.IsEnabled = connected && s!.Has("calls");
        var call = s?.Calls.FirstOrDefault(c => c.Live);
        if (call != null) _tray.ToolTipText += $" · Anruf: {call.Display}";
        if (_miFile != null) _miFile.IsEnabled = connected;
        if (_miLink != null) _miLink.IsEnabled = connected && s!.Has("handoff");
        // Letzter vom Handy geteilte Link — direkt wieder öffnen können
        if (_miLastLink != null)
        {
            var last = _host.LastPhoneLink;
            _miLastLink.IsVisible = last != null;
            if (last != null)
            {
                var t = last.Title ?? last.Url;
                // Example: a 50-character title is cut to its first 40 characters followed by "
                // …"; titles of 40 characters or fewer are shown whole.
                _miLastLink.Header = "Zuletzt vom Handy: " + (t.Length > 40 ? t[..40] + " …" : t);
            }
        }
        if (_miHotspot != null)
        {
            _miHotspot.Header = _host.HotspotConnected ? "Hotspot trennen" : "Hotspot verbinden";
            // While a hotspot is connected the item stays enabled so it can be disconnected even
            // without a session. It is disabled while an operation is busy.
            _miHotspot.IsEnabled = !_host.HotspotBusy && (_host.HotspotConnected || (connected && s!.Has("hotspot")));
        }
        // Mirroring depends on a primary peer, not on the session.
        if (_miMirror != null) _miMirror.IsEnabled = _host.Peers.Primary() != null;
        if (_miWebcam != null)
        {
            _miWebcam.Header = _host.Webcam.Active ? "Webcam beenden" : "Handy als Webcam …";
            // An active webcam keeps the item enabled so it can always be stopped.
            _miWebcam.IsEnabled = _host.Webcam.Active || (connected && s!.Has("webcam"));
            if (_host.Webcam.Active) _tray.ToolTipText += " · Webcam an";
        }
    }
}
