/*
 * Binds the window's named controls from markup, copies the stored settings into its switches,
 * slider and text box, and wires handlers that write user changes back through Save. Refresh
 * redraws texts, colours, tooltips and button states from the host's connection, session, peers
 * and activity whenever the host raises Changed. Phone list changes are posted to the UI thread
 * before RenderPhones runs, while host and phone-file changes call their handlers directly. The
 * _loading flag lets LoadSettings set controls without their handlers saving the values or kicking
 * the connection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using JalriTec.Theme;
using JalriTec.Core;
using static JalriTec.Core.Peers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using Avalonia.Metadata;
using Avalonia.Controls.Primitives;

namespace JalriTec.Views;

public partial class MainWindow : Window
{
    private readonly AppHost _host;
    /// <summary>
    /// True only while LoadSettings runs; Save and the autostart handler return early while it is
    /// set, so values set from code are not written back.
    /// </summary>
    private bool _loading;
    private bool _quitting;


    private PointerPressedEventArgs? _pressArgs;
    private Point _pressPos;
    private PhoneFilesManager.Item _pressItem;

    /// <summary>
    /// Parameterless constructor that uses the shared AppHost.Current instance.
    /// </summary>
    public MainWindow() : this(AppHost.Current) { }

    private readonly Dictionary<PhoneFilesManager.Item, (Border Tile, TextBlock State)> _tiles = new();

    public MainWindow(AppHost host)
    {
        _host = host;
        // Must run before the FindRequired lookups below, because the named controls only exist
        // once the markup is loaded.
        InitializeComponent();
        PhoneName = this.FindRequired<TextBlock>("PhoneName"); StateText = this.FindRequired<TextBlock>("StateText");
        BatteryText = this.FindRequired<TextBlock>("BatteryText"); NetworkText = this.FindRequired<TextBlock>("NetworkText");
        ActivityText = this.FindRequired<TextBlock>("ActivityText");
        HotspotLabel = this.FindRequired<TextBlock>("HotspotLabel"); RssiText = this.FindRequired<TextBlock>("RssiText");
        BluetoothText = this.FindRequired<TextBlock>("BluetoothText"); NoPhones = this.FindRequired<TextBlock>("NoPhones");
        PairStatus = this.FindRequired<TextBlock>("PairStatus"); UpdateLine = this.FindRequired<TextBlock>("UpdateLine");
        VersionText = this.FindRequired<TextBlock>("VersionText");
        StateDot = this.FindRequired<ViseBadge>("StateDot");
        MirrorButton = this.FindRequired<Button>("MirrorButton"); SmsButton = this.FindRequired<Button>("SmsButton");
        CallsButton = this.FindRequired<Button>("CallsButton"); FileButton = this.FindRequired<Button>("FileButton");
        HotspotButton = this.FindRequired<Button>("HotspotButton"); ConnectButton = this.FindRequired<Button>("ConnectButton");
        ManualAddressSave = this.FindRequired<Button>("ManualAddressSave"); PairButton = this.FindRequired<Button>("PairButton"); UsbButton = this.FindRequired<Button>("UsbButton");
        QuitButton = this.FindRequired<Button>("QuitButton");
        AutoConnectSwitch = this.FindRequired<ToggleSwitch>("AutoConnectSwitch"); ClipboardSwitch = this.FindRequired<ToggleSwitch>("ClipboardSwitch");
        NotifySwitch = this.FindRequired<ToggleSwitch>("NotifySwitch"); SmsNotifySwitch = this.FindRequired<ToggleSwitch>("SmsNotifySwitch");
        AutostartSwitch = this.FindRequired<ToggleSwitch>("AutostartSwitch"); UnlockSwitch = this.FindRequired<ToggleSwitch>("UnlockSwitch");
        ManualAddressBox = this.FindRequired<TextBox>("ManualAddressBox"); AddressBox = this.FindRequired<TextBox>("AddressBox"); CodeBox = this.FindRequired<TextBox>("CodeBox");
        RssiSlider = this.FindRequired<Slider>("RssiSlider");
        PhoneList = this.FindRequired<StackPanel>("PhoneList"); UnlockPanel = this.FindRequired<StackPanel>("UnlockPanel");
        DropOverlay = this.FindRequired<Border>("DropOverlay");
        ActivityRow = this.FindRequired<Grid>("ActivityRow");
        LastLinkText = this.FindRequired<TextBlock>("LastLinkText");
        PhoneFilesStatus = this.FindRequired<TextBlock>("PhoneFilesStatus");
        PhoneFilesHint = this.FindRequired<TextBlock>("PhoneFilesHint");
        LinkButton = this.FindRequired<Button>("LinkButton");
        LastLinkButton = this.FindRequired<Button>("LastLinkButton");
        PhoneFilesRefresh = this.FindRequired<Button>("PhoneFilesRefresh");
        WebcamButton = this.FindRequired<Button>("WebcamButton");
        WebcamLabel = this.FindRequired<TextBlock>("WebcamLabel");
        ClipImagesSwitch = this.FindRequired<ToggleSwitch>("ClipImagesSwitch");
        HandoffSwitch = this.FindRequired<ToggleSwitch>("HandoffSwitch");
        PhoneFilesSection = this.FindRequired<StackPanel>("PhoneFilesSection");
        PhoneFilesPanel = this.FindRequired<WrapPanel>("PhoneFilesPanel");
        LastLinkRow = this.FindRequired<Grid>("LastLinkRow");

        VersionText.Text = "JalriTec " + AppInfo.Version + " · " + (OperatingSystem.IsWindows() ? "Windows" : "Linux");
        // LoadSettings runs before Wire, so the initial IsChecked and Value assignments at startup
        // reach no handlers at all.
        LoadSettings();
        Wire();
        _host.Changed += Refresh;
        // Peers changes are posted to the UI thread; Refresh and RenderPhoneFiles are subscribed
        // without that step.
        _host.Peers.Changed += () => Dispatcher.UIThread.Post(RenderPhones);
        _host.PhoneFiles.Changed += RenderPhoneFiles;
        // Every activation of the window requests a phone-file refresh with a 20-second argument;
        // the manual refresh button passes TimeSpan.Zero instead.
        Activated += (_, _) => _host.PhoneFiles.RefreshAsync(this, TimeSpan.FromSeconds(20));
        // Draws once up front so the window shows current state before any Changed event arrives.
        RenderPhones();
        Refresh();
    }

    private void LoadSettings()
    {
        _loading = true;
        var s = _host.Settings.Value;
        AutoConnectSwitch.IsChecked = s.AutoConnect;
        ClipboardSwitch.IsChecked = s.ClipboardSync;
        ClipImagesSwitch.IsChecked = s.ClipboardImages;
        // The image switch is usable only while clipboard sync is on; the ClipboardSwitch handler
        // keeps this rule after startup.
        ClipImagesSwitch.IsEnabled = s.ClipboardSync;
        HandoffSwitch.IsChecked = s.HandoffOpenDirectly;
        NotifySwitch.IsChecked = s.Notifications;
        SmsNotifySwitch.IsChecked = s.SmsNotifications;
        // Autostart is read from the platform, not from Settings, and the switch is hidden where
        // the platform reports no support.
        AutostartSwitch.IsVisible = _host.Platform.Autostart.Supported;
        AutostartSwitch.IsChecked = _host.Platform.Autostart.Enabled;
        ManualAddressBox.Text = s.ManualAddress;
        // The unlock panel appears only when the host has an Unlock component.
        UnlockPanel.IsVisible = _host.Unlock != null;
        UnlockSwitch.IsChecked = s.UnlockEnabled;
        RssiSlider.Value = s.UnlockRssi;
        RssiText.Text = $"{s.UnlockRssi} dBm";
        _loading = false;
    }

    private void Wire()
    {
        MirrorButton.Click += (_, _) => _host.ShowMirror();
        WebcamButton.Click += (_, _) => _host.ShowWebcam();
        SmsButton.Click += (_, _) => _host.ShowSms();
        CallsButton.Click += (_, _) => _host.ShowCalls();
        FileButton.Click += async (_, _) => await _host.PickAndSendFilesAsync(this);
        HotspotButton.Click += async (_, _) => await _host.ToggleHotspotAsync();
        // With a live session the button pauses the connection; without one it calls Kick with
        // true, unlike Save, which kicks with false.
        ConnectButton.Click += (_, _) =>
        {
            if (_host.Session != null) _host.Connection.Pause();
            else _host.Connection.Kick(true);
        };
        QuitButton.Click += (_, _) => Quit();

        // Changing auto-connect saves and then kicks the connection so the new setting takes
        // effect.
        AutoConnectSwitch.IsCheckedChanged += (_, _) => Save(s => s.AutoConnect = AutoConnectSwitch.IsChecked == true, kick: true);
        ClipboardSwitch.IsCheckedChanged += (_, _) =>
        {
            Save(s => s.ClipboardSync = ClipboardSwitch.IsChecked == true);
            // Re-enables or disables the image switch to match the new clipboard state, without
            // changing its checked value.
            ClipImagesSwitch.IsEnabled = ClipboardSwitch.IsChecked == true;
        };
        ClipImagesSwitch.IsCheckedChanged += (_, _) => Save(s => s.ClipboardImages = ClipImagesSwitch.IsChecked == true);
        HandoffSwitch.IsCheckedChanged += (_, _) => Save(s => s.HandoffOpenDirectly = HandoffSwitch.IsChecked == true);
        LinkButton.Click += async (_, _) => await _host.ShowOpenOnPhoneAsync();
        LastLinkButton.Click += (_, _) =>
        {
            // Opens the last link from the phone only if one exists; otherwise the click does
            // nothing.
            var h = _host.LastPhoneLink;
            if (h != null) _host.Platform.OpenUrl(h.Url);
        };
        PhoneFilesRefresh.Click += async (_, _) => await _host.PhoneFiles.RefreshAsync(this, TimeSpan.Zero);
        NotifySwitch.IsCheckedChanged += (_, _) => Save(s => s.Notifications = NotifySwitch.IsChecked == true);
        SmsNotifySwitch.IsCheckedChanged += (_, _) => Save(s => s.SmsNotifications = SmsNotifySwitch.IsChecked == true);
        AutostartSwitch.IsCheckedChanged += (_, _) =>
        {
            // Autostart bypasses Save and writes to the platform directly, so it needs its own
            // _loading check.
            if (!_loading) _host.Platform.Autostart.Enabled = AutostartSwitch.IsChecked == true;
        };
        UnlockSwitch.IsCheckedChanged += (_, _) => Save(s => s.UnlockEnabled = UnlockSwitch.IsChecked == true);
        RssiSlider.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every slider property, so only Value changes are handled.
            if (e.Property != RangeBase.ValueProperty) return;
            // The value is rounded to whole dBm before display and saving, for example -67.4
            // becomes -67; each step while dragging saves again.
            int v = (int)Math.Round(RssiSlider.Value);
            RssiText.Text = $"{v} dBm";
            Save(s => s.UnlockRssi = v);
        };

        ManualAddressSave.Click += (_, _) => SaveManualAddress();
        // Enter in the address box saves the same way as the save button.
        ManualAddressBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) SaveManualAddress(); };

        PairButton.Click += async (_, _) => await PairAsync(AddressBox.Text ?? "");
        UsbButton.Click += async (_, _) => await UsbAsync();
        // Enter in the code box starts pairing with the address box text, using an empty string
        // when that text is null.
        CodeBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await PairAsync(AddressBox.Text ?? ""); };

        // Drag handlers are registered on the window for direct and bubbled events; a drag leaving
        // the window only hides the drop overlay.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropOverlay.IsVisible = false, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Skips everything while _loading is set; otherwise applies the change through Settings.Update
    /// and, when kick is true, calls Kick with false.
    /// </summary>
    private void Save(Action<Settings> change, bool kick = false)
    {
        if (_loading) return;
        _host.Settings.Update(change);
        if (kick) _host.Connection.Kick(false);
    }

    private void SaveManualAddress()
    {
        // Leading and trailing spaces are removed; an empty result clears the fixed address
        // instead of being rejected.
        string text = (ManualAddressBox.Text ?? "").Trim();
        // Non-empty text is saved only if ParseAddress yields a host; otherwise an error message
        // is shown as activity and the setting stays unchanged.
        if (text.Length > 0 && ConnectionManager.ParseAddress(text).Host == null)
        {
            _host.SetActivity("Adresse ungültig."); return;
        }
        Save(s => s.ManualAddress = text, kick: true);
        _host.SetActivity(text.Length > 0 ? "Feste Adresse " + text + " gespeichert." : "Feste Adresse entfernt.");
    }

    // ------------------------------------------------------- Zustand → Ansicht
    private void Refresh()
    {
        var connection = _host.Connection;
        var session = _host.Session;
        Phone p = _host.Peers.Primary();

        // Name falls back from the session's display name to the primary paired phone's name, then
        // to a fixed text when neither exists.
        PhoneName.Text = session?.DisplayName ?? p?.Name ?? "Kein Handy gekoppelt";

        // Connected counts only with a live session; Connected without one falls through to the
        // default arm. Searching and the default replace an empty StateText with a fixed text,
        // while Idle and Error show StateText as it is, even when empty.
        var (dot, text) = connection.State switch
        {
            LinkState.Connected when session != null => (Brush("Ok"), "Verbunden · " + connection.CurrentAddress),
            LinkState.Searching => (Brush("Warn"), connection.StateText.Length > 0 ? connection.StateText : "Suche …"),
            LinkState.Idle => (Brush("Warn"), connection.StateText),
            LinkState.Error => (Brush("Danger"), connection.StateText),
            LinkState.NoPhone => (Brush("Dim"), "Unten ein Handy koppeln."),
            _ => (Brush("Dim"), connection.StateText.Length > 0 ? connection.StateText : "Getrennt"),
        };
        StateDot.Fill = dot;
        StateText.Text = text;
        ToolTip.SetTip(StateText, text);  // der lange Text wird abgeschnitten — ganz als QuickInfo

        var status = session?.Status;
        if (status != null)
        {
            // A lightning mark is put in front of the percentage while charging.
            BatteryText.Text = (status.Charging ? "⚡" : "") + status.Battery + " %";
            // Shown in the danger colour at 15 % or less without charging; 15 % while charging
            // stays in the normal text colour.
            BatteryText.Foreground = status.Battery <= 15 && !status.Charging ? Brush("Danger") : Brush("Text");
            // Unknown network values map to an empty text, but the locked or unlocked suffix is
            // always appended.
            NetworkText.Text = (status.Network switch { "wifi" => "WLAN", "mobile" => "Mobilfunk", "none" => "kein Netz", _ => "" })
                + (status.Unlocked ? " · entsperrt" : " · gesperrt");
        }
        else { BatteryText.Text = ""; NetworkText.Text = ""; }

        bool online = session != null;
        // With a paired phone, mirroring stays available while offline unless the connection is
        // searching or in error; paused (Idle) and a phone that can only mirror (NeedsUpdate) keep it.
        MirrorButton.IsEnabled = p != null && (online || connection.State == LinkState.Idle || !_host.Settings.Value.AutoConnect || connection.State == LinkState.NeedsUpdate);
        // The null-forgiving session! is reached only after online is true, because &&
        // short-circuits.
        SmsButton.IsEnabled = online && session!.Has("sms");
        CallsButton.IsEnabled = online && session!.Has("calls");
        FileButton.IsEnabled = online;
        // While the hotspot is connected the button stays enabled even offline so it can be
        // disconnected; it is disabled while an operation is busy.
        HotspotButton.IsEnabled = !_host.HotspotBusy && (_host.HotspotConnected || (online && session!.Has("hotspot")));
        LinkButton.IsEnabled = online && session!.Has("handoff");
        // Likewise an active webcam keeps the button enabled without a session; on platforms
        // without support it is always disabled.
        WebcamButton.IsEnabled = _host.Webcam.Supported && (_host.Webcam.Active || (online && session!.Has("webcam")));
        WebcamLabel.Text = !_host.Webcam.Supported ? "Webcam · bald" : _host.Webcam.Active ? "Webcam an" : "Webcam";
        WebcamButton.Classes.Set("on", _host.Webcam.Active);
        // Three tooltips: unsupported platform, online phone lacking the webcam capability, and
        // the normal description.
        ToolTip.SetTip(WebcamButton, !_host.Webcam.Supported
            ? "Handy als Webcam – unter Windows bald verfügbar"
            : (online && !session!.Has("webcam"))
                ? "Handy als Webcam: am Handy einschalten bzw. ViseOS aktualisieren"
                : "Handy als Webcam: die Handykamera erscheint am PC als „JalriTec Kamera“");

        var last = _host.LastPhoneLink;
        if (last != null)
        {
            LastLinkRow.IsVisible = true;
            // The link title is shown when present, otherwise the URL; the tooltip always holds
            // the URL.
            LastLinkText.Text = "Zuletzt vom Handy: " + (last.Title ?? last.Url);
            ToolTip.SetTip(LastLinkText, last.Url);
        }
        else LastLinkRow.IsVisible = false;
        // Phone files are redrawn on every Refresh as well as on their own Changed event.
        RenderPhoneFiles();
        HotspotLabel.Text = _host.HotspotConnected ? "Hotspot trennen" : "Hotspot";
        HotspotButton.Classes.Set("on", _host.HotspotConnected);
        ConnectButton.Content = online ? "Trennen" : "Verbinden";
        // The connect button is hidden until a phone is paired.
        ConnectButton.IsVisible = p != null;

        // Statusfenster: Meldungen beim Verbinden, Fehler, ausgeführte Wünsche — ohne Handy ausblendbar.
        ActivityText.Text = _host.Activity;
        // Without a paired phone the activity row shows only while there is an activity message.
        ActivityRow.IsVisible = p != null || _host.Activity.Length > 0;
        ToolTip.SetTip(ActivityText, _host.Activity);

        if (_host.Unlock != null)
        {
            var prox = _host.Platform.Proximity;
            // Linked means the peer store holds keys for the public key of the connected phone.
            bool linked = session != null && _host.Peers.GetKeys(session.Phone.PublicKey) != null;
            // Checks run in order: missing or unavailable Bluetooth first, then no session, then
            // missing presence capability or keys, and only then ready.
            BluetoothText.Text = prox == null || !prox.Available
                ? "Bluetooth: kein eingeschalteter Adapter – Entsperren nur mit Bestätigung am Handy."
                : session == null
                    ? "Bluetooth bereit. Handy nicht verbunden."
                    : !session.Has("presence") || !linked
                        ? "Das Handy unterstützt das Entsperren noch nicht (ViseOS aktualisieren)."
                        : "Bluetooth bereit.";
        }
    }

    private IBrush Brush(string key)
    {
        // Looks the key up for the current theme variant and falls back to gray when the resource
        // is missing or is not a brush.
        return this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : Brushes.Gray;
    }
}
