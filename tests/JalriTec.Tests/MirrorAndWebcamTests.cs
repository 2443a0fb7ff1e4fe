/*
 * Operates the mirror and webcam windows of the shared headless program against a StandInPhone.
 * The mirror test proves, through the phone's log lines, that pointer, key and setting changes
 * arrive in phone coordinates. The webcam test checks the driver message and then runs
 * WebcamSelfTest against its own phone, writing frames to a raw file. The last two tests call the
 * static Webcam helpers directly: rotation and quantizing, fitting and focus mapping, request
 * normalizing and config encoding. The program tests undo the pairing, settings and environment
 * they change, because other tests in the "App" collection share the program.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using JalriTec.Core;
using JalriTec.Platform;
using JalriTec.StandInPhone;
using JalriTec.Views;
using Xunit;

namespace JalriTec.Tests;

/// <summary>J15 screen mirror and J16 phone as webcam, through the program; then the webcam rules they rest on.</summary>
[Collection("App")]
public class MirrorAndWebcamTests
{
    [Fact]
    public async Task MirrorShowsTheScreenAndSendsInputAtPhoneCoordinatesUntilClosed()
    {
        var dir = Directory.CreateTempSubdirectory("jalritec-mirror").FullName;
        // This test builds and pairs its phone itself, without HeadlessApp.PairPhoneAsync, and
        // waits only until the session's public key matches.
        using var phone = new StandInPhone.StandInPhone(new StandInPhoneOptions { Port = 0, MdnsPort = 0, PairCode = "123456", Console = false, StateDir = dir });
        phone.Start();
        var host = HeadlessApp.Host;
        var paired = await host.Connection.PairAsync("127.0.0.1:" + phone.Port, "123456", _ => phone.Execute("confirm"), CancellationToken.None);
        try
        {
            await HeadlessApp.Until(() => host.Session?.Phone.PublicKey == paired.PublicKey);
            // ShowMirror runs on the UI thread; Single then throws if no MirrorWindow, or more
            // than one, is open.
            var w = await HeadlessApp.Run(() => { host.ShowMirror(); return HeadlessApp.Life.Windows.OfType<MirrorWindow>().Single(); });
            // The first frame can take longer than other waits, so the picture gets up to 30
            // seconds to appear.
            await HeadlessApp.Until(() => w.FindControl<Image>("Screen")!.Source is not null, 30);
            await HeadlessApp.Run(() =>
            {
                // At turns a control's centre into window coordinates, which the headless input
                // calls expect.
                Point At(Control c) => c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
                // The 720×1280 screen is fitted whole into the picture area: its middle is the phone's middle.
                var area = w.FindControl<Border>("ScreenHost")!;
                var mid = At(area);
                // The scale is min(width/720, height/1280), so 320 phone pixels upward from the
                // middle (360,640) lands on phone point (360,320), which the phone must log for
                // the move and the release.
                var up = mid - new Point(0, 320 * Math.Min(area.Bounds.Width / 720, area.Bounds.Height / 1280));
                w.MouseDown(mid, MouseButton.Left);
                w.MouseMove(up);
                w.MouseUp(up, MouseButton.Left);
                // A wheel step of -1 at the middle should arrive as "scroll x=360 y=640 h=0 v=-1".
                w.MouseWheel(mid, new Vector(0, -1));
                w.KeyTextInput("ä");
                w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                var home = At(w.FindControl<Button>("HomeButton")!);
                w.MouseDown(home, MouseButton.Left);
                w.MouseUp(home, MouseButton.Left);
                w.FindControl<CheckBox>("AwakeBox")!.IsChecked = true;
                w.FindControl<CheckBox>("AudioBox")!.IsChecked = true;
                w.FindControl<ComboBox>("QualityBox")!.SelectedIndex = 2;
            });
            // Each expected phone line gets its own five-second wait. The last three lines are the
            // settings messages the program sends for the awake, audio and quality choices made
            // above, with quality index 2 giving the listed maxSize and bitrate.
            foreach (var line in new[] { "touch down x=360 y=640", "touch move x=360 y=320", "touch up x=360 y=320", "scroll x=360 y=640 h=0 v=-1", "text \"ä\"",
                         "key down code=66", "NAV home", "{\"awake\":true}", "{\"audio\":true}", "{\"maxSize\":2560,\"bitrate\":16000000}" })
                await phone.WaitForAsync(line, TimeSpan.FromSeconds(5));
            // Counting lines before the close means only a "screen video off" logged after it is
            // accepted.
            int at = phone.Lines.Count;
            await HeadlessApp.Run(() => w.Close());
            await phone.WaitForAsync("screen video off", TimeSpan.FromSeconds(5), at);
            // Resets the three settings the test changed, so later tests start from keep-awake
            // off, audio off and quality 1.
            await HeadlessApp.Run(() => host.Settings.Update(s => { s.KeepAwake = s.MirrorAudio = false; s.Quality = 1; }));
        }
        finally
        {
            host.Connection.Forget(paired.PublicKey);
            // Cleanup errors are ignored so they cannot hide the test's result.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    [Fact]
    public async Task WebcamWindowNamesTheMissingDriverAndTheSelfTestFeedsTheCameraFile()
    {
        var host = HeadlessApp.Host;
        await HeadlessApp.Run(() =>
        {
            host.ShowWebcam();
            var w = HeadlessApp.Life.Windows.OfType<WebcamWindow>().Single();
            var driver = host.Webcam.Driver;
            Assert.False(driver.Ready);                          // no v4l2loopback here
            var texts = w.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
            Assert.Contains(driver.Message, texts);
            Button B(string text) => w.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, text));
            // The driver-assistant button must be visible exactly when the problem is that the
            // driver is not installed or not loaded.
            Assert.Equal(driver.Problem is VirtualCameraProblem.NotInstalled or VirtualCameraProblem.NotLoaded, B("Treiber-Assistent öffnen").IsVisible);
            // The start button stays disabled while the driver is not ready.
            Assert.False(B("Kamera starten").IsEnabled);
            w.Close();
        });

        var dir = Directory.CreateTempSubdirectory("jalritec-webcam").FullName;
        using var phone = new StandInPhone.StandInPhone(new StandInPhoneOptions { Port = 0, MdnsPort = 0, PairCode = "123456", Console = false, StateDir = Path.Combine(dir, "phone") });
        phone.Start();
        // The phone confirms as soon as it logs the pairing SAS, so the self test can pair without
        // a person.
        phone.Logged += l => { if (l.Contains("PAIRING SAS")) phone.Execute("confirm"); };
        var raw = Path.Combine(dir, "cam.yuyv");
        var old = Environment.GetEnvironmentVariable("JALRITEC_CONFIG_DIR");
        // The self test uses its own config folder, so it pairs with fresh keys and leaves the
        // program's configuration alone; the finally block restores the old value.
        Environment.SetEnvironmentVariable("JALRITEC_CONFIG_DIR", Path.Combine(dir, "pc"));
        try
        {
            Assert.Equal(0, await WebcamSelfTest.RunAsync(["--webcam-selftest", "127.0.0.1:" + phone.Port, "123456", "--raw-out", raw, "--seconds", "5"]));
            var size = new FileInfo(raw).Length;
            // One 1280×720 frame at two bytes per pixel is 1,843,200 bytes, so the file must hold
            // at least 100 frames and nothing but whole frames.
            Assert.True(size >= 100 * 1280 * 720 * 2 && size % (1280 * 720 * 2) == 0, $"{size} B");
            // After its five seconds the self test turns the camera off.
            Assert.Contains(phone.Lines, l => l.Contains("camera off (pc)"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALRITEC_CONFIG_DIR", old);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    [Fact]
    public void RotationTurnsByTheDeviceAndTheFitIsCenteredEvenAndMapsFocusBack()
    {
        Assert.Equal(90, Webcam.Rotation(90, false, 44));         // 44° rounds down
        Assert.Equal(180, Webcam.Rotation(90, false, 45));
        Assert.Equal(180, Webcam.Rotation(270, true, 90));        // front camera turns the other way
        Assert.Equal(90, Webcam.Rotation(90, false, 315));        // 315° rounds to 360 = 0
        Assert.Equal(270, Webcam.Rotation(270, false, -1));       // unknown device angle
        Assert.Equal(0, Webcam.Quantize(0, 350));                 // within 60° keeps the held value
        Assert.Equal(90, Webcam.Quantize(0, 70));
        // Quantize keeps the held value while the reading is within 60°: 35 is 55° from 90 and
        // stays 90, and 29 is 61° away and snaps to 0.
        Assert.Equal(90, Webcam.Quantize(90, 35));
        Assert.Equal(0, Webcam.Quantize(90, 29));
        Assert.Equal(180, Webcam.Quantize(180, -1));

        Assert.Equal(new FitRect(0, 0, 1280, 720), Webcam.Fit(1920, 1080, 0, 1280, 720));
        // At 90° the 1920×1080 sensor becomes 1080×1920. Scaled to height 720, its width is 405,
        // rounded to the even 404 and centred at (1280−404)/2 = 438.
        Assert.Equal(new FitRect(438, 0, 404, 720), Webcam.Fit(1920, 1080, 90, 1280, 720));
        // 640×480 keeps its 4:3 shape at 180°, so it fills 960×720, centred at x = 160.
        Assert.Equal(new FitRect(160, 0, 960, 720), Webcam.Fit(640, 480, 180, 1280, 720));
        Assert.Equal(new FitRect(0, 0, 1280, 720), Webcam.Fit(0, 0, 0, 1280, 720));

        // A click in the picture goes back through the turn into the sensor frame; the bars beside it are no focus.
        Assert.Equal((0.5, 0.5), Webcam.MapFocus(1920, 1080, 90, 1280, 720, 0.5, 0.5));
        // x = 438/1280 is the picture's left edge, so its top-left corner maps back through the
        // 90° turn to sensor point (0,1), and through 270° to (1,0).
        Assert.Equal((0.0, 1.0), Webcam.MapFocus(1920, 1080, 90, 1280, 720, 438 / 1280.0, 0));
        Assert.Equal((1.0, 0.0), Webcam.MapFocus(1920, 1080, 270, 1280, 720, 438 / 1280.0, 0));
        Assert.Equal((0.75, 0.75), Webcam.MapFocus(1920, 1080, 180, 1280, 720, 0.25, 0.25));
        // x = 0.1 lies in the bar left of 438/1280 (about 0.342), so there is no focus point.
        Assert.Null(Webcam.MapFocus(1920, 1080, 90, 1280, 720, 0.1, 0.5));
    }

    [Fact]
    public void StartRequestIsFilledInClampedOrRefusedAndTheConfigSnapsToQuarterTurns()
    {
        // With nothing given, the request is filled in with the back camera, 1280×720, 30 fps, 4
        // Mbit/s and torch off.
        Assert.Equal(new WebcamRequest("back", 1280, 720, 30, 4_000_000, false), Webcam.NormalizeStart(null, null, null, null, null, null));
        // 60 fps is cut to 30, and without a bitrate 1920×1080 gets 8 Mbit/s; torch stays as
        // asked.
        Assert.Equal(new WebcamRequest("front", 1920, 1080, 30, 8_000_000, true), Webcam.NormalizeStart("front", 1920, 1080, 60, null, true));
        // 10 fps is raised to 15 and a bitrate of 100 to 500,000.
        Assert.Equal(new WebcamRequest("back", 1280, 720, 15, 500_000, false), Webcam.NormalizeStart("back", 1280, 720, 10, 100, null));
        Assert.Equal(20_000_000, Webcam.NormalizeStart("back", 1280, 720, 30, 5_000_000_000, null)!.Bitrate);
        // An unknown facing, a portrait size or a size not on the list makes NormalizeStart return
        // null.
        Assert.Null(Webcam.NormalizeStart("side", 1280, 720, 30, null, null));
        Assert.Null(Webcam.NormalizeStart("back", 720, 1280, 30, null, null));
        Assert.Null(Webcam.NormalizeStart("back", 1280, 1080, 30, null, null));

        // Parsing and serializing the payload again gives compact JSON, so the whole body,
        // including req and zoom, is compared as one string.
        using var body = JsonDocument.Parse(Webcam.StartPayload(7, Webcam.NormalizeStart("front", 1920, 1080, 25, 6_000_000, null)!, 2.5));
        Assert.Equal("""{"req":7,"facing":"front","width":1920,"height":1080,"fps":25,"bitrate":6000000,"torch":false,"zoom":2.5}""",
            JsonSerializer.Serialize(body.RootElement));

        // Rotations are snapped to a quarter turn in 0–270: -90 becomes 270, 450 becomes 90 and
        // 100 becomes 90.
        foreach (var (sent, got) in new[] { (-90, 270), (450, 90), (100, 90), (0, 0) })
            Assert.Equal(got, Webcam.ParseConfig(Webcam.BuildConfig(1280, 720, 30, sent, "back", [0, 0, 0, 1, 0x67]))!.Rotation);
        // A config built and parsed again keeps facing, size and fps, plus the five codec bytes
        // passed in.
        var cfg = Webcam.ParseConfig(Webcam.BuildConfig(1920, 1080, 24, 0, "front", [0, 0, 0, 1, 0x67]))!;
        Assert.Equal(("front", 1920, 1080, 24, 5), (cfg.Facing, cfg.Width, cfg.Height, cfg.Fps, cfg.Csd.Length));
        Assert.Null(Webcam.ParseConfig([0, 0, 0, 9, (byte)'{']));   // length beyond the payload
    }
}
