using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using JalriTec.Core;
using JalriTec.StandInPhone;
using JalriTec.Views;
using Xunit;

namespace JalriTec.Tests;

/// <summary>
/// J11–J13 in the running program: clipboard text and images both ways, links both ways. The
/// notification actions and the opener are the hosts' (tests/run.sh): dunst and stubs/xdg-open.
/// </summary>
[Collection("App")]
public class ClipboardAndLinkTests
{
    static AppHost Host => HeadlessApp.Host;
    static MainWindow Main => Host.MainWindow!;
    static IClipboard Clipboard => Main.Clipboard!;
    static readonly TimeSpan Ticks = TimeSpan.FromSeconds(4);   // more than three clipboard polls
    /// <summary>
    /// Raises the click event directly, so the button's handler runs without any pointer input;
    /// callers wrap it in HeadlessApp.Run so it executes on the UI thread.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Each call pairs a new phone with its own fresh temporary data directory, so no phone state
    /// is shared between tests.
    /// </summary>
    static async Task<StandInPhone.StandInPhone> PairAsync()
    {
        // The session's start remembers what the clipboard holds; it is queued on the UI thread
        // before the phone's caps arrive, so it has run once the pairing sees them.
        return await HeadlessApp.PairPhoneAsync(Directory.CreateTempSubdirectory("jalritec-clipboard-phone").FullName);
    }

    static async Task ForgetAsync(StandInPhone.StandInPhone phone)
    {
        await HeadlessApp.Run(() => Host.Connection.Forget(Convert.ToBase64String(phone.PublicKey)));
        phone.Dispose();
    }

    /// <summary>Another program copies: the clipboard holds data this process did not put there.</summary>
    static Task CopyElsewhere(DataTransferItem item) => HeadlessApp.Run(async () =>
    {
        // Clears first so that afterwards the clipboard holds only the item set below.
        await Clipboard.ClearAsync();
        var data = new DataTransfer();
        data.Add(item);
        // Straight into the platform's clipboard, past the app's clipboard object (private API, so by reflection).
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var impl = locator.GetType().GetMethod("GetService", [typeof(Type)])!.Invoke(locator, [typeof(IClipboardImpl)]);
        await (Task)typeof(IClipboardImpl).GetMethod("SetDataAsync")!.Invoke(impl, [data])!;
    });

    /// <summary>
    /// Two awaits: Run returns a task for the lambda's result, and that result is itself the
    /// clipboard read task.
    /// </summary>
    static async Task<string?> ClipboardText() => await await HeadlessApp.Run(() => Clipboard.TryGetTextAsync());

    /// <summary>
    /// Polls done every 100 ms and throws TimeoutException once ten seconds have passed. done is
    /// checked before the deadline, so a condition that is already true returns at once.
    /// </summary>
    static async Task UntilAsync(Func<Task<bool>> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !await done(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Bedingung nicht erreicht.");
    }

    /// <summary>
    /// Builds a 40-byte image buffer with w and h each stored as a single byte in the header, so
    /// values above 255 wrap. tag goes in the last byte, which gives images of equal size different
    /// hashes; for example, Png(2, 2, 2) and Png(2, 2, 3) differ only there.
    /// </summary>
    static byte[] Png(int w, int h, byte tag)
    {
        var d = new byte[40];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, (byte)w, 0, 0, 0, (byte)h }.CopyTo(d, 0);
        d[^1] = tag;
        return d;
    }

    /// <summary>
    /// Stores the bytes under a raw platform format named ClipImageCodec.MimePng, which
    /// CopyElsewhere then hands to the platform clipboard unchanged.
    /// </summary>
    static DataTransferItem PngItem(byte[] png)
    {
        var item = new DataTransferItem();
        item.Set(DataFormat.CreateBytesPlatformFormat(ClipImageCodec.MimePng), png);
        return item;
    }

    [Fact]
    public async Task J11_TextGoesBothWaysWithoutEchoSkipsSecretsAndStopsWhenSwitchedOff()
    {
        var phone = await PairAsync();
        try
        {
            // PC to phone: a copy made outside the app must appear in the phone's clipboard.
            await CopyElsewhere(DataTransferItem.CreateText("vom PC 1"));
            await HeadlessApp.Until(() => phone.Clipboard == "vom PC 1");

            // Phone to PC. Once the PC clipboard shows the text, waiting Ticks gives the poller
            // several chances to send it back, and the assertion proves it was not echoed to the
            // phone.
            phone.Execute("copy vom Handy 2");
            await UntilAsync(async () => await ClipboardText() == "vom Handy 2");
            await Task.Delay(Ticks);
            Assert.DoesNotContain(phone.Lines, l => l.Contains("clipboard text from PC: \"vom Handy 2\""));

            // A password manager marks its copy as secret: it stays on the PC.
            var secret = DataTransferItem.CreateText("geheim 3");
            secret.Set(DataFormat.CreateBytesPlatformFormat("x-kde-passwordManagerHint"), "secret"u8.ToArray());
            // The extra marker format alone makes the item sensitive, as the rule tests below show
            // for the same format name.
            await CopyElsewhere(secret);
            await Task.Delay(Ticks);
            // The phone still holds the previous text, so the secret was not forwarded.
            Assert.Equal("vom Handy 2", phone.Clipboard);

            // With sync switched off, neither direction is forwarded: the PC keeps its own copy
            // and the phone keeps its own.
            await HeadlessApp.Run(() => Main.ClipboardSwitch.IsChecked = false);
            phone.Execute("copy aus 4");
            await CopyElsewhere(DataTransferItem.CreateText("aus 5"));
            await Task.Delay(Ticks);
            Assert.Equal("aus 5", await ClipboardText());
            Assert.Equal("aus 4", phone.Clipboard);
            Assert.DoesNotContain(phone.Lines, l => l.Contains("clipboard text from PC: \"aus 5\""));
        }
        finally
        {
            // Turns sync back on even after a failure, because all tests in the App collection
            // share the same running app.
            await HeadlessApp.Run(() => Main.ClipboardSwitch.IsChecked = true);
            await ForgetAsync(phone);
        }
    }

    [Fact]
    public async Task J12_ImagesGoBothWaysStopWhenSwitchedOffAndTooLargeIsRefused()
    {
        var phone = await PairAsync();
        try
        {
            var png = Png(4, 3, 1);
            await CopyElsewhere(PngItem(png));
            // The phone logs each received image with its MIME type, byte count, size and hash;
            // the expected text is built from the same buffer and ClipImage.HashOf.
            var line = await phone.WaitForAsync("clip image from PC", TimeSpan.FromSeconds(10));
            Assert.Contains($"image/png {png.Length} B 4x3 hash={ClipImage.HashOf(png)}", line);

            var file = Path.Combine(HeadlessApp.Dir, "phone-clip.png");
            File.WriteAllBytes(file, Png(2, 2, 2));
            phone.Execute("copyimg " + file);
            // Phone to PC: the activity text confirms arrival, and after that the PC clipboard
            // must yield a bitmap.
            await HeadlessApp.Until(() => Host.Activity.StartsWith("Bild vom Handy in der Zwischenablage"));
            Assert.NotNull(await await HeadlessApp.Run(() => Clipboard.TryGetBitmapAsync()));
            await Task.Delay(Ticks);
            // Only one from-PC image line after the wait shows that the phone's image was not sent
            // back to it.
            Assert.Single(phone.Lines, l => l.Contains("clip image from PC"));

            // Clearing the activity lets the later check prove that nothing arrived while images
            // were switched off.
            await HeadlessApp.Run(() => { Main.ClipImagesSwitch.IsChecked = false; Host.SetActivity(""); });
            File.WriteAllBytes(file, Png(2, 2, 3));
            phone.Execute("copyimg " + file);
            await CopyElsewhere(PngItem(Png(5, 5, 4)));
            await Task.Delay(Ticks);
            Assert.Equal("", Host.Activity);
            Assert.Single(phone.Lines, l => l.Contains("clip image from PC"));

            // Calls the session directly with one byte more than Protocol.ClipImageMax and expects
            // false instead of a send.
            Assert.False(await Host.Session!.SendClipImageAsync(new ClipImage(ClipImageCodec.MimePng, new byte[Protocol.ClipImageMax + 1], 1, 1)));
        }
        finally
        {
            await HeadlessApp.Run(() => Main.ClipImagesSwitch.IsChecked = true);
            await ForgetAsync(phone);
        }
    }

    /// <summary>
    /// The opener appends each URL it is asked to open to this log; the /tmp path applies when the
    /// variable is unset.
    /// </summary>
    static string OpenLog => Environment.GetEnvironmentVariable("JALRITEC_XDG_OPEN_LOG") ?? "/tmp/jalritec-xdg-open.log";
    /// <summary>
    /// Counts exact matching lines, so tests compare counts taken before and after an action
    /// instead of assuming an empty log.
    /// </summary>
    static int Opened(string url) => File.Exists(OpenLog) ? File.ReadAllLines(OpenLog).Count(l => l == url) : 0;

    /// <summary>Picks a notification action in dunst's context menu, as hosts.sh describes.</summary>
    static void PickAction(string label)
    {
        // Writes the wanted label into a pick file in the hosts directory, then opens the
        // notification context menu through dunstctl and waits for that process to exit.
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("JALRITEC_HOSTS_DIR")!, "pick"), label);
        Process.Start("dunstctl", "context")!.WaitForExit();
    }

    [Fact]
    public async Task J13_LinksGoToThePhoneAndComeBackOpenedOrAsNotification()
    {
        var phone = await PairAsync();
        try
        {
            // The Link tile takes the link out of the copied text.
            await CopyElsewhere(DataTransferItem.CreateText("Schau mal (https://beispiel.example/a)."));
            // The Link tile opens a HandoffWindow whose text box is prefilled with the link taken
            // out of the clipboard text.
            await HeadlessApp.Run(() => Click(Main.LinkButton));
            await HeadlessApp.Until(() => HeadlessApp.Life.Windows.OfType<HandoffWindow>().Any());
            var (box, hint, send) = await HeadlessApp.Run(() =>
            {
                var w = HeadlessApp.Life.Windows.OfType<HandoffWindow>().Single();
                // Finds the controls by shape: the only TextBox, the TextBlock with the dim class
                // that shows hints, and the button with the given label.
                return (w.GetLogicalDescendants().OfType<TextBox>().Single(), w.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Classes.Contains("dim")),
                        w.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Am Handy öffnen"));
            });
            Assert.Equal("https://beispiel.example/a", await HeadlessApp.Run(() => box.Text));
            // An ftp link is refused with a hint and is not sent.
            await HeadlessApp.Run(() => { box.Text = "ftp://files.example/x"; Click(send); });
            Assert.StartsWith("Bitte einen http- oder https-Link", await HeadlessApp.Run(() => hint.Text));
            await HeadlessApp.Run(() => { box.Text = "example.org/seite"; Click(send); });
            await phone.WaitForAsync("OPEN LINK https://example.org/seite", TimeSpan.FromSeconds(10));
            // After a successful send the activity reports it and the window closes.
            await HeadlessApp.Until(() => Host.Activity == "Am Handy geöffnet." && !HeadlessApp.Life.Windows.OfType<HandoffWindow>().Any());
            Assert.DoesNotContain(phone.Lines, l => l.Contains("ftp://"));

            // "Open directly": the opener gets it; main window and tray open it again.
            var direct = Opened("https://direkt.example/x");
            await HeadlessApp.Run(() => Main.HandoffSwitch.IsChecked = true);
            phone.Execute("link https://direkt.example/x Direkt");
            await phone.WaitForAsync("\"action\":\"opened\"", TimeSpan.FromSeconds(10));
            // Direct opening passes the link to the opener once and shows the title given with it
            // as the last link.
            await HeadlessApp.Until(() => Opened("https://direkt.example/x") == direct + 1 && Main.LastLinkText.Text == "Zuletzt vom Handy: Direkt");
            await HeadlessApp.Run(() =>
            {
                // The main window's button and the tray menu item each open the last link again,
                // so the count rises by two more, to direct + 3.
                Click(Main.LastLinkButton);
                var item = TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Zuletzt vom Handy: Direkt");
                ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
            });
            await HeadlessApp.Until(() => Opened("https://direkt.example/x") == direct + 3);

            // Otherwise a notification, whose actions open and copy the link.
            var noted = Opened("https://notiz.example/y");
            // With direct opening off, the phone reports that a notification was shown instead.
            await HeadlessApp.Run(() => Main.HandoffSwitch.IsChecked = false);
            phone.Execute("link https://notiz.example/y");
            await phone.WaitForAsync("\"action\":\"notified\"", TimeSpan.FromSeconds(10));
            await HeadlessApp.Until(() => Main.LastLinkText.Text == "Zuletzt vom Handy: https://notiz.example/y");
            // PickAction is repeated on every poll until the log shows the URL, which covers a
            // notification that is not yet on screen when the first menu opens.
            await UntilAsync(() => { PickAction("Öffnen (Link vom Handy)"); return Task.FromResult(Opened("https://notiz.example/y") == noted + 1); });
            phone.Execute("link https://notiz.example/z");
            // The copy action must put the newer link on the PC clipboard.
            await UntilAsync(async () => { PickAction("Link kopieren (Link vom Handy)"); return await ClipboardText() == "https://notiz.example/z"; });
        }
        finally
        {
            // Leaves direct opening off in every case, including after a failure.
            await HeadlessApp.Run(() => Main.HandoffSwitch.IsChecked = false);
            await ForgetAsync(phone);
        }
    }
}

/// <summary>The rules J11–J13 rest on: the echo guard, sensitive content, link checks and extraction.</summary>
public class ClipboardAndLinkRuleTests
{
    [Fact]
    public void TheEchoGuardKnowsTheLastTextAndTheLastEightImages()
    {
        var g = new ClipboardEchoGuard();
        // The text memory holds only the last text: after "b" is known, "a" counts as new again.
        g.KnowText("a");
        Assert.False(g.IsNewText("a"));
        Assert.True(g.IsNewText("b"));
        g.KnowText("b");
        Assert.True(g.IsNewText("a"));

        // The image memory holds eight hashes. Knowing h0 again does not move it, so adding h8
        // evicts h0 as the oldest, while h1 and h8 stay known.
        for (var i = 0; i < 8; i++) g.KnowImage("h" + i);
        g.KnowImage("h0");   // already known: keeps its first place
        Assert.False(g.IsNewImage("h0"));
        g.KnowImage("h8");
        Assert.True(g.IsNewImage("h0"));
        Assert.False(g.IsNewImage("h1"));
        Assert.False(g.IsNewImage("h8"));
    }

    [Fact]
    public void MarkersAndZeroValuesMakeContentSecret()
    {
        // Marker formats make content sensitive by name alone.
        Assert.False(ClipboardSensitivity.IsSensitive(["text/plain", "image/png"]));
        Assert.True(ClipboardSensitivity.IsSensitive(["text/plain", "x-kde-passwordManagerHint"]));
        Assert.True(ClipboardSensitivity.IsSensitive(["Clipboard Viewer Ignore"]));
        byte[]? value = [0, 0, 0, 0];
        // The zero-value formats count only through the value reader, and only when it returns all
        // zero bytes. The lowercase name passes here, while the same name without a reader does
        // not.
        Assert.True(ClipboardSensitivity.IsSensitive(["canuploadtocloudclipboard"], _ => value));
        Assert.False(ClipboardSensitivity.IsSensitive(["CanUploadToCloudClipboard"]));
        value = [1];
        Assert.False(ClipboardSensitivity.IsSensitive(["CanIncludeInClipboardHistory"], _ => value));
        // An empty value is not all zeros in the sense checked here, so it does not make the
        // content secret.
        value = [];
        Assert.False(ClipboardSensitivity.IsSensitive(["CanIncludeInClipboardHistory"], _ => value));
    }

    [Fact]
    public void OnlyPlainHttpLinksPassAndTheFirstOneIsTakenOutOfText()
    {
        // These are accepted: an uppercase scheme, a port with query and fragment, a bracketed
        // IPv6 literal and an underscore in the host.
        foreach (var ok in new[] { "https://example.org", "HTTP://a-b.example:8080/p?q#f", "http://[::1]:8787/", "https://ex_ample.org/" })
            Assert.True(HandoffUrl.IsAllowed(ok), ok);
        // These are refused: other schemes, no host, a space, user info, port 0 or 65536, empty
        // host labels, empty brackets, a backslash and a URL over 4096 characters.
        foreach (var bad in new[] { "", "ftp://example.org", "javascript:alert(1)", "https://", "https://a b.org", "https://user@example.org",
                     "https://example.org:0", "https://example.org:65536", "https://a..b", "https://.a", "http://[]/", "https://a\\b",
                     "https://example.org/" + new string('a', 4096) })
            Assert.False(HandoffUrl.IsAllowed(bad), bad);

        // Extraction trims quotes and trailing punctuation but keeps balanced parentheses that
        // belong to the URL. It skips a first candidate with user info, strips angle brackets,
        // needs a scheme, and returns null for null input.
        Assert.Equal("https://a.example/x", HandoffUrl.Extract("Siehe „https://a.example/x“."));
        Assert.Equal("https://a.example/x", HandoffUrl.Extract("(https://a.example/x)!"));
        Assert.Equal("https://de.wikipedia.org/wiki/Foo_(band)", HandoffUrl.Extract("https://de.wikipedia.org/wiki/Foo_(band), dort"));
        Assert.Equal("http://b.example", HandoffUrl.Extract("https://user@a.example http://b.example"));
        Assert.Equal("https://c.example/", HandoffUrl.Extract("<https://c.example/>"));
        Assert.Null(HandoffUrl.Extract("kein Link, nur example.org"));
        Assert.Null(HandoffUrl.Extract(null));
    }
}
