/*
 * Checks hotspot toggling and the unlock socket in the shared headless program, then checks the
 * beacon and denial-pause rules directly. The program tests pair a StandInPhone through
 * HeadlessApp and wait until the program's peer store holds its key. They drive controls and read
 * state on the UI thread, and in finally they forget the phone and undo any setting they changed,
 * so the next test in the serialized "App" collection starts unpaired and with default settings.
 * The rule tests need no program: they build an UnlockService over a PhoneFixture with a clock the
 * test moves by hand.
 */
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using JalriTec.Core;
using JalriTec.Platform.Linux;
using JalriTec.StandInPhone;
using Xunit;

namespace JalriTec.Tests;

/// <summary>J14 and J17 in the running program, against the stand-in phone and the NetworkManager and BlueZ stand-ins (stubs/hosts.sh).</summary>
[Collection("App")]
public class HotspotAndUnlockTests
{
    /// <summary>
    /// Adds a second wait after PairPhoneAsync: the test goes on only once Peers.GetKeys finds the
    /// phone's base64 public key. It returns that key string because the finally blocks pass it to
    /// Connection.Forget.
    /// </summary>
    static async Task<(StandInPhone.StandInPhone, string)> PairAsync(string stateDir)
    {
        var phone = await HeadlessApp.PairPhoneAsync(stateDir);
        var key = Convert.ToBase64String(phone.PublicKey);
        await HeadlessApp.Until(() => HeadlessApp.Host.Peers.GetKeys(key) is not null);
        return (phone, key);
    }

    [Fact]
    public async Task HotspotTileJoinsTheHotspotAndLeavesIt()
    {
        // A fresh temp state folder gives each run a new phone identity, so an earlier pairing is
        // never reused.
        var (phone, key) = await PairAsync(Directory.CreateTempSubdirectory("jalritec-phone").FullName);
        var host = HeadlessApp.Host;
        // The label is fetched once on the UI thread; its Text is still read inside Run later,
        // because Avalonia controls are read on the UI thread.
        var label = await HeadlessApp.Run(() => host.MainWindow!.FindControl<TextBlock>("HotspotLabel")!);
        try
        {
            await HeadlessApp.Run(() => host.ToggleHotspotAsync());
            // Activity is the assertion message, so a failed join shows the program's last
            // activity text.
            Assert.True(host.HotspotConnected, host.Activity);
            Assert.Equal("Hotspot trennen", await HeadlessApp.Run(() => label.Text));
            await HeadlessApp.Run(() => host.ToggleHotspotAsync());
            Assert.False(host.HotspotConnected);
            // Waiting for the phone's "hotspot off" log proves the leave reached the phone before
            // the next phone command is sent.
            await phone.WaitForAsync("hotspot off", TimeSpan.FromSeconds(5));

            // The phone now reports no SIM, so the next toggle must fail, show the reason in
            // Activity and leave HotspotConnected false.
            phone.Execute("hotspot no_sim");
            await HeadlessApp.Run(() => host.ToggleHotspotAsync());
            Assert.Equal("Hotspot nicht verfügbar: no_sim", host.Activity);
            Assert.False(host.HotspotConnected);
        }
        finally { host.Connection.Forget(key); phone.Dispose(); }
    }

    /// <summary>
    /// XDG_RUNTIME_DIR points at the run folder under HeadlessApp.Dir, so the program's unlock
    /// socket is expected here.
    /// </summary>
    static readonly string Sock = Path.Combine(HeadlessApp.Dir, "run", "jalritec", "unlock.sock");

    /// <summary>
    /// Opens a new Unix-socket connection for every request, sends one newline-terminated JSON line
    /// and returns the first reply line.
    /// </summary>
    static async Task<string> Ask(string line)
    {
        using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await s.ConnectAsync(new UnixDomainSocketEndPoint(Sock));
        await s.SendAsync(Encoding.UTF8.GetBytes(line + "\n"));
        return (await new StreamReader(new NetworkStream(s)).ReadLineAsync())!;
    }

    [Fact]
    public async Task UnlockSocketAnswersWithProximityAndThePhonesConsent()
    {
        // The BlueZ stand-in advertises the beacon of the phone whose state is in JALRITEC_PHONE_STATE.
        var (phone, key) = await PairAsync(Environment.GetEnvironmentVariable("JALRITEC_PHONE_STATE") is { Length: > 0 } d ? d : new StandInPhoneOptions().StateDir);
        var main = await HeadlessApp.Run(() => HeadlessApp.Host.MainWindow!);
        // Both controls are fetched in one UI-thread call and kept for the body and the finally
        // block.
        var (unlock, rssi) = await HeadlessApp.Run(() => (main.FindControl<ToggleSwitch>("UnlockSwitch")!, main.FindControl<Slider>("RssiSlider")!));
        try
        {
            // Unlocking is off until the switch is set, so an auto request is refused with the
            // reason "disabled".
            Assert.Contains("\"reason\":\"disabled\"", await Ask("{\"op\":\"auto\"}"));
            // A threshold of -40 is stricter than the beacon's signal, so the next auto request is
            // refused for lack of proximity.
            await HeadlessApp.Run(() => { unlock.IsChecked = true; rssi.Value = -40; });
            Assert.Equal("{\"ok\":false,\"reason\":\"no-proximity\",\"detail\":null}", await Ask("{\"op\":\"auto\",\"host\":\"pc\"}"));
            // At -95 the beacon counts. Status is polled up to 100 times, 100 ms apart (about ten
            // seconds), until proximity shows true.
            await HeadlessApp.Run(() => rssi.Value = -95);
            for (var i = 0; !(await Ask("{\"op\":\"status\"}")).Contains("\"proximity\":true"); i++)
                if (i < 100) await Task.Delay(100); else throw new TimeoutException("beacon not seen");
            Assert.Equal("{\"available\":true,\"phone\":\"Testhandy\",\"proximity\":true,\"phoneUnlocked\":true,\"enabled\":true}", await Ask("{\"op\":\"status\"}"));
            Assert.Equal("{\"ok\":true}", await Ask("{\"op\":\"auto\",\"host\":\"pc\"}"));
            Assert.Equal("Bluetooth bereit.", await HeadlessApp.Run(() => main.FindControl<TextBlock>("BluetoothText")!.Text));

            // The log length is taken first, so the wait below matches only an unlock request made
            // after this point.
            var from = phone.Lines.Count;
            // The confirm request is started but not awaited yet: its answer comes only after the
            // phone consents.
            var confirm = Ask("{\"op\":\"confirm\",\"host\":\"pc\"}");
            await phone.WaitForAsync("UNLOCK request for pc", TimeSpan.FromSeconds(5), from);
            phone.Execute("unlock yes");
            Assert.Equal("{\"ok\":true}", await confirm);
        }
        finally
        {
            // Restores the switch and Protocol.DefaultUnlockRssi, so later tests in the collection
            // see the default unlock settings.
            await HeadlessApp.Run(() => { unlock.IsChecked = false; rssi.Value = Protocol.DefaultUnlockRssi; });
            HeadlessApp.Host.Connection.Forget(key);
            phone.Dispose();
        }
    }
}

/// <summary>The rules J17 rests on: the beacon's time windows and the pause after failures.</summary>
public class HotspotAndUnlockRuleTests
{
    [Fact]
    public void BeaconMatchesOnlyItsKeyInTheNeighbouringWindows()
    {
        // Any fixed 32-byte key works here; the test only needs the payloads to come from this
        // key.
        var key = new byte[32]; key[0] = 1;
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var w = Crypto.BeaconWindow(now);
        // Window offsets -1, 0 and +1 around the current window all match, so a beacon sent in the
        // neighbouring window still counts.
        for (var d = -1; d <= 1; d++) Assert.True(Crypto.BeaconMatches(key, Crypto.BeaconPayload(key, w + d), now));
        Assert.False(Crypto.BeaconMatches(key, Crypto.BeaconPayload(key, w - 2), now));
        Assert.False(Crypto.BeaconMatches(key, Crypto.BeaconPayload(key, w + 2), now));
        // The payload for the right window fails against a different key.
        Assert.False(Crypto.BeaconMatches(new byte[32], Crypto.BeaconPayload(key, w), now));
        var p = Crypto.BeaconPayload(key, w);
        // Flipping one bit of a valid payload makes it fail.
        p[0] ^= 1;
        Assert.False(Crypto.BeaconMatches(key, p, now));
        // A payload cut to its first 17 bytes is refused.
        Assert.False(Crypto.BeaconMatches(key, Crypto.BeaconPayload(key, w)[..17], now));
    }

    [Fact]
    public async Task ThreeDenialsWithinFiveMinutesPauseUnlockingForFive()
    {
        using var fx = new PhoneFixture();
        var s = await fx.PairAsync();
        await PhoneFixture.Until(() => fx.Peers.GetKeys(s.Phone.PublicKey) is not null);
        fx.Settings.Update(x => x.UnlockEnabled = true);
        var t0 = DateTimeOffset.UtcNow;
        var now = t0;
        var answer = "no";
        // The phone answers every unlock request from a separate task, using whatever answer holds
        // at that moment.
        fx.Phone.Logged += l => { if (l.Contains("UNLOCK request")) Task.Run(() => fx.Phone.Execute("unlock " + answer)); };
        // The clock delegate returns now, so At moves time by setting it instead of waiting.
        var unlock = new UnlockService(fx.Connection, fx.Settings, fx.Peers, new BluezProximity(), () => now);
        // At sets the clock to t0 plus the given minutes, asks for confirmation and returns the
        // refusal reason, or "ok" when there is none.
        async Task<string> At(double minutes) { now = t0.AddMinutes(minutes); return (await unlock.ConfirmAsync("pc", CancellationToken.None)).Reason ?? "ok"; }

        // The first denial has aged out when the third comes, so the fourth one starts the pause.
        Assert.Equal(["denied", "denied", "denied", "denied", "rate-limited", "rate-limited"],
            [await At(0), await At(5.02), await At(6), await At(6.5), await At(6.6), await At(11.45)]);
        // The pause began with the denial at 6.5 minutes. At 11.45 only 4.95 minutes have passed
        // and the request is still rate-limited; at 11.55 it is 5.05 minutes, so the request
        // reaches the phone again, and this time the phone agrees.
        answer = "yes";
        Assert.Equal("ok", await At(11.55));
    }
}
