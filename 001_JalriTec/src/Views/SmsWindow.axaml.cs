/*
 * Shows the SMS conversations of the connected phone session in an Avalonia window and lets the
 * user read, send and start messages. Thread summaries are loaded from the session newest first
 * and become list items tagged with their SmsThread. Selecting an item opens the thread, which
 * loads its messages as bubbles. Sending goes either to the open conversation's address or, in
 * new-message mode, to typed recipients, then reloads from the phone. Host change events turn
 * sending on or off and reload on reconnect, and a generation counter drops message loads that
 * have been overtaken by a newer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using JalriTec.Core;
using JalriTec.Theme;

namespace JalriTec.Views;

public class SmsWindow : Window
{
    private readonly AppHost _host;

    private readonly ListBox ThreadList;
    private readonly StackPanel MessageList;
    private readonly ScrollViewer MessageScroll;
    private readonly TextBlock ThreadTitle, ThreadsInfo, SendStatus;
    private readonly TextBox ToBox, ComposeBox;
    private readonly Button SendButton, CallButton;

    /// <summary>
    /// Replaced on each successful thread load with the session's list sorted by Date, newest
    /// first.
    /// </summary>
    private List<SmsThread> _threads = new();
    /// <summary>
    /// StartNew clears this and sets _composeNew, and OpenThreadAsync does the reverse, so
    /// SendAsync can pick its recipients from _composeNew.
    /// </summary>
    private SmsThread? _current;
    private bool _composeNew;
    /// <summary>
    /// Thread id asked for through SelectThread before it was in the list; LoadThreadsAsync selects
    /// it and clears it once a loaded thread matches.
    /// </summary>
    private long? _pendingSelect;
    /// <summary>
    /// Raised by each LoadMessagesAsync call; a call whose captured value no longer matches drops
    /// its result.
    /// </summary>
    private int _loadGen;
    /// <summary>
    /// Whether "sms" was available at the last check, so a reload happens only when it goes from
    /// unavailable to available.
    /// </summary>
    private bool _wasConnected;

    public SmsWindow() : this(AppHost.Current) { }

    public SmsWindow(AppHost host)
    {
        _host = host;
        // The XAML must be loaded before the FindRequired lookups below, or they throw.
        AvaloniaXamlLoader.Load(this);

        ThreadList = this.FindRequired<ListBox>("ThreadList");
        MessageList = this.FindRequired<StackPanel>("MessageList");
        MessageScroll = this.FindRequired<ScrollViewer>("MessageScroll");
        ThreadTitle = this.FindRequired<TextBlock>("ThreadTitle");
        ThreadsInfo = this.FindRequired<TextBlock>("ThreadsInfo");
        SendStatus = this.FindRequired<TextBlock>("SendStatus");
        ToBox = this.FindRequired<TextBox>("ToBox");
        ComposeBox = this.FindRequired<TextBox>("ComposeBox");
        SendButton = this.FindRequired<Button>("SendButton");
        CallButton = this.FindRequired<Button>("CallButton");

        CallButton.Click += async (_, _) =>
        {
            if (_current?.Address is { Length: > 0 } number)
                await _host.Calls.DialAsync(number);
        };
        this.FindRequired<Button>("NewButton").Click += (_, _) => StartNew();
        this.FindRequired<Button>("RefreshButton").Click += async (_, _) => await LoadThreadsAsync();
        // This also fires when SelectInList sets SelectedItem, so selecting from code opens the
        // thread too; a null selection does not match the pattern and opens nothing.
        ThreadList.SelectionChanged += async (_, _) =>
        {
            if (ThreadList.SelectedItem is ListBoxItem { Tag: SmsThread t })
                await OpenThreadAsync(t);
        };
        SendButton.Click += async (_, _) => await SendAsync();
        ComposeBox.KeyDown += async (_, e) =>
        {
            // Shift+Enter is left unhandled and goes to the text box; plain Enter is consumed and
            // sends.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                e.Handled = true;
                // SendAsync disables the button while a send is out, so a second Enter waits too.
                if (SendButton.IsEnabled) await SendAsync();
            }
        };

        // Detached again in OnClosed.
        _host.Changed += OnHostChanged;
        Opened += async (_, _) => await LoadThreadsAsync();
    }

    private void OnHostChanged()
    {
        var ok = _host.Session?.Has("sms") == true;
        SendButton.IsEnabled = ok;
        // Example: unavailable then available starts a load; available twice in a row does not.
        if (ok && !_wasConnected) _ = LoadThreadsAsync();
        if (!ok) ThreadsInfo.Text = "Handy nicht verbunden.";
        _wasConnected = ok;
    }

    public void SelectThread(long thread)
    {
        var match = _threads.FirstOrDefault(x => x.Thread == thread);
        // The thread is not loaded yet, so it is kept for the next LoadThreadsAsync to select.
        if (match is null) { _pendingSelect = thread; return; }
        SelectInList(match);
    }

    private void SelectInList(SmsThread t)
    {
        // Items are matched by thread id, not by reference, because each load builds new SmsThread
        // objects and new items.
        foreach (var item in ThreadList.Items.OfType<ListBoxItem>())
        {
            if (item.Tag is SmsThread x && x.Thread == t.Thread)
            {
                ThreadList.SelectedItem = item;
                return;
            }
        }
    }

    private async Task LoadThreadsAsync()
    {
        var session = _host.Session;
        if (session is null || !session.Has("sms"))
        {
            // No session means no phone; a session without "sms" means the phone has not allowed
            // SMS for this PC.
            ThreadsInfo.Text = session is null ? "Handy nicht verbunden." : "SMS ist am Handy für diesen PC nicht freigegeben.";
            _wasConnected = false;
            return;
        }
        _wasConnected = true;
        ThreadsInfo.Text = "Lade …";
        IReadOnlyList<SmsThread> list;
        try { list = await session.GetSmsThreadsAsync(100); }
        catch (SmsException ex) { ThreadsInfo.Text = ex.Message; return; }
        catch (Exception) { ThreadsInfo.Text = "Das Handy hat nicht geantwortet."; return; }

        // Up to 100 threads were requested; sorting here puts the newest conversation first.
        _threads = list.OrderByDescending(t => t.Date).ToList();
        // The open thread wins over a pending request; either is re-selected after the list is
        // rebuilt.
        var keepThread = _current?.Thread ?? _pendingSelect;
        ThreadList.Items.Clear();
        foreach (var t in _threads) ThreadList.Items.Add(ThreadItem(t));
        ThreadsInfo.Text = $"{_threads.Count} Unterhaltungen";

        if (keepThread is { } k)
        {
            var match = _threads.FirstOrDefault(x => x.Thread == k);
            // Re-selecting fires SelectionChanged, which reopens the thread and reloads its
            // messages.
            if (match is not null) { _pendingSelect = null; SelectInList(match); }
        }
    }

    private ListBoxItem ThreadItem(SmsThread t)
    {
        // The star column holds name and snippet, and the auto column holds the date and unread
        // badge on the right.
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Avalonia.Thickness(2, 4) };

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = t.Display, FontWeight = t.Unread > 0 ? FontWeight.SemiBold : FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        left.Children.Add(new TextBlock
        {
            Text = t.Snippet ?? "", Classes = { "dim" }, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        grid.Children.Add(left);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        right.Children.Add(new TextBlock { Text = FormatDate(t.Date), Classes = { "dim" }, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right });
        // The unread badge is added only when the count is above zero.
        if (t.Unread > 0)
        {
            right.Children.Add(new Border
            {
                Background = (IBrush)this.FindResource("Accent")!, CornerRadius = new Avalonia.CornerRadius(6, 2, 6, 2),
                Padding = new Avalonia.Thickness(6, 0), HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock { Text = t.Unread.ToString(), Foreground = (IBrush)this.FindResource("AccentInk")!, FontSize = 11, FontWeight = FontWeight.SemiBold },
            });
        }
        grid.Children.Add(right);
        Grid.SetColumn(right, 1);

        return new ListBoxItem { Content = grid, Tag = t };
    }

    private async Task OpenThreadAsync(SmsThread t)
    {
        _composeNew = false;
        _current = t;
        ToBox.IsVisible = false;
        // When the thread has a Name, the address is added after a separator.
        ThreadTitle.Text = t.Display + (string.IsNullOrEmpty(t.Name) ? "" : "  ·  " + t.Address);
        // Calling needs both the "calls" permission and a non-empty address.
        CallButton.IsVisible = _host.Session?.Has("calls") == true && !string.IsNullOrEmpty(t.Address);
        await LoadMessagesAsync();
    }

    private async Task LoadMessagesAsync()
    {
        var session = _host.Session;
        var thread = _current;
        if (session is null || thread is null) return;
        // Example: opening A takes gen 1 and opening B before A returns takes gen 2; A's reply
        // then sees 1 ≠ 2 and leaves B's messages alone.
        var gen = ++_loadGen;

        MessageList.Children.Clear();
        MessageList.Children.Add(new TextBlock { Text = "Lade …", Classes = { "dim" } });

        IReadOnlyList<SmsMessage> msgs;
        // Up to 200 messages of the thread are asked for.
        try { msgs = await session.GetSmsMessagesAsync(thread.Thread, 200); }
        catch (Exception ex)
        {
            if (gen != _loadGen) return;
            MessageList.Children.Clear();
            MessageList.Children.Add(new TextBlock { Text = ex is SmsException se ? se.Message : "Das Handy hat nicht geantwortet.", Classes = { "dim" } });
            return;
        }
        if (gen != _loadGen) return;
        MessageList.Children.Clear();

        foreach (var m in msgs)
            MessageList.Children.Add(Bubble(m.Body ?? "", m.Out, m.Date));

        // Posted at background priority so the scroll runs after the new bubbles are laid out.
        Dispatcher.UIThread.Post(() => MessageScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private Control Bubble(string text, bool outgoing, long date)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = FormatDate(date), Classes = { "dim" }, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right });

        // Outgoing bubbles sit on the right with accent brushes, incoming ones on the left with
        // panel brushes; the theme must define all four resources.
        return new ViseFrame
        {
            Radius = 12, Cut = 8, Padding = new Avalonia.Thickness(12, 8), MaxWidth = 460,
            HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = (IBrush)this.FindResource(outgoing ? "AccentFill" : "Panel2")!,
            BorderBrush = (IBrush)this.FindResource(outgoing ? "Accent" : "Line")!,
            Child = panel,
        };
    }

    private void StartNew()
    {
        _composeNew = true;
        _current = null;
        // Clearing the selection fires SelectionChanged with null, which opens nothing, so compose
        // mode stays.
        ThreadList.SelectedItem = null;
        ThreadTitle.Text = "Neue SMS";
        CallButton.IsVisible = false;
        ToBox.IsVisible = true;
        ToBox.Text = "";
        MessageList.Children.Clear();
        ToBox.Focus();
    }

    private async Task SendAsync()
    {
        var session = _host.Session;
        var body = (ComposeBox.Text ?? "").Trim();
        if (session is null || body.Length == 0) return;

        List<string> to;
        if (_composeNew)
        {
            // Recipients are split at commas and semicolons, trimmed, and empty parts dropped; "a,
            // ;b" gives ["a", "b"].
            to = (ToBox.Text ?? "").Split(new[] { ',', ';' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (to.Count == 0) { SendStatus.Text = "Bitte einen Empfänger eingeben."; return; }
        }
        else
        {
            if (_current?.Address is not { Length: > 0 } a)
            {
                SendStatus.Text = "Bitte eine Unterhaltung wählen oder „Neue SMS“.";
                return;
            }
            to = new List<string> { a };
        }

        // The button stays disabled while the phone answers and is enabled again on success and
        // failure.
        SendButton.IsEnabled = false;
        SendStatus.Text = "Sende …";
        // In an open conversation the bubble appears before the phone answers. On success the
        // reload rebuilds the list from the phone; on failure the bubble is taken out again.
        Control? pending = null;
        if (!_composeNew)
            MessageList.Children.Add(pending = Bubble(body, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // A send failure is reported through r.Ok and r.Error.
        var r = await session.SendSmsAsync(to, body);
        SendButton.IsEnabled = true;
        if (r.Ok)
        {
            ComposeBox.Text = "";
            SendStatus.Text = "Gesendet.";
            await LoadThreadsAsync();
            // After a new message, the thread whose address is one of the recipients is selected,
            // which opens it and ends compose mode; otherwise the open thread's messages are
            // reloaded.
            if (_composeNew && _threads.FirstOrDefault(t => to.Contains(t.Address ?? "")) is { } match)
                SelectInList(match);
            else if (_current is not null) await LoadMessagesAsync();
        }
        else
        {
            // Takes out the bubble shown before sending, so only messages the phone has remain.
            if (pending != null) MessageList.Children.Remove(pending);
            SendStatus.Text = "Nicht gesendet: " + (r.Error ?? "unbekannter Fehler");
        }
        Dispatcher.UIThread.Post(() => MessageScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    public void OnIncoming(SmsIncoming m)
    {
        // Any incoming message can change order, snippets and unread counts, so the thread list is
        // reloaded; messages reload only for the open thread.
        _ = LoadThreadsAsync();
        if (_current?.Thread == m.Thread) _ = LoadMessagesAsync();
    }

    private static string FormatDate(long ms)
    {
        // Zero or negative timestamps show no date.
        if (ms <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        var now = DateTimeOffset.Now;
        // Today shows only the time, earlier this year day, month and time, and older years day,
        // month and year.
        if (d.Date == now.Date) return d.ToString("HH:mm");
        if (d.Year == now.Year) return d.ToString("dd.MM. HH:mm");
        return d.ToString("dd.MM.yyyy");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Without this the host would keep calling into the closed window on every change.
        _host.Changed -= OnHostChanged;
        base.OnClosed(e);
    }

    private T FindRequired<T>(string name) where T : Control
    {
        // A missing control throws with its name as the message.
        return this.FindControl<T>(name) ?? throw new InvalidOperationException(name);
    }
}
