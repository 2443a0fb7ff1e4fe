using System.Text;
using JalriTec.Core;
using JalriTec.StandInPhone;
using Xunit;

namespace JalriTec.Tests;

/// <summary>J8–J10 in the running program: files to the phone, files from the phone, the phone's recent files.</summary>
[Collection("App")]
public sealed class FileTests : IAsyncLifetime
{
    readonly string _dir = Directory.CreateTempSubdirectory("jalritec-files").FullName;
    StandInPhone.StandInPhone _phone = null!;
    string _key = "";
    static AppHost Host => HeadlessApp.Host;

    public async Task InitializeAsync()
    {
        _phone = await HeadlessApp.PairPhoneAsync(Path.Combine(_dir, "phone"));
        _key = Convert.ToBase64String(_phone.PublicKey);
    }

    public Task DisposeAsync()
    {
        Host.Connection.Forget(_key);
        _phone.Dispose();
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fills size bytes with i * 7 truncated to a byte; for example, byte 37 is 259 mod 256 = 3.
    /// The repeating pattern lets a byte-for-byte comparison catch misplaced data.
    /// </summary>
    string Write(string name, int size)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task J8_PickedFilesGoOneAfterAnotherAndARefusalShowsItsReason()
    {
        var seen = new List<string>();
        Action track = () => seen.Add(Host.Activity);
        // Records every activity text as it changes, so the transient progress lines can be
        // checked afterwards.
        await HeadlessApp.Run(() => Host.Changed += track);
        // 3 << 20 = 3,145,728 bytes.
        var a = Write("a.bin", 3 << 20);
        var b = Write("b.txt", 10);
        Directory.CreateDirectory(Path.Combine(_dir, "ordner"));
        // The picker and a drop both hand their local paths to SendFiles.
        await HeadlessApp.Run(() => Host.SendFiles([a, Path.Combine(_dir, "ordner"), b]));
        // Only the two files count; the folder is skipped, and the summary mentions that. The wait
        // allows up to 30 seconds.
        await HeadlessApp.Until(() => Host.Activity.StartsWith("2 Dateien gesendet"), 30);
        Assert.EndsWith("Ordner wurden übersprungen.", Host.Activity);
        await HeadlessApp.Run(() => Host.Changed -= track);
        Assert.Contains(seen, s => s.StartsWith("Sende 1/2: a.bin … ") && s.EndsWith(" %"));
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(_phone.ReceivedDir, "a.bin")));
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(_phone.ReceivedDir, "b.txt")));

        // Once the phone stops accepting, the refusal's reason appears in the activity text.
        _phone.Execute("accept off");
        await HeadlessApp.Run(() => Host.SendFiles([b]));
        await HeadlessApp.Until(() => Host.Activity == "Nicht gesendet – b.txt: disabled");
    }

    [Fact]
    public async Task J9_AFileFromThePhoneLandsInDownloadsAndACancelledOneLeavesNothing()
    {
        var downloads = AppPaths.DownloadsDir;
        var f = Write("vom-handy-i8.bin", 300_000);
        _phone.Execute("send " + f);
        // The activity names the received file and its Downloads subfolder; the bytes must match
        // the original.
        await HeadlessApp.Until(() => Host.Activity == "Empfangen: vom-handy-i8.bin (Downloads/JalriTec)");
        Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(downloads, "vom-handy-i8.bin")));

        var g = Write("abgebrochen-i8.bin", 300_000);
        _phone.Execute("send " + g + " cancel");
        // A transfer cancelled by the phone reports the failure and leaves neither the file nor a
        // partial file.
        await HeadlessApp.Until(() => Host.Activity == "Empfang von abgebrochen-i8.bin fehlgeschlagen (cancelled).");
        Assert.False(File.Exists(Path.Combine(downloads, "abgebrochen-i8.bin")));
        Assert.Empty(Directory.GetFiles(downloads, "*.jalritec-part"));
    }

    [Fact]
    public async Task J10_RecentFilesShowThumbsAndOpenAndSaveFetchThemByteForByte()
    {
        var files = Host.PhoneFiles;
        // What the refresh button does, once the refresh that the phone's caps start is over.
        await HeadlessApp.Run(async () => { while (files.Loading) await Task.Delay(20); await files.RefreshAsync(Host.MainWindow); });
        var items = await HeadlessApp.Run(() => files.Items.ToList());
        // The phone's recent files are these three; only images carry a thumbnail.
        Assert.Equal(["Bildschirmfoto.png", "Kamera.jpg", "Notiz.txt"], items.Select(i => i.File.Name).Order());
        Assert.All(items, i => Assert.Equal(i.File.IsImage, i.Thumb is not null));
        var foto = items.Single(i => i.File.Name == "Kamera.jpg");
        var original = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "phone-data", "files", "Kamera.jpg"));

        await HeadlessApp.Run(() => files.OpenAsync(foto, Host.MainWindow));
        // Opening fetches the file into a folder under PhoneFilesManager.CacheRoot and then passes
        // that path to the opener, which logs it.
        Assert.Equal(Path.Combine(PhoneFilesManager.CacheRoot, "Kamerajpg", "Kamera.jpg"), foto.CachedPath);
        Assert.Equal(original, File.ReadAllBytes(foto.CachedPath!));
        // tests/run.sh puts the xdg-open stand-in first on PATH; it records what it was asked to open.
        var opened = Environment.GetEnvironmentVariable("JALRITEC_XDG_OPEN_LOG") ?? "/tmp/jalritec-xdg-open.log";
        await HeadlessApp.Until(() => File.Exists(opened) && File.ReadAllText(opened).Contains(foto.CachedPath!));

        var target = Path.Combine(AppPaths.DownloadsDir, "Kamera.jpg");
        // Deleting any earlier copy first means the byte comparison reads the file from this run.
        if (File.Exists(target)) File.Delete(target);
        await HeadlessApp.Run(() => files.SaveToDownloadsAsync(foto, Host.MainWindow));
        Assert.Equal(original, File.ReadAllBytes(target));
        Assert.Equal("Gespeichert: Kamera.jpg (Downloads/JalriTec)", Host.Activity);

        // A fetch that fails at once, with no phone connected, does not stick to the file; a later one works, also with no window given.
        var note = items.Single(i => i.File.Name == "Notiz.txt");
        // Pause drops the session, so the following open fails at once and must leave CachedPath
        // unset.
        Host.Connection.Pause();
        await HeadlessApp.Until(() => Host.Session == null);
        await HeadlessApp.Run(() => files.OpenAsync(note, Host.MainWindow));
        Assert.Null(note.CachedPath);
        // Kick reconnects; the wait covers the phone's caps arriving before the retry.
        Host.Connection.Kick();
        await HeadlessApp.Until(() => Host.Session is { Caps: not null });
        // A null window must also work for the retried fetch.
        await HeadlessApp.Run(() => files.OpenAsync(note, null));
        Assert.True(note.Ready);
    }
}

/// <summary>The rules J8–J10 rest on: safe names, unique paths, announced sizes, fetch targets.</summary>
public sealed class FileRuleTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("jalritec-file-rules").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void NamesFromThePhoneAreSanitizedAndNeverTakeAnExistingPath()
    {
        // Path parts are dropped, and reserved characters become underscores.
        Assert.Equal("passwd", IncomingFiles.Sanitize("..\\../etc/passwd"));
        Assert.Equal("a_b_c_.txt", IncomingFiles.Sanitize("a:b*c?.txt"));
        // Spaces and dots at both ends are trimmed, a name left empty becomes "Datei", and
        // reserved device names get a leading underscore.
        Assert.Equal("versteckt", IncomingFiles.Sanitize(" .versteckt. "));
        Assert.Equal("Datei", IncomingFiles.Sanitize(".."));
        Assert.Equal("_con.txt", IncomingFiles.Sanitize("con.txt"));
        Assert.Equal("_LPT1", IncomingFiles.Sanitize("LPT1"));
        // 200 x's plus ".pdf" are cut to 180 characters while the extension is kept. A
        // 20-character extension is dropped instead, leaving 180 y's.
        var longName = IncomingFiles.Sanitize(new string('x', 200) + ".pdf");
        Assert.Equal(180, longName.Length);
        Assert.EndsWith("x.pdf", longName);
        Assert.Equal(new string('y', 180), IncomingFiles.Sanitize(new string('y', 200) + "." + new string('z', 20)));

        // A directory named x.txt counts as taken just like the file "x (2).txt", so the next free
        // name is "x (3).txt".
        Directory.CreateDirectory(Path.Combine(_dir, "x.txt"));
        File.WriteAllText(Path.Combine(_dir, "x (2).txt"), "");
        Assert.Equal(Path.Combine(_dir, "x (3).txt"), IncomingFiles.UniquePath(_dir, "x.txt"));
    }

    [Fact]
    public void TransfersKeepToTheirAnnouncedSizeAndFetchesToTheirTarget()
    {
        var acks = new List<string>();
        var files = new IncomingFiles(() => _dir, (_, o) => acks.Add(System.Text.Json.JsonSerializer.Serialize(o)));
        string? failed = null, done = null, fetchFailed = null;
        files.Failed += (_, e) => failed = e;
        files.Completed += p => done = p;
        files.FetchFailed += (_, e) => fetchFailed = e;
        void Send(string open, byte[] close, params byte[][] chunks)
        {
            files.Handle(Protocol.TFileOpen, Encoding.UTF8.GetBytes(open));
            foreach (var c in chunks) files.Handle(Protocol.TFileChunk, c);
            files.Handle(Protocol.TFileClose, close);
        }
        string[] Landed() => Directory.GetFiles(_dir).Select(Path.GetFileName).ToArray()!;

        // A chunk beyond the announced size fails with "size", and an open without a size fails
        // with "bad-request".
        Send("{\"name\":\"gross.bin\",\"size\":2}", [], [1, 2, 3]);
        Assert.Equal("size", failed);
        Send("{\"name\":\"ohne.bin\"}", [], [1]);
        Assert.Equal("bad-request", failed);
        // An announced size of long.MaxValue / 2 fails with "space" before any data arrives.
        Send($"{{\"name\":\"riesig.bin\",\"size\":{long.MaxValue / 2}}}", []);
        Assert.Equal("space", failed);
        // A cancel flag in the close payload fails the transfer, acknowledges "cancelled" and
        // leaves no file.
        Send("{\"name\":\"weg.bin\",\"size\":4}", "{\"cancel\":true}"u8.ToArray(), [1, 2]);
        Assert.Equal("cancelled", failed);
        Assert.Contains("\"error\":\"cancelled\"", acks[^1]);
        Assert.Empty(Landed());
        // A zero-byte transfer completes with an empty file.
        Send("{\"name\":\"leer.txt\",\"size\":0}", []);
        Assert.Equal(0, new FileInfo(done!).Length);

        // A fetch nobody asked for is refused; a known one replaces its target.
        Send("{\"name\":\"fremd.jpg\",\"size\":1,\"req\":5}", [], [9]);
        Assert.Equal("cancelled", fetchFailed);
        var target = Path.Combine(_dir, "ziel.jpg");
        File.WriteAllText(target, "alt");
        files.ResolveTarget = req => req == 6 ? target : null;
        // Request 6 overwrites its existing target, and the name the phone sends is not used.
        Send("{\"name\":\"anders.jpg\",\"size\":2,\"req\":6}", [], [4, 5]);
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(target));
        // Only the empty file and the fetched target remain; every failed transfer left nothing.
        Assert.Equal(["leer.txt", "ziel.jpg"], Landed().Order());
    }

    [Fact]
    public async Task AFetchThePhoneRefusesFailsWithItsReason()
    {
        using var fx = new PhoneFixture();
        var s = await fx.PairAsync();
        var gone = new PhoneFile("gibt-es-nicht.jpg", "gibt-es-nicht.jpg", 1, "image/jpeg", 0, "camera", "");
        // The phone refuses an unknown file, and its error code comes back on PhoneFilesException
        // without a file being created.
        var e = await Assert.ThrowsAsync<PhoneFilesException>(() =>
            s.FetchPhoneFileAsync(gone, Path.Combine(_dir, "x.jpg"), null, CancellationToken.None));
        Assert.Equal("not_found", e.Error);
        Assert.False(File.Exists(Path.Combine(_dir, "x.jpg")));
    }
}
