/*
 * Drives the program's notification, SMS and call features from end to end. The StandInPhone is
 * steered with Execute and checked through its log lines. dunst is controlled through dunstctl,
 * which counts what is shown, opens the context menu so the pick file chooses an entry, and reads
 * the history. The program's windows are operated and read on the UI thread through
 * HeadlessApp.Run. Each program test pairs a fresh phone, empties dunst and forgets the phone in
 * finally, so the serialized "App" tests do not inherit its notifications or session. The last
 * program test feeds signals straight into DBusNotifier, and JitterBufferRuleTests checks the
 * call-audio buffer on its own.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using JalriTec.Core;
using JalriTec.Platform.Linux;
using JalriTec.StandInPhone;
using JalriTec.Theme;
using JalriTec.Views;
using Xunit;

namespace JalriTec.Tests;

/// <summary>
/// J5, J6, J7 in the running program against a stand-in phone, dunst and pulseaudio (tests/run.sh brings
/// them up): the user acts on notifications through dunst's context menu and in the program's windows.
/// </summary>
[Collection("App")]
public class NotificationSmsAndCallTests
{
    /// <summary>
    /// The default wait for phone log lines in this file.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    static AppHost Host => HeadlessApp.Host;
    /// <summary>
    /// Raises the Click routed event directly instead of simulating pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static T C<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;
    /// <summary>
    /// Shows a window through the program and returns it; Single throws unless exactly one window
    /// of type W is open.
    /// </summary>
    static Task<W> Open<W>(Action show) where W : Window =>
        HeadlessApp.Run(() => { show(); return HeadlessApp.Life.Windows.OfType<W>().Single(); });

    /// <summary>
    /// Closing every dunst notification after pairing means the Shown counts later in a test start
    /// from zero.
    /// </summary>
    static async Task<StandInPhone.StandInPhone> PairAsync()
    {
        var phone = await HeadlessApp.PairPhoneAsync(Directory.CreateTempSubdirectory("jalritec-calls-phone").FullName);
        Dunst("close-all");
        return phone;
    }

    /// <summary>
    /// Forgets the phone by its base64 public key on the UI thread, then disposes it.
    /// </summary>
    static async Task ForgetAsync(StandInPhone.StandInPhone phone)
    {
        await HeadlessApp.Run(() => Host.Connection.Forget(Convert.ToBase64String(phone.PublicKey)));
        phone.Dispose();
    }

    /// <summary>
    /// Runs dunstctl and waits for it; stdout is read to the end before WaitForExit, so a full pipe
    /// cannot block the child.
    /// </summary>
    static string Dunst(params string[] args)
    {
        var psi = new ProcessStartInfo("dunstctl") { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    static int Shown => int.Parse(Dunst("count", "displayed"));

    /// <summary>App, title and text of the newest notification in dunst's history.</summary>
    static string[] LastClosed()
    {
        // dunstctl history returns JSON whose "data" holds the history list with the newest entry
        // first, and each field is an object with its text in "data".
        var n = JsonDocument.Parse(Dunst("history")).RootElement.GetProperty("data")[0][0];
        return new[] { "appname", "summary", "body" }.Select(k => n.GetProperty(k).GetProperty("data").GetString()!).ToArray();
    }

    /// <summary>Picks "LABEL (TITLE)" in dunst's context menu (hosts.sh's pick file) until <paramref name="done"/>.</summary>
    static async Task PickAsync(string entry, Func<Task<bool>> done)
    {
        // The pick file gets "#" plus the entry text, and the next context menu opens with that
        // entry.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("JALRITEC_HOSTS_DIR")!, "pick"), "#" + entry);
        // Each round opens dunst's context menu and then polls done every 50 ms for two seconds.
        // The menu is reopened until done holds; the ten-second deadline is checked only after a
        // full round.
        for (var end = DateTime.UtcNow.AddSeconds(10); ; )
        {
            Dunst("context");
            for (var next = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < next; await Task.Delay(50))
                if (await done()) return;
            if (DateTime.UtcNow > end) throw new TimeoutException(entry);
        }
    }

    static Task PickAsync(string entry, StandInPhone.StandInPhone phone, string logged)
    {
        // The log length is taken before the pick, so only lines the pick causes can end the wait.
        var from = phone.Lines.Count;
        return PickAsync(entry, () => Task.FromResult(phone.Lines.Skip(from).Any(l => l.Contains(logged))));
    }

    /// <summary>Types the answer into the ReplyWindow that a reply action opens, and sends it.</summary>
    static async Task ReplyAsync(string entry, string text)
    {
        // The pick counts as done once a ReplyWindow is open.
        await PickAsync(entry, () => HeadlessApp.Run(() => HeadlessApp.Life.Windows.OfType<ReplyWindow>().Any()));
        await HeadlessApp.Run(() =>
        {
            var w = HeadlessApp.Life.Windows.OfType<ReplyWindow>().Single();
            w.GetLogicalDescendants().OfType<TextBox>().Single().Text = text;
            // Single throws unless the window has exactly one "Senden" button, which is then
            // clicked.
            Click(w.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Senden"));
        });
    }

    [Fact]
    public async Task J5_PhoneNotificationActsRepliesAndDismissesBothWays()
    {
        var phone = await PairAsync();
        var main = Host.MainWindow!;
        try
        {
            // Posts k1 with one plain action (index 0) and one reply action (index 1).
            phone.Execute("notify k1 Chat \"Anna Berg\" Kommst du heute? act=Gelesen reply=Antworten");
            await PickAsync("Gelesen (Anna Berg)", phone, "notification k1: action 0 (Gelesen)");
            await ReplyAsync("Antworten (Anna Berg)", "Ja, um acht");
            await phone.WaitForAsync("notification k1: action 1 (Antworten) reply \"Ja, um acht\"", Wait);
            // Closing everything in dunst must reach the phone as a dismissal made on the PC.
            Dunst("close-all");
            await phone.WaitForAsync("notification k1 dismissed on the PC", Wait);
            Assert.Equal(["Chat", "Anna Berg", "Kommst du heute?"], LastClosed());

            // Switched off, k2 is not shown; switched on, k3 is, and removing it on the phone closes it.
            await HeadlessApp.Run(() => main.NotifySwitch.IsChecked = false);
            phone.Execute("notify k2 Chat Bob Aus act=Gelesen");
            // The battery status is sent after k2 and awaited, so k2 has been handled while the
            // switch was still off before the switch goes back on.
            phone.Execute("status battery=55");
            await HeadlessApp.Until(() => Host.Session!.Status!.Battery == 55);
            await HeadlessApp.Run(() => main.NotifySwitch.IsChecked = true);
            phone.Execute("notify k3 Chat Bob An act=Gelesen");
            await PickAsync("Gelesen (Bob)", phone, "notification k3: action 0 (Gelesen)");
            // Only k3 is on screen, because k2 arrived while notifications were off.
            Assert.Equal(1, Shown);
            phone.Execute("dismiss k3");
            // Removing k3 on the phone must close it in dunst.
            await PhoneFixture.Until(() => Shown == 0);
        }
        finally
        {
            // Turns notifications back on even when the test failed partway, because the program
            // is shared.
            await HeadlessApp.Run(() => main.NotifySwitch.IsChecked = true);
            await ForgetAsync(phone);
        }
    }

    [Fact]
    public async Task J6_SmsWindowListsAndSendsAndAnIncomingSmsOpensAndReplies()
    {
        var phone = await PairAsync();
        var w = await Open<SmsWindow>(() => Host.ShowSms());
        try
        {
            // The phone starts with two threads, and the first of them holds three messages.
            await HeadlessApp.Until(() => C<ListBox>(w, "ThreadList").Items.Count == 2);
            await HeadlessApp.Run(() => C<ListBox>(w, "ThreadList").SelectedIndex = 0);
            await HeadlessApp.Until(() => C<StackPanel>(w, "MessageList").Children.Count == 3);

            // Starts a new conversation and sends without a recipient, which the window refuses
            // with a status text.
            await HeadlessApp.Run(() => { Click(C<Button>(w, "NewButton")); C<TextBox>(w, "ComposeBox").Text = "Hallo neu"; Click(C<Button>(w, "SendButton")); });
            Assert.Equal("Bitte einen Empfänger eingeben.", await HeadlessApp.Run(() => C<TextBlock>(w, "SendStatus").Text));
            await HeadlessApp.Run(() => { C<TextBox>(w, "ToBox").Text = "+491701234567"; Click(C<Button>(w, "SendButton")); });
            await phone.WaitForAsync("SMS sent to +491701234567: \"Hallo neu\"", Wait);
            // Sending to a new number opens it as the current thread with one message, and the
            // list grows to three threads.
            await HeadlessApp.Until(() => C<TextBlock>(w, "ThreadTitle").Text == "+491701234567" &&
                                          C<StackPanel>(w, "MessageList").Children.Count == 1 && C<ListBox>(w, "ThreadList").Items.Count == 3);
            // Enter twice while the first send is still out sends the message once.
            await HeadlessApp.Run(() =>
            {
                // Both Enter presses are raised in one UI-thread call, so the second comes while
                // the first send is still out.
                var box = C<TextBox>(w, "ComposeBox");
                box.Text = "Nur einmal";
                for (var i = 0; i < 2; i++) box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            });
            await HeadlessApp.Until(() => C<TextBlock>(w, "SendStatus").Text == "Gesendet." && C<StackPanel>(w, "MessageList").Children.Count == 2);
            // Single proves the phone logged that text exactly once.
            Assert.Single(phone.Lines, l => l.Contains("SMS sent to +491701234567: \"Nur einmal\""));

            phone.Execute("sms +4915112345678 Wo bist du?");
            // The picked entry must open the thread whose title shows the contact name and the
            // number.
            await PickAsync("Unterhaltung öffnen (Anna Berger)",
                () => HeadlessApp.Run(() => C<TextBlock>(w, "ThreadTitle").Text == "Anna Berger  ·  +4915112345678"));
            await ReplyAsync("Antworten (Anna Berger)", "Im Zug");
            await phone.WaitForAsync("SMS sent to +4915112345678: \"Im Zug\"", Wait);
        }
        finally
        {
            // Closes the SMS window on the UI thread even after a failure, so the next Open finds
            // only its own window.
            await HeadlessApp.Run(w.Close);
            await ForgetAsync(phone);
        }
    }

    [Fact]
    public async Task J7_CallsWindowDialsAndControlsACallAndIncomingCallsRingAndAreMissed()
    {
        var phone = await PairAsync();
        var w = await Open<CallWindow>(() => Host.ShowCalls());
        // An empty state text is treated as "", so StartsWith checks below never meet null.
        string State() => C<TextBlock>(w, "CallStateText").Text ?? "";
        // Reads the icon name of the first ViseIcon in each log row, newest row first.
        string?[] LogIcons() => C<ListBox>(w, "LogList").Items.Cast<ListBoxItem>()
            .Select(i => ((Grid)i.Content!).Children.OfType<ViseIcon>().First().Icon).ToArray();
        try
        {
            // The phone starts with three call-log entries.
            await HeadlessApp.Until(() => C<ListBox>(w, "LogList").Items.Count == 3);
            await HeadlessApp.Run(() => C<TextBox>(w, "NumberBox").Text = "Ben");
            // Typing a name fragment shows the contact list with two matches; the second one is
            // picked.
            await HeadlessApp.Until(() => C<ListBox>(w, "ContactList") is { IsVisible: true, Items.Count: 2 });
            await HeadlessApp.Run(() => C<ListBox>(w, "ContactList").SelectedIndex = 1);
            // A search for the picked number would bring the list back after 300 ms.
            await Task.Delay(800);
            // The list must still be hidden after the 800 ms wait, so picking a number does not
            // start a search that reopens it.
            Assert.False(await HeadlessApp.Run(() => C<ListBox>(w, "ContactList").IsVisible));
            await HeadlessApp.Run(() => Click(C<Button>(w, "DialButton")));
            await phone.WaitForAsync("\"cmd\":\"dial\",\"number\":\"+4917698765432\"", Wait);
            await HeadlessApp.Until(() => State() == "WÄHLT …");
            // The time is taken just before the phone answers, so Since must not be older than
            // this.
            var answered = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            phone.Execute("answer");
            await HeadlessApp.Until(() => State().StartsWith("IM GESPRÄCH"));
            // The call time counts from the answer, not from the dial.
            Assert.True(await HeadlessApp.Run(() => Host.Calls.Calls.Single().Since) >= answered);

            // Audio on the PC: the phone's frames play, the microphone's frames reach the phone.
            await HeadlessApp.Run(() => Click(C<Button>(w, "AudioButton")));
            // The phone logs once it has received 50 microphone frames from the PC.
            await phone.WaitForAsync("call audio up: 50 frames", Wait);
            // More than 25 frames have come down from the phone, and playback is running.
            await HeadlessApp.Until(() => Host.Calls.FramesDown > 25 && Host.Calls.AudioRunning);
            // Keypad child 4 is the "5" key, which the phone must log as DTMF 5.
            await HeadlessApp.Run(() => { C<ToggleButton>(w, "MuteButton").IsChecked = true; Click((Button)C<UniformGrid>(w, "Keypad").Children[4]); });
            await phone.WaitForAsync("DTMF 5", Wait);
            await HeadlessApp.Until(() => Host.Calls.Calls.Single().Muted);
            await HeadlessApp.Run(() => C<ToggleButton>(w, "HoldButton").IsChecked = true);
            // Holding the call changes the state text and closes the PC microphone.
            await HeadlessApp.Until(() => State().StartsWith("GEHALTEN") && !Host.Calls.MicOpen);
            await HeadlessApp.Run(() => Click(C<Button>(w, "AudioButton")));
            // A second click on the audio button stops PC audio, and the button text goes back.
            await HeadlessApp.Until(() => !Host.Calls.AudioRunning && (string)C<Button>(w, "AudioButton").Content! == "Ton an den PC");
            await HeadlessApp.Run(() => Click(C<Button>(w, "HangupButton")));
            await phone.WaitForAsync("call c1 ended (out)", Wait);
            // After hang-up, the active-call panel is hidden.
            await HeadlessApp.Until(() => !C<ViseFrame>(w, "ActivePanel").IsVisible);

            // Incoming: a window and a notification; answered on the PC, hung up on the phone.
            phone.Execute("ring +4930123456");
            // The "answer on PC" entry must make the phone log an answer for call c2 with audio on
            // the PC.
            await PickAsync("Annehmen (PC) (Eingehender Anruf: Ben Schulz)", phone, "\"cmd\":\"answer\",\"id\":\"c2\",\"audio\":\"pc\"");
            // Answering opens the PC microphone and closes the incoming-call window.
            await HeadlessApp.Until(() => Host.Calls.MicOpen && !HeadlessApp.Life.Windows.OfType<IncomingCallWindow>().Any());
            phone.Execute("hangup");
            await HeadlessApp.Until(() => !Host.Calls.AudioRunning && !C<ViseFrame>(w, "ActivePanel").IsVisible);

            // A missed call also opens an IncomingCallWindow, and its call-back entry must dial
            // that number.
            phone.Execute("missed +49891234567");
            await HeadlessApp.Until(() => HeadlessApp.Life.Windows.OfType<IncomingCallWindow>().Any());
            await PickAsync("Zurückrufen (Verpasster Anruf)", phone, "\"cmd\":\"dial\",\"number\":\"+49891234567\"");
            phone.Execute("hangup");
            phone.Execute("ring +4915112345678");
            await HeadlessApp.Until(() => HeadlessApp.Life.Windows.OfType<IncomingCallWindow>().Any());
            // The last button of the incoming-call window is the one that makes the phone log the
            // call as rejected.
            await HeadlessApp.Run(() => Click(HeadlessApp.Life.Windows.OfType<IncomingCallWindow>().Single()
                .GetLogicalDescendants().OfType<Button>().Last()));
            await phone.WaitForAsync("ended (rejected)", Wait);
            // Newest first: the rejected call, the call back, the missed, the answered, the dialled one.
            await HeadlessApp.Run(() => Click(C<Button>(w, "RefreshButton")));
            // The log must be refreshed before the five newest icons are compared.
            await HeadlessApp.Until(() => LogIcons().Take(5).SequenceEqual(["call-in", "call-out", "close", "call-in", "call-out"]));
        }
        finally
        {
            await HeadlessApp.Run(w.Close);
            await ForgetAsync(phone);
        }
    }

    [Fact]
    public async Task NotificationActionKeysReachThePhoneAsTheirActions()
    {
        var phone = await PairAsync();
        try
        {
            // A silent note is kept without a ping, so its actions can be played in directly.
            phone.Execute("notify k7 Chat Anna Hallo act=Gelesen act=Stumm reply=Antworten silent");
            phone.Execute("status battery=56");
            await HeadlessApp.Until(() => Host.Session!.Status!.Battery == 56);
            // The program's notifier is used directly here, so its DBus signal handling can be fed
            // by hand.
            var n = (DBusNotifier)Host.Platform.Notifier;
            // Remember links dunst ids to phone keys: k8 has no reply action, and k7's reply is
            // action index 2.
            n.Remember("n:k8", 70002, null);
            n.Remember("n:k7", 70001, "reply:2");
            // Only phone lines after this point count for the assertion below.
            var from = phone.Lines.Count;
            n.OnSignal("ActionInvoked", 70002, "act:0");     // a note the phone never posted
            n.OnSignal("ActionInvoked", 70001, "default");   // a click on the note itself
            // "act:x" has no index, so nothing is sent; of the four action signals, only "act:1"
            // must reach the phone.
            n.OnSignal("ActionInvoked", 70001, "act:x");
            n.OnSignal("ActionInvoked", 70001, "act:1");
            n.OnSignal("NotificationReplied", 70001, "Gleich");
            await phone.WaitForAsync("notification k7: action 2 (Antworten) reply \"Gleich\"", Wait, from);
            // The two lines must be the only notification lines and come in this order, which
            // proves the other three signals sent nothing.
            Assert.Equal(["notification k7: action 1 (Stumm)", "notification k7: action 2 (Antworten) reply \"Gleich\""],
                phone.Lines.Skip(from).Where(l => l.Contains("notification k")).Select(l => l[l.IndexOf("notification k")..]));
        }
        finally { await ForgetAsync(phone); }
    }
}

/// <summary>The jitter buffer that call audio from the phone plays through.</summary>
public class JitterBufferRuleTests
{
    /// <summary>
    /// Builds a frame of 16-bit little-endian samples, each set to v; the default length is 640
    /// bytes.
    /// </summary>
    static byte[] Frame(short v, int length = 640)
    {
        var f = new byte[length];
        for (int i = 0; i + 1 < length; i += 2) { f[i] = (byte)v; f[i + 1] = (byte)(v >> 8); }
        return f;
    }

    /// <summary>
    /// Reads the frame's first 16-bit little-endian sample.
    /// </summary>
    static short Sample(byte[] f) => (short)(f[0] | f[1] << 8);

    [Fact]
    public void BuffersToTargetConcealsOneGapGrowsAfterAnUnderrunAndTrimsOverflow()
    {
        var j = new JitterBuffer();
        // Three frames stay below the target of four, so playback has not started yet.
        foreach (short v in new short[] { 1, 2, 3 }) j.Push(Frame(v));
        Assert.Equal(0, Sample(j.Pull()));                      // silence until Target (4) frames wait
        j.Push(Frame(-3, 10));                                   // a short frame is padded to 640 bytes
        Assert.Equal(new short[] { 1, 2, 3, -3 }, Enumerable.Range(0, 4).Select(_ => Sample(j.Pull())));
        Assert.Equal(-1, Sample(j.Pull()));                     // one gap: the last frame at half volume
        Assert.Equal(640, j.Pull().Count(b => b == 0));          // then silence while it buffers again
        // The single underrun raised the target from 4 to 5.
        Assert.Equal((1, 5), (j.Underruns, j.Target));

        // Ten pushes onto an empty buffer with a target of 5 drop frames 1 to 5, so the next pull
        // plays 6.
        for (short v = 1; v <= 10; v++) j.Push(Frame(v));
        Assert.Equal((5, 5), (j.Dropped, j.Depth));             // overflow drops the oldest down to Target
        Assert.Equal(6, Sample(j.Pull()));
        // The pull above plus 499 more makes 500 good pulls, which is enough to lower the target.
        for (int i = 0; i < 499; i++) { j.Push(Frame(1)); j.Pull(); }
        Assert.Equal(4, j.Target);                               // 500 good pulls shrink the target again
        // Reset empties the buffer but keeps the target it had reached, 4.
        j.Reset();
        Assert.Equal((0, 4), (j.Depth, j.Target));
    }
}
