/*
 * Runs a phone-call window over a CallManager and the AppHost session. The user types or picks a
 * number and dials, then controls the live call with hang-up, mute, hold, audio routing and DTMF
 * tones. Every Changed event from the manager or host goes through Refresh, which redraws the
 * capability text and the active-call panel. A one-second timer only updates the elapsed time.
 * Typing in the number box starts a debounced contact search whose results prefill the box, and
 * the call log is fetched once a session can call and reloaded on demand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using JalriTec.Core;
using JalriTec.Theme;

namespace JalriTec.Views;

/// <summary>
/// Phone calls from the PC – dial any number, follow the call, hold/mute/hang up and
/// decide where the call audio lives: on this PC or on the phone.
/// </summary>
public class CallWindow : Window
{
    private readonly AppHost _host;
    private readonly CallManager _calls;

    private readonly TextBox NumberBox;
    private readonly ListBox ContactList;
    private readonly ListBox LogList;
    private readonly UniformGrid Keypad;
    private readonly Button DialButton, AudioButton, HangupButton;
    private readonly ToggleButton MuteButton, HoldButton;
    private readonly ViseFrame ActivePanel;
    private readonly TextBlock CallStateText, CallName, CallNumber, AudioInfo, StatusText, CapsText;

    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Token source of the newest contact search; each new search or Prefill cancels it, so an
    /// older, slower result never replaces the list.
    /// </summary>
    private CancellationTokenSource? _search;
    private bool _updating;       // reflect state into the toggles without echoing commands back
    /// <summary>
    /// Set once a log fetch has begun, so Refresh asks for the log only the first time a calling
    /// session is seen; cleared on failure so a later Refresh retries.
    /// </summary>
    private bool _logLoaded;

    public CallWindow() : this(AppHost.Current, AppHost.Current.Calls) { }

    public CallWindow(AppHost host, CallManager calls)
    {
        _host = host;
        _calls = calls;
        // The markup is loaded first; the lookups below throw InvalidOperationException with the
        // name of any control the markup lacks.
        AvaloniaXamlLoader.Load(this);

        NumberBox = this.FindRequired<TextBox>("NumberBox");
        ContactList = this.FindRequired<ListBox>("ContactList");
        LogList = this.FindRequired<ListBox>("LogList");
        Keypad = this.FindRequired<UniformGrid>("Keypad");
        DialButton = this.FindRequired<Button>("DialButton");
        AudioButton = this.FindRequired<Button>("AudioButton");
        HangupButton = this.FindRequired<Button>("HangupButton");
        MuteButton = this.FindRequired<ToggleButton>("MuteButton");
        HoldButton = this.FindRequired<ToggleButton>("HoldButton");
        ActivePanel = this.FindRequired<ViseFrame>("ActivePanel");
        CallStateText = this.FindRequired<TextBlock>("CallStateText");
        CallName = this.FindRequired<TextBlock>("CallName");
        CallNumber = this.FindRequired<TextBlock>("CallNumber");
        AudioInfo = this.FindRequired<TextBlock>("AudioInfo");
        StatusText = this.FindRequired<TextBlock>("StatusText");
        CapsText = this.FindRequired<TextBlock>("CapsText");

        // --- Keypad ------------------------------------------------------------------------
        foreach (var (digit, sub) in new[]
        {
            ("1", ""), ("2", "ABC"), ("3", "DEF"),
            ("4", "GHI"), ("5", "JKL"), ("6", "MNO"),
            ("7", "PQRS"), ("8", "TUV"), ("9", "WXYZ"),
            ("*", ""), ("0", "+"), ("#", ""),
        })
        {
            // Twelve buttons in phone layout; the letter line is only a label, and only the first
            // character of the digit string is used as input.
            var btn = new Button
            {
                Classes = { "hud" },
                Margin = new Thickness(3),
                Padding = new Thickness(4, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = digit, FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = sub, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, Classes = { "dim" } },
                    },
                },
            };
            // Copied into a local on each pass so every click handler sends its own key.
            var key = digit[0];
            btn.Click += (_, _) => Key(key);
            Keypad.Children.Add(btn);
        }

        DialButton.Click += async (_, _) => await _calls.DialAsync(NumberBox.Text ?? "");
        NumberBox.KeyDown += async (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
                await _calls.DialAsync(NumberBox.Text ?? "");
        };
        // Not awaited: SearchAsync cancels the previous search itself, so fast typing leaves only
        // the last request running.
        NumberBox.TextChanged += (_, _) => SearchAsync(NumberBox.Text ?? "");
        ContactList.SelectionChanged += (_, _) =>
        {
            // Only rows built by SearchAsync carry the number as a string Tag; picking one copies
            // the number and hides the list.
            if (ContactList.SelectedItem is ListBoxItem item && item.Tag is string tag)
            {
                Prefill(tag);
            }
        };

        // Hang-up, hold and the audio switch act on the first live call and do nothing when there
        // is none.
        HangupButton.Click += async (_, _) => { if (Current is { } c) await _calls.HangupAsync(c.Id); };
        // _updating is true while Refresh writes IsChecked, so a state coming from the phone is
        // not sent back as a new mute or hold command.
        MuteButton.IsCheckedChanged += async (_, _) => { if (!_updating) await _calls.MuteAsync(MuteButton.IsChecked == true); };
        HoldButton.IsCheckedChanged += async (_, _) => { if (!_updating && Current is { } c) await _calls.HoldAsync(c.Id, HoldButton.IsChecked == true); };
        // Flips routing: a call with audio on the PC asks for the phone, and the other way round.
        AudioButton.Click += async (_, _) => { if (Current is { } c) await _calls.SwitchAudioAsync(!c.AudioOnPc); };

        this.FindRequired<Button>("RefreshButton").Click += async (_, _) => await LoadLogAsync();

        // Digits, * and # typed while a call is active go out as DTMF (for phone menus).
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            // Tunnel routing sees keystrokes before the controls do. Text typed into a TextBox is
            // left alone, so the number box still edits, and single dial characters become tones
            // only while the call is active.
            if (Current is { State: "active" } && e.Source is not TextBox
                && e.Text is { Length: 1 } s && "0123456789*#".Contains(s[0]))
            {
                _ = _calls.DtmfAsync(s[0]);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Both sources share one Refresh; they are detached in OnClosed so a closed window is no
        // longer updated.
        _calls.Changed += Refresh;
        _host.Changed += Refresh;

        // Ticks every second at background priority; RefreshDuration returns at once when no call
        // is live.
        _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RefreshDuration());
        _tick.Start();
        Opened += async (_, _) => { Refresh(); await LoadLogAsync(); };
    }

    /// <summary>
    /// The first call whose Live flag is set; every control on the active panel follows this one
    /// call.
    /// </summary>
    private CallInfo? Current => _calls.Calls.FirstOrDefault(c => c.Live);

    /// <summary>Fill the number box.</summary>
    public void Prefill(string number)
    {
        NumberBox.Text = number;
        // The new text starts a search for the number (TextChanged is raised later, posted); it is
        // dropped so the list stays hidden.
        Dispatcher.UIThread.Post(() => _search?.Cancel());
        ContactList.IsVisible = false;
    }

    // --- Keys ------------------------------------------------------------------------------

    private void Key(char digit)
    {
        // During an active call the key becomes a tone and is not added to the box; otherwise it
        // is appended and the caret moved to the end.
        if (Current is { State: "active" })
        {
            _ = _calls.DtmfAsync(digit);
            StatusText.Text = $"Tonwahl {digit}";
            return;
        }
        NumberBox.Text += digit;
        NumberBox.CaretIndex = NumberBox.Text.Length;
    }

    // --- Refresh ---------------------------------------------------------------------------

    private void Refresh()
    {
        var s = _host.Session;
        var canCall = _calls.CanCall;
        // Dialing is blocked while a call is live.
        DialButton.IsEnabled = canCall && Current is null;
        // Checked in order: no session, calling not allowed, audio rerouting not offered, then PC
        // audio possible.
        CapsText.Text = s is null ? "Handy nicht verbunden."
            : !canCall ? "Anrufe sind am Handy für diesen PC nicht freigegeben (oder ViseOS zu alt)."
            : !_calls.CanAudio ? "Gesprächston bleibt am Handy – die Umleitung auf den PC ist dort nicht verfügbar."
            : "Gesprächston über den PC möglich.";

        // Covers a session or call permission that arrives after the window opened.
        if (s is not null && canCall && !_logLoaded)
            _ = LoadLogAsync();

        var call = Current;
        ActivePanel.IsVisible = call is not null;
        // A tone message is cleared once the call ends; other status text stays.
        if (call is null && (StatusText.Text ?? "").StartsWith("Tonwahl"))
            StatusText.Text = "";
        if (call is null) return;

        _updating = true;
        CallName.Text = call.Display;
        // The number gets its own line only when the call has a name; otherwise the line is empty
        // and hidden.
        CallNumber.Text = string.IsNullOrEmpty(call.Name) ? "" : call.Number;
        CallNumber.IsVisible = (CallNumber.Text?.Length ?? 0) > 0;
        MuteButton.IsChecked = call.Muted;
        HoldButton.IsChecked = call.State == "holding";
        HoldButton.IsEnabled = call.State is "active" or "holding";
        AudioButton.Content = call.AudioOnPc ? "Ton aufs Handy" : "Ton an den PC";
        // Moving the audio back to the phone stays possible even when the manager reports no audio
        // support.
        AudioButton.IsEnabled = _calls.CanAudio || call.AudioOnPc;
        AudioInfo.Text = call.AudioOnPc
            ? (_calls.AudioNote.Length > 0 ? _calls.AudioNote : "Gesprächston am PC.")
            : "Gesprächston am Handy.";
        _updating = false;
        RefreshDuration();
    }

    private void RefreshDuration()
    {
        var call = Current;
        if (call is null) return;
        // Known states get fixed labels; any other state is shown upper-cased, and a null state as
        // empty.
        var state = call.State switch { "dialing" => "WÄHLT …", "holding" => "GEHALTEN", "active" => "IM GESPRÄCH", _ => (call.State ?? "").ToUpperInvariant() };
        // Since is read as Unix milliseconds, and time runs only for active or held calls with a
        // positive start. Example: 125 s gives TotalMinutes 2.08, shown as 02:05; 75 minutes show
        // as 75:00 because hours are not split off.
        TimeSpan elapsed = call.Since > 0 && call.State is "active" or "holding"
            ? DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(call.Since)
            : TimeSpan.Zero;
        // A start ahead of the local clock would give a negative span, so it is clamped to zero.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        CallStateText.Text = call.State is "active" or "holding"
            ? $"{state} · {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}"
            : state;
    }

    // --- Contacts --------------------------------------------------------------------------

    private async Task SearchAsync(string text)
    {
        _search?.Cancel();
        var cts = _search = new CancellationTokenSource();
        text = text.Trim();
        var s = _host.Session;
        // Queries under two characters are skipped, and dial-only text (digits, spaces, +, * and
        // #) under four is skipped too, so "12" hides the list while "0151" or "Al" searches.
        if (text.Length < 2 || (text.All(ch => char.IsDigit(ch) || ch is ' ' or '+' or '*' or '#') && text.Length < 4)
            || s is null || !_calls.CanCall)
        {
            ContactList.IsVisible = false;
            return;
        }
        // A 300 ms debounce: a keystroke within that time cancels this search before any request
        // goes out.
        try { await Task.Delay(300, cts.Token); } catch (OperationCanceledException) { return; }
        IReadOnlyList<Contact> found;
        // Up to eight contacts are requested; any failure ends the search silently and leaves the
        // list as it was.
        try { found = await s.GetContactsAsync(text, 8, cts.Token); }
        catch (Exception) { return; }
        // Checked again because cancellation can arrive just as the fetch completes.
        if (cts.IsCancellationRequested) return;

        ContactList.Items.Clear();
        foreach (var c in found)
        {
            // Each non-empty number of a contact gets its own row, tagged with the number for the
            // selection handler; a contact without a name shows the number as its title.
            foreach (var n in c.Numbers ?? [])
            {
                if (string.IsNullOrEmpty(n.Number)) continue;
                ContactList.Items.Add(new ListBoxItem
                {
                    Tag = n.Number,
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = c.Name ?? n.Number },
                            new TextBlock
                            {
                                Text = n.Number + (string.IsNullOrEmpty(n.Label) ? "" : "  ·  " + n.Label),
                                Classes = { "dim", "mono" }, FontSize = 11,
                            },
                        },
                    },
                });
            }
        }
        ContactList.IsVisible = ContactList.Items.Count > 0;
    }

    // --- Call log --------------------------------------------------------------------------

    private async Task LoadLogAsync()
    {
        var s = _host.Session;
        if (s is null || !_calls.CanCall) return;
        // Set before the await, so Refresh calls made during the fetch do not start another load.
        _logLoaded = true;
        IReadOnlyList<CallLogEntry> entries;
        try { entries = await s.GetCallLogAsync(50); }
        catch (Exception) { StatusText.Text = "Anrufliste: keine Antwort vom Handy."; _logLoaded = false; return; }

        LogList.Items.Clear();
        // Newest first, ordered by the Date value.
        foreach (var e in entries.OrderByDescending(x => x.Date))
            LogList.Items.Add(LogItem(e));
        if (entries.Count == 0) StatusText.Text = "Anrufliste ist leer.";
    }

    private ListBoxItem LogItem(CallLogEntry e)
    {
        // "missed" and "out" get their own icon and colour; any other type is drawn as incoming.
        var (icon, brush) = e.Type switch
        {
            "missed" => ("close", (IBrush)this.FindResource("Danger")!),
            "out" => ("call-out", (IBrush)this.FindResource("Accent")!),
            _ => ("call-in", (IBrush)this.FindResource("Ok")!),
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(2, 3) };
        grid.Children.Add(new ViseIcon { Icon = icon, Foreground = brush, Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        var who = new StackPanel();
        // Only missed calls colour the name line.
        who.Children.Add(new TextBlock { Text = e.Display, Foreground = e.Type == "missed" ? brush : (IBrush)this.FindResource("Text")! });
        var when = DateTimeOffset.FromUnixTimeMilliseconds(e.Date).ToLocalTime();
        // Calls from today show only the time; older ones add day and month.
        var whenText = when.Date == DateTimeOffset.Now.Date ? when.ToString("HH:mm") : when.ToString("dd.MM. HH:mm");
        // Duration is read as seconds: 125 gives 2:05, and zero or less adds nothing.
        var extra = e.Duration > 0 ? $"  ·  {e.Duration / 60}:{e.Duration % 60:00}" : "";
        // The number is repeated on the second line only for entries with a name.
        who.Children.Add(new TextBlock { Text = (string.IsNullOrEmpty(e.Name) ? "" : e.Number + "  ·  ") + whenText + extra, Classes = { "dim" }, FontSize = 11 });
        Grid.SetColumn(who, 1);
        grid.Children.Add(who);

        var back = new Button
        {
            Classes = { "hud", "small" },
            Content = new ViseIcon { Icon = "call", Width = 14, Height = 14 },
            Padding = new Thickness(9, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(back, "Zurückrufen");
        // The call-back button does nothing for an entry without a number.
        back.Click += async (_, _) => { if (!string.IsNullOrEmpty(e.Number)) await _calls.DialAsync(e.Number); };
        Grid.SetColumn(back, 2);
        grid.Children.Add(back);

        return new ListBoxItem { Content = grid };
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer and detaching both handlers ends all updates to the window.
        _tick.Stop();
        _calls.Changed -= Refresh;
        _host.Changed -= Refresh;
        base.OnClosed(e);
    }

    /// <summary>
    /// Fails at construction with the control's name when the markup lacks it, so a renamed element
    /// is caught at once.
    /// </summary>
    private T FindRequired<T>(string name) where T : Control
        => this.FindControl<T>(name) ?? throw new InvalidOperationException(name);
}
