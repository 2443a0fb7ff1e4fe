using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalriTec.Core;
using JalriTec.StandInPhone;
using JalriTec.Views;
using Xunit;

namespace JalriTec.Tests;

/// <summary>J2, J3, J4, J18, J19 in the running program: pairing, state line, settings, tray, autostart.</summary>
[Collection("App")]
public class PairingConnectionSettingsTrayAndAutostartTests
{
    static MainWindow Main => HeadlessApp.Host.MainWindow!;
    /// <summary>
    /// The tray is the first icon registered on the current application; StartTests expects exactly
    /// one.
    /// </summary>
    static TrayIcon Tray => TrayIcon.GetIcons(Application.Current!)![0];
    /// <summary>
    /// First throws when no item has that header, so asking for the connect or disconnect item
    /// while the menu shows the other one fails here.
    /// </summary>
    static NativeMenuItem TrayItem(string header) => Tray.Menu!.Items.OfType<NativeMenuItem>().First(i => i.Header == header);
    /// <summary>
    /// Raises the routed click event directly instead of simulating pointer input, so the handler
    /// runs inside the calling HeadlessApp.Run.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Pairs a new stand-in phone in "NEUES HANDY KOPPELN"; the phone confirms once the SAS shows.</summary>
    static async Task<StandInPhone.StandInPhone> PairInWindowAsync()
    {
        // Port 0 lets the phone pick a free port, read back later as phone.Port; each call gets
        // its own temp state directory.
        var phone = new StandInPhone.StandInPhone(new StandInPhoneOptions
        {
            Port = 0, MdnsPort = 0, PairCode = "123456", Console = false,
            StateDir = Directory.CreateTempSubdirectory("jalritec-pairing-phone").FullName,
        });
        phone.Start();
        // Both boxes are filled and the button clicked in one UI-thread call, pointing the pairing
        // at the phone's loopback port.
        await HeadlessApp.Run(() => { Main.AddressBox.Text = "127.0.0.1:" + phone.Port; Main.CodeBox.Text = "123456"; Click(Main.PairButton); });
        // Waits until the window shows the same formatted SAS the phone computed; only then does
        // the phone confirm, the order a user follows.
        await HeadlessApp.Until(() => phone.LastSas is { } sas && Main.PairStatus.Text?.StartsWith("Vergleichscode: " + Crypto.FormatSas(sas)) == true);
        phone.Execute("confirm");
        // Requires both the success text and a session that already holds a Status, so callers
        // start with the phone's first status report in hand.
        await HeadlessApp.Until(() => Main.PairStatus.Text == "Gekoppelt und verbunden." && HeadlessApp.Host.Session?.Status is not null);
        return phone;
    }

    static async Task ForgetAsync(StandInPhone.StandInPhone phone)
    {
        // Forget is keyed by the base64 of the phone's public key, the same form Peers stores; the
        // phone is disposed only after the forget has run.
        await HeadlessApp.Run(() => HeadlessApp.Host.Connection.Forget(Convert.ToBase64String(phone.PublicKey)));
        phone.Dispose();
    }

    [Fact]
    public async Task J2_PairingInTheWindowListsThePhoneAndForgettingEndsIt()
    {
        // An empty address gives the validation message with the example address; no phone exists
        // yet at this point.
        await HeadlessApp.Run(() => { Main.AddressBox.Text = ""; Main.CodeBox.Text = "123456"; Click(Main.PairButton); });
        Assert.Equal("Adresse ungültig. Beispiel: 192.168.1.20:8787", await HeadlessApp.Run(() => Main.PairStatus.Text));

        var phone = await PairInWindowAsync();
        try
        {
            await HeadlessApp.Until(() => Main.PhoneList.Children.Count == 1 && !Main.NoPhones.IsVisible);
            var session = await HeadlessApp.Run(() => HeadlessApp.Host.Session!);
            // Walks into the first list row, a Decorator wrapping a Grid, and clicks the last
            // Button in it as the row's forget button.
            await HeadlessApp.Run(() => Click(((Grid)((Decorator)Main.PhoneList.Children[0]).Child!).Children.OfType<Button>().Last()));
            // The forget must remove the row, show the empty hint and end the session captured
            // before the click.
            await HeadlessApp.Until(() => Main.PhoneList.Children.Count == 0 && Main.NoPhones.IsVisible && !session.IsAlive);
            Assert.Empty(HeadlessApp.Host.Peers.All());

            // A second pairing with a wrong code gets the link's message.
            await HeadlessApp.Run(() => { Main.CodeBox.Text = "000000"; Click(Main.PairButton); });
            // After the forget, this is a fresh pairing, and the wrong code yields a status
            // starting with the wrong-code text.
            await HeadlessApp.Until(() => Main.PairStatus.Text?.StartsWith("Falscher Code.") == true);
        }
        finally { await ForgetAsync(phone); }
    }

    [Fact]
    public async Task J3_StateLineFollowsThePhoneAndTheButtonDisconnectsAndConnects()
    {
        var phone = await PairInWindowAsync();
        try
        {
            phone.Execute("status battery=42 charging=off network=mobile");
            await HeadlessApp.Until(() => Main.PhoneName.Text == "Testhandy" && Main.BatteryText.Text == "42 %" &&
                                          Main.NetworkText.Text == "Mobilfunk · entsperrt");
            Assert.Equal("Verbunden · 127.0.0.1:" + phone.Port, await HeadlessApp.Run(() => Main.StateText.Text));

            var first = await HeadlessApp.Run(() => HeadlessApp.Host.Session);
            phone.Execute("drop");
            // After the drop, the manager must come back on its own with a session object
            // different from the one captured before.
            await HeadlessApp.Until(() => HeadlessApp.Host.Session is { } s && s != first);

            // The connect button toggles: the first click disconnects and relabels it "Verbinden",
            // the second reconnects and relabels it "Trennen".
            await HeadlessApp.Run(() => Click(Main.ConnectButton));
            await HeadlessApp.Until(() => Main.StateText.Text == "Getrennt." && (string)Main.ConnectButton.Content! == "Verbinden");
            await HeadlessApp.Run(() => Click(Main.ConnectButton));
            await HeadlessApp.Until(() => HeadlessApp.Host.Session is not null && (string)Main.ConnectButton.Content! == "Trennen");
        }
        finally { await ForgetAsync(phone); }
    }

    [Fact]
    public async Task J4_SwitchesAndManualAddressAreStoredAndTakeEffect()
    {
        // A new SettingsStore on the app's config folder reads the file back, proving each change
        // was written out and not only held in memory.
        var cfg = Path.Combine(HeadlessApp.Dir, "config");
        var phone = await PairInWindowAsync();
        try
        {
            // Clipboard sharing off: stored, and the phone is told at once that images are off.
            var from = phone.Lines.Count;
            await HeadlessApp.Run(() => Main.ClipboardSwitch.IsChecked = false);
            // The next PcCaps the phone receives must lack the clipimage capability.
            Assert.DoesNotContain("clipimage", await phone.WaitForAsync("PcCaps", TimeSpan.FromSeconds(10), from));
            Assert.False(new SettingsStore(cfg).Value.ClipboardSync);

            // Auto-connect off: a dropped link stays down, and "Verbinden" still connects once.
            await HeadlessApp.Run(() => Main.AutoConnectSwitch.IsChecked = false);
            // With auto-connect off, the drop leaves the link down with the auto-connect-off text
            // instead of reconnecting.
            phone.Execute("drop");
            await HeadlessApp.Until(() => Main.StateText.Text == "Automatisches Verbinden ist aus.");
            Assert.False(new SettingsStore(cfg).Value.AutoConnect);
            await HeadlessApp.Run(() => Click(Main.ConnectButton));
            await HeadlessApp.Until(() => HeadlessApp.Host.Session is not null);

            // An address containing a space is refused, and the reason lands in Host.Activity
            // rather than in the settings.
            await HeadlessApp.Run(() => { Main.ManualAddressBox.Text = "a b"; Click(Main.ManualAddressSave); });
            Assert.Equal("Adresse ungültig.", HeadlessApp.Host.Activity);
            await HeadlessApp.Run(() => { Main.ManualAddressBox.Text = "127.0.0.1:" + phone.Port; Click(Main.ManualAddressSave); });
            Assert.Equal("127.0.0.1:" + phone.Port, new SettingsStore(cfg).Value.ManualAddress);
        }
        finally
        {
            // Turns both switches back on and saves an empty manual address, so later tests in the
            // App collection start from the same settings.
            await HeadlessApp.Run(() =>
            {
                Main.ClipboardSwitch.IsChecked = Main.AutoConnectSwitch.IsChecked = true;
                Main.ManualAddressBox.Text = ""; Click(Main.ManualAddressSave);
            });
            await ForgetAsync(phone);
        }
    }

    [Fact]
    public async Task J18_TrayShowsStateBatteryAndCallAndEnablesItsItems()
    {
        var phone = await PairInWindowAsync();
        try
        {
            await HeadlessApp.Until(() => Tray.ToolTipText == "JalriTec – Testhandy · 80 %" && TrayItem("SMS").IsEnabled);
            // Ringing and then answering makes a live call, and the tooltip gains the caller's
            // number as its last part.
            phone.Execute("ring +491701234567");
            phone.Execute("answer");
            await HeadlessApp.Until(() => Tray.ToolTipText!.EndsWith(" · Anruf: +491701234567"));
            phone.Execute("hangup");
            // The live call brought the calls window up; closed, so the next phone gets a fresh one.
            await HeadlessApp.Run(() => Assert.Single(HeadlessApp.Life.Windows.OfType<CallWindow>()).Close());
            // Clicks the native menu item through its bridge interface, which raises the item's
            // Click as the platform would.
            await HeadlessApp.Run(() => ((INativeMenuItemExporterEventsImplBridge)TrayItem("SMS")).RaiseClicked());
            await HeadlessApp.Run(() => Assert.Single(HeadlessApp.Life.Windows.OfType<SmsWindow>()).Close());

            await HeadlessApp.Run(() => ((INativeMenuItemExporterEventsImplBridge)TrayItem("Trennen")).RaiseClicked());
            // A disconnect from the tray must switch the tooltip to the disconnected text and
            // disable the items that need a session.
            await HeadlessApp.Until(() => Tray.ToolTipText == "JalriTec – getrennt" && !TrayItem("SMS").IsEnabled && !TrayItem("Dateien senden …").IsEnabled);
            await HeadlessApp.Run(() => ((INativeMenuItemExporterEventsImplBridge)TrayItem("Verbinden")).RaiseClicked());
            // After the reconnect, the toggle item carries the disconnect header again.
            await HeadlessApp.Until(() => TrayItem("Anrufe").IsEnabled && Tray.Menu!.Items.OfType<NativeMenuItem>().Any(i => i.Header == "Trennen"));
        }
        finally { await ForgetAsync(phone); }
        // Runs after the finally: once the phone is forgotten, the tooltip falls back to the
        // no-phone text.
        await HeadlessApp.Until(() => Tray.ToolTipText == "JalriTec – kein Handy gekoppelt");
    }

    [Fact]
    public async Task J19_AutostartSwitchWritesAndRemovesTheEntry()
    {
        // The entry is expected under the app dir's xdg/autostart, the XDG_CONFIG_HOME/autostart
        // layout that AutostartTests checks.
        var entry = Path.Combine(HeadlessApp.Dir, "xdg", "autostart", "jalritec.desktop");
        await HeadlessApp.Run(() => Main.AutostartSwitch.IsChecked = true);
        // The written entry must pass --tray as the last argument of its line.
        Assert.Contains(" --tray\n", File.ReadAllText(entry));
        await HeadlessApp.Run(() => Main.AutostartSwitch.IsChecked = false);
        Assert.False(File.Exists(entry));
    }
}

/// <summary>Where the connection looks for the phone: manual address, mDNS services of this phone only, stored address.</summary>
public class ConnectionCandidateTests
{
    [Fact]
    public async Task ManualAddressAndThePhonesOwnMdnsServiceAreTriedAStrangerIsNot()
    {
        using var f = new PhoneFixture();
        await f.PairAsync();
        var pub = Convert.ToBase64String(f.Phone.PublicKey);
        // Builds an mDNS result on loopback at the phone's port whose only TXT entry is the given
        // id.
        MdnsService Service(string id) => new("x", "h", [IPAddress.Loopback], f.Phone.Port, new Dictionary<string, string> { ["id"] = id });
        // Paused first, so no write of the ended session can put the stored address back.
        f.Connection.Start();
        f.Connection.Pause();
        // Stores an address on port 1 for the peer, so the stored-address candidate alone cannot
        // reach the phone.
        f.Peers.Save(pub, "Testhandy", "127.0.0.1:1");
        // A service whose id is not the phone's is not tried, which leaves only the stored address
        // and yields the unreachable text.
        f.Connection.Discover = _ => Task.FromResult<IReadOnlyList<MdnsService>>([Service("0000000000000000")]);
        f.Connection.Kick();
        await PhoneFixture.Until(() => f.Connection.StateText.Contains("nicht erreichbar"));

        f.Connection.Discover = _ => Task.FromResult<IReadOnlyList<MdnsService>>([Service(f.Phone.Id)]);
        // Now the discovered service carries the phone's own id, so it is tried and the session
        // runs on the phone's real port.
        f.Connection.Kick(false);
        await PhoneFixture.Until(() => f.Connection.Session is { IsAlive: true });
        Assert.Equal("127.0.0.1:" + f.Phone.Port, f.Connection.CurrentAddress);

        // With discovery empty, a manual address set and the link dropped, the reconnect must use
        // the localhost form, proving the manual address is a candidate.
        f.Connection.Discover = _ => Task.FromResult<IReadOnlyList<MdnsService>>([]);
        f.Settings.Update(s => s.ManualAddress = "localhost:" + f.Phone.Port);
        f.Phone.Execute("drop");
        await PhoneFixture.Until(() => f.Connection.CurrentAddress == "localhost:" + f.Phone.Port);
    }
}
