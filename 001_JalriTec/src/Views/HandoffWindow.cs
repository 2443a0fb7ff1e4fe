/*
 * Two Avalonia windows built entirely in code. HandoffWindow takes a link that is typed or pasted,
 * normalizes it through HandoffUrl and passes it to a caller-supplied callback, then closes. A
 * static field keeps at most one HandoffWindow open at a time. IncomingCallWindow shows who is
 * calling and builds answer and reject buttons that call into CallManager. It offers answering on
 * the PC only when CallManager.CanAudio is true, and it disables itself while a button's task
 * runs.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalriTec.Core;
using JalriTec.Theme;

namespace JalriTec.Views;

/// <summary>
/// „Am Handy öffnen": Ein Link wird hier eingegeben oder eingefügt und zum Öffnen an das Handy geschickt.
/// </summary>
public sealed class HandoffWindow : Window
{
    /// <summary>Höchstens ein Fenster: ein erneuter Aufruf bringt das offene nach vorn und füllt den
    /// Link neu.</summary>
    private static HandoffWindow? _open;

    private readonly TextBox _box;
    private readonly TextBlock _hint;
    /// <summary>
    /// Receives the final URL. It runs only after a successful Send, just before the window closes.
    /// </summary>
    private readonly Action<string> _send;

    /// <summary>Öffnet das Feld; <paramref name="url"/> wird vorausgefüllt und markiert.</summary>
    public static void Open(string url, Action<string> send)
    {
        // When a window is already open, it is reused. An empty url keeps the text already typed.
        // The send callback from this call is not used; the callback the window was created with
        // stays in effect.
        if (_open is { } open)
        {
            open._box.Text = url.Length > 0 ? url : open._box.Text;
            open.Activate();
            return;
        }
        var win = new HandoffWindow(url, send);
        _open = win;
        // Resetting _open on close lets the next Open create a fresh window instead of activating
        // a closed one.
        win.Closed += (_, _) => _open = null;
        win.Show();
        win.Activate();
        // Focus and SelectAll come after Show so the prefilled link is selected and typing
        // replaces it.
        win._box.Focus();
        win._box.SelectAll();
    }

    private HandoffWindow(string url, Action<string> send)
    {
        _send = send;
        Title = "JalriTec – Am Handy öffnen";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // If the icon asset fails to load, the error is swallowed and the window opens without an
        // icon.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalriTec/Assets/logo.png"))); }
        catch { /* optional */ }

        _box = new TextBox
        {
            Text = url,
            FontFamily = (FontFamily)Application.Current!.FindResource("Mono")!,
            PlaceholderText = "https://…",
            AcceptsReturn = false,
        };
        _hint = new TextBlock
        {
            Classes = { "dim" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = "Das Handy öffnet den Link im Standardbrowser. Ist es gesperrt, wartet er dort als Benachrichtigung.",
        };
        // Enter is marked handled so the key goes no further, then it sends. Escape closes without
        // sending anything.
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Send(); }
            else if (e.Key == Key.Escape) Close();
        };

        var sendButton = new Button { Content = "Am Handy öffnen", Classes = { "hud", "filled" } };
        sendButton.Click += (_, _) => Send();
        var cancel = new Button { Content = "Abbrechen", Classes = { "hud" }, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18, 22, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "JALRITEC · LINK", Classes = { "label", "accent" } },
                new TextBlock { Text = "Am Handy öffnen", Classes = { "heading" } },
                _box,
                _hint,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, sendButton } },
            },
        };
    }

    private void Send()
    {
        var raw = (_box.Text ?? "").Trim();
        // Eingefügter Text kann mehr als die URL enthalten – dann die enthaltene URL herausziehen.
        var url = HandoffUrl.IsAllowed(raw) ? raw : HandoffUrl.Extract(raw);
        // Host ohne Schema (google.com) bekommt https.
        if (url is null && raw.Length > 0 && !raw.Contains("://") && HandoffUrl.IsAllowed("https://" + raw))
            url = "https://" + raw;
        // If no URL results, the hint turns into an error message. It is colored with the theme's
        // Danger brush for the current variant, or OrangeRed if that brush is missing. The window
        // stays open so the input can be corrected.
        if (url is null) { _hint.Text = "Bitte einen http- oder https-Link eingeben (z. B. https://beispiel.example)."; _hint.Foreground = this.TryFindResource("Danger", ActualThemeVariant, out var d) && d is IBrush b ? b : Brushes.OrangeRed; return; }
        // The callback runs before Close, so a throwing callback leaves the window open.
        _send(url);
        Close();
    }
}

/// <summary>Anruf-Fenster, in einen Rahmen gefasst: Annehmen am PC (nur wenn der PC das Gesprächsaudio
/// übernehmen kann), Annehmen am Handy und Ablehnen.</summary>
public sealed class IncomingCallWindow : Window
{
    private readonly TextBlock _name;
    private readonly TextBlock _number;

    public IncomingCallWindow(CallManager calls, CallInfo call)
    {
        Title = "Eingehender Anruf – JalriTec";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalriTec/Assets/logo.png"))); }
        catch { /* optional */ }

        _name = new TextBlock { Classes = { "title" }, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        _number = new TextBlock { Classes = { "dim", "mono" }, HorizontalAlignment = HorizontalAlignment.Center };
        // Update must run before the layout is built, because it fills the name and number blocks.
        Update(call);

        StackPanel panel = new()
        {
            Margin = new Thickness(24),
            Spacing = 10,
            Children =
            {
                // Anruf-Piktogramm auf dem Badge.
                new Panel
                {
                    Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4),
                    Children =
                    {
                        new ViseBadge { Fill = Res("AccentFill"), StrokeBrush = Res("Accent") },
                        new ViseIcon { Icon = "call", Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center, Foreground = Res("Accent") },
                    },
                },
                new TextBlock { Text = "EINGEHENDER ANRUF", Classes = { "label", "accent" }, HorizontalAlignment = HorizontalAlignment.Center },
                _name, _number,
            },
        };
        // CanAudio decides the layout. With audio, "Annehmen am PC" is the filled button and the
        // phone button is styled hud. Without audio, the PC button is left out, the phone button
        // is filled, and an explanatory note is added at the end.
        if (calls.CanAudio)
            panel.Children.Add(Action("call", "Annehmen am PC", "filled", () => calls.AnswerAsync(call.Id, true)));
        panel.Children.Add(Action("phone", "Annehmen am Handy", calls.CanAudio ? "hud" : "filled", () => calls.AnswerAsync(call.Id, false)));
        panel.Children.Add(Action("call-end", "Ablehnen", "danger", () => calls.RejectAsync(call.Id)));
        if (!calls.CanAudio)
            panel.Children.Add(new TextBlock
            {
                Text = "Der Gesprächston bleibt am Handy – die Umleitung auf den PC ist dort nicht verfügbar.",
                Classes = { "dim" }, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            });
        // The whole panel sits in a ViseFrame with an accent border of stroke width 2.
        Content = new ViseFrame { Radius = 0, Cut = 0, BorderBrush = Res("Accent"), Stroke = 2, Child = panel };
    }

    /// <summary>Pinsel aus den Anwendungsressourcen, sonst <c>null</c>.</summary>
    private static IBrush? Res(string key) => Application.Current?.FindResource(key) as IBrush;

    /// <summary>Belegt das Fenster mit einem neuen Anruf (wenn das Fenster wiederverwendet wird).</summary>
    public void Update(CallInfo call)
    {
        _name.Text = call.Display;
        // The number line is filled only when the call has a non-empty Name. Without a name, the
        // number line stays empty and only Display is shown.
        _number.Text = !string.IsNullOrEmpty(call.Name) ? call.Number ?? "" : "";
    }

    /// <summary>Knopf mit Piktogramm links und Schrift rechts; sperrt das Fenster, solange der Klick läuft.</summary>
    private Button Action(string icon, string text, string cls, Func<Task> click)
    {
        // Each action button holds the icon on the left and the text on the right. It stretches to
        // the full width of the window.
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new ViseIcon { Icon = icon, Width = 18, Height = 18 });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = panel, Classes = { "hud", cls }, HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 14, Padding = new Thickness(14, 12) };
        button.Click += async (_, _) =>
        {
            // IsEnabled here belongs to the window, so every button is blocked while one call is
            // in progress. This prevents answering and rejecting at the same time. The finally
            // block re-enables the window even if the task throws, but the exception itself is not
            // caught.
            IsEnabled = false;
            try { await click(); }
            finally { IsEnabled = true; }
        };
        return button;
    }
}
