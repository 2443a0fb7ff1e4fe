/*
 * Sets up the desktop application: it loads the markup, then at framework startup installs a flat,
 * zero-radius dark palette and font families as application resources that controls look up by
 * key. Under a classic desktop lifetime it also adds a UI-thread crash handler, creates the main
 * window and builds the tray icon. Every tray item and handler routes to the shared _host object,
 * which is disposed when the main window closes. The tray menu's nested calls submenu is rebuilt
 * each time the menu opens.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using JalriTec.Core;

namespace JalriTec;

public partial class App : Application
{
    public override void Initialize()
    {
        // Runs before OnFrameworkInitializationCompleted, so the indexer assignments there replace
        // any same-key entries set in the markup's application resources.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // hand crafted sharp look: zero rounding on every control
        Resources["ControlCornerRadius"] = new CornerRadius(0);
        Resources["OverlayCornerRadius"] = new CornerRadius(0);

        // Opaque colours are written as alpha 255 plus hex RGB channels.
        Resources["Bg"]       = new SolidColorBrush(Color.FromArgb(255, 0x11, 0x0F, 0x19));
        Resources["Panel"]    = new SolidColorBrush(Color.FromArgb(255, 0x1B, 0x18, 0x27));
        Resources["Panel2"]   = new SolidColorBrush(Color.FromArgb(255, 0x25, 0x21, 0x36));
        Resources["Surface3"] = new SolidColorBrush(Color.FromArgb(255, 0x2E, 0x29, 0x42));
        Resources["Field"]    = new SolidColorBrush(Color.FromArgb(255, 0x14, 0x12, 0x1D));
        Resources["Outline"]  = new SolidColorBrush(Color.FromArgb(255, 0x3A, 0x34, 0x50));
        Resources["Line"]     = new SolidColorBrush(Color.FromArgb(255, 0x2C, 0x28, 0x3D));
        Resources["OutlineHover"] = new SolidColorBrush(Color.FromArgb(255, 0x59, 0x52, 0x6F));
        Resources["Faint"]    = new SolidColorBrush(Color.FromArgb(255, 0x7C, 0x75, 0x93));
        Resources["Accent"]   = new SolidColorBrush(Color.FromArgb(255, 0x5C, 0xE1, 0xE6));
        Resources["Selection"]      = new SolidColorBrush(Color.FromArgb(255, 0x2C, 0x35, 0x46));
        Resources["SelectionFocus"] = new SolidColorBrush(Color.FromArgb(255, 0x2C, 0x35, 0x46));
        Resources["SelectionHover"] = new SolidColorBrush(Color.FromArgb(255, 0x31, 0x41, 0x53));
        Resources["AccentHover"] = new SolidColorBrush(Color.FromArgb(255, 0x80, 0xE3, 0xE9));
        Resources["AccentPress"] = new SolidColorBrush(Color.FromArgb(255, 0x4A, 0xB7, 0xBC));
        Resources["AccentDim"]   = new SolidColorBrush(Color.FromArgb(255, 0x33, 0x6E, 0x75));
        Resources["AccentInk"]   = new SolidColorBrush(Color.FromArgb(255, 0x0E, 0x0C, 0x16));
        Resources["Accent2"]     = new SolidColorBrush(Color.FromArgb(255, 0xB9, 0xA2, 0xFF));
        Resources["Accent3"]     = new SolidColorBrush(Color.FromArgb(255, 0xF0, 0xA4, 0x6C));
        Resources["Text"]   = new SolidColorBrush(Color.FromArgb(255, 0xEE, 0xEA, 0xF6));
        Resources["Mute"]   = new SolidColorBrush(Color.FromArgb(255, 0xB3, 0xAC, 0xC6));
        Resources["Dim"]    = new SolidColorBrush(Color.FromArgb(255, 0x8F, 0x89, 0x9F));
        Resources["DangerBrush"] = new SolidColorBrush(Color.FromArgb(255, 0xF2, 0xA3, 0xA3));
        Resources["DangerLine"]  = new SolidColorBrush(Color.FromArgb(255, 0x3C, 0x31, 0x41));
        Resources["DangerBg"]    = new SolidColorBrush(Color.FromArgb(255, 0x2A, 0x1D, 0x24));
        Resources["OkBrush"]     = new SolidColorBrush(Color.FromArgb(255, 0x9F, 0xD8, 0xA6));
        Resources["OkBg"]        = new SolidColorBrush(Color.FromArgb(255, 0x30, 0x34, 0x3A));
        Resources["WarnBrush"]   = new SolidColorBrush(Color.FromArgb(255, 0xEB, 0xC4, 0x6B));
        Resources["WarnBg"]      = new SolidColorBrush(Color.FromArgb(255, 0x38, 0x31, 0x29));
        // Scrim reuses the Bg RGB at alpha 0xCC (204 of 255, about 80%), so content behind it
        // still shows faintly.
        Resources["Scrim"]       = new SolidColorBrush(Color.FromArgb(0xCC, 0x11, 0x0F, 0x19));
        // A null base URI with a comma-separated list lets the font system fall back through the
        // names in order, ending at the generic monospace family.
        Resources["Mono"]    = new FontFamily(null!, "JetBrains Mono, Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");
        // The part after # picks the family name inside the embedded font assets.
        Resources["Display"] = new FontFamily("avares://JalriTec/Assets/Fonts#Space Grotesk");

        // Window, tray and crash handling only apply under a classic desktop lifetime; other
        // lifetimes only get the resources.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // a huge UI crash shouldn't strand the session on the phone forever
            Dispatcher.UIThread.UnhandledException += (_, _) =>
            {
                // Each cleanup step has its own empty catch, so a failing kick still lets the
                // windows be hidden. The handler does not mark the exception handled.
                try { _host.Connection.Kick(clearWhitelist: true); } catch { }
                try { _host.HideFileDock(); _host.HideMirrorWindow(); } catch { }
            };

            desktop.MainWindow = new MainWindow();
            // Disposing _host on Closing ties its lifetime to the main window.
            desktop.MainWindow.Closing += (_, _) => _host.Dispose();

            BuildTray();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void BuildTray()
    {
        // recent live calls from the phone
        NativeMenu? callsMenu = null;
        // Declared as null first so the lambda can refer to itself when it re-posts onto the UI
        // thread.
        System.Action<object?> refreshCalls = null!;
        refreshCalls = _ =>
        {
            // Menu items are changed only on the UI thread; a call from any other thread is posted
            // and rerun there.
            if (Dispatcher.UIThread.CheckAccess())
            {
                // Guards a call made before the submenu has been created.
                if (callsMenu == null) return;
                callsMenu.Items.Clear();
                // Takes up to five calls marked Live, in the order CallLog.Calls yields them; a
                // null log gives an empty list, which shows the disabled placeholder instead.
                var liveCalls = _host.CallLog != null
                    ? _host.CallLog.Calls.Where(c => c.Live).Take(5).ToList()
                    : new System.Collections.Generic.List<CallInfo>();
                if (liveCalls.Count == 0)
                {
                    callsMenu.Add(new NativeMenuItem(CompatStrings.G("noCalls")) { IsEnabled = false });
                }
                else
                {
                    foreach (var c in liveCalls)
                    {
                        // Captures the id value at build time so each item opens its own call.
                        var id = c.Id;
                        var item = new NativeMenuItem($"{c.DisplayName}   {c.Number}");
                        item.Click += (_, _) => _host.ShowCalls(id);
                        callsMenu.Add(item);
                    }
                }
            }
            else
            {
                Dispatcher.UIThread.Post(() => refreshCalls(null));
            }
        };

        var menu = new NativeMenu();
        // Rebuilt on each opening so the submenu reflects the current call log.
        menu.Opening += (_, _) => refreshCalls(null);
        // Helper that creates an item, wires its click and appends it to the top-level menu.
        System.Func<string, System.Action, NativeMenuItem> add = (header, click) =>
        {
            var item = new NativeMenuItem(header);
            item.Click += (_, _) => click();
            menu.Add(item);
            return item;
        };
        add(CompatStrings.G("bannerTitle", "Handoff"), () => _host.ShowMain());
        add(CompatStrings.G("mNavMirror", "Phone screen"), () => _host.ShowMirror());
        add(CompatStrings.G("mNavMessages", "Messages"), () => _host.ShowSms());
        add(CompatStrings.G("mNavCalls", "Calls"), () => _host.ShowCalls());
        callsMenu = new NativeMenu();
        menu.Add(new NativeMenuItem(CompatStrings.G("mCalls", "Calls")) { Menu = callsMenu });
        // Fills the submenu once at build time so it is not empty before the first opening.
        refreshCalls(null);
        // Brings the main window forward before the file picker, which receives _host.MainWindow;
        // the returned task is discarded.
        add(CompatStrings.G("mSendFile", "Send file"), () => { _host.ShowMain(); _ = _host.PickAndSendFilesAsync(_host.MainWindow); });
        add(CompatStrings.G("opOpenJalriTec", "Open on phone"), () => _ = _host.ShowOpenOnPhoneAsync());
        // Does nothing while LastPhoneLink is null.
        add(CompatStrings.G("mLastLink", "Open last link"), () => { var link = _host.LastPhoneLink; if (link != null) _host.Platform.OpenUrl(link.Url); });
        add(CompatStrings.G("mHotspot", "Hotspot / Ethernet connect"), () => _ = _host.ToggleHotspotAsync());
        add(CompatStrings.G("mWebcam", "Use phone camera as webcam"), () =>
        {
            // Works as a toggle: stops an active webcam, otherwise opens the webcam view.
            if (_host.Webcam.Active) _host.Webcam.Stop(); else _host.ShowWebcam();
        });
        add(CompatStrings.G("mKick", "Disconnect / Kick phone"), () =>
        {
            // With a Session present the connection is only paused; with none it is kicked with
            // clearWhitelist set.
            if (_host.Session != null) _host.Connection.Pause(); else _host.Connection.Kick(clearWhitelist: true);
        });
        add(CompatStrings.G("mQuit", "Quit"), () =>
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime) lifetime.Shutdown();
        });

        var icon = new TrayIcon
        {
            ToolTipText = CompatStrings.G("bannerTitle", "Handoff"),
            Menu = menu,
        };
        // A missing or unreadable tray.png leaves the icon without an image instead of failing
        // startup.
        try
        {
            var uri = new System.Uri("avares://JalriTec/Assets/tray.png");
            using var s = Avalonia.Platform.AssetLoader.Open(uri);
            icon.Icon = new WindowIcon(s);
        }
        catch { }
        // Clicking the icon itself shows the main window, separate from the menu.
        icon.Clicked += (_, _) => _host.ShowMain();
        var area = new TrayIcons();
        area.Add(icon);
        // Registers the single-icon collection on this application.
        TrayIcon.SetIcons(this, area);
    }
}
