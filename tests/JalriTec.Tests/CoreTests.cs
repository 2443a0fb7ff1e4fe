/*
 * Unit tests for the connection's building blocks and on-disk state: key agreement and session
 * derivation, sealed frames, address parsing, storage of paired phones and settings, repost
 * tracking for notifications, clipboard image reception and incoming files. Each class that writes
 * files gets a fresh temporary directory per test, because xUnit creates a new instance for every
 * test, and deletes it in Dispose. The receive tests feed protocol messages by hand in open,
 * chunk, close order and read the results through events, acknowledgements or LastRejected.
 */
using System.Security.Cryptography;
using System.Text;
using JalriTec.Core;
using Xunit;

namespace JalriTec.Tests;

/// <summary>Die Regeln, auf denen die Verbindung ruht: Schlüssel, Rahmen, Adressen.</summary>
public class LinkRuleTests
{
    [Fact]
    public void BothSidesDeriveTheSameKeysOnlyWithTheSameCode()
    {
        using ECDiffieHellman pc = Crypto.NewKeyPair(), pcEph = Crypto.NewKeyPair(), phone = Crypto.NewKeyPair(), phoneEph = Crypto.NewKeyPair();
        // The transcript hash binds both handshake messages under Protocol.TranscriptLabel; both
        // sides derive from the same value.
        var th = Crypto.Sha256(Protocol.TranscriptLabel, Encoding.ASCII.GetBytes("msg1"), Encoding.ASCII.GetBytes("msg2"));
        // PcDh and PhoneDh list the same four shared secrets in the same order, each computed from
        // the other side's public key, so both derivations get identical input.
        byte[][] PcDh() => [Crypto.Dh(pcEph, Crypto.PublicBytes(phoneEph)), Crypto.Dh(pc, Crypto.PublicBytes(phoneEph)),
                            Crypto.Dh(pcEph, Crypto.PublicBytes(phone)), Crypto.Dh(pc, Crypto.PublicBytes(phone))];
        byte[][] PhoneDh() => [Crypto.Dh(phoneEph, Crypto.PublicBytes(pcEph)), Crypto.Dh(phoneEph, Crypto.PublicBytes(pc)),
                               Crypto.Dh(phone, Crypto.PublicBytes(pcEph)), Crypto.Dh(phone, Crypto.PublicBytes(pc))];
        var a = Crypto.DeriveSession(th, PcDh(), "123456");
        var b = Crypto.DeriveSession(th, PhoneDh(), "123456");
        Assert.Equal(a.C2P, b.C2P);
        Assert.Equal(a.ConfirmP, b.ConfirmP);
        Assert.Equal(a.Sas, b.Sas);
        Assert.Matches("^[0-9]{6}$", a.Sas);
        // The two directions get different keys.
        Assert.NotEqual(a.C2P, a.P2C);

        // Only the code differs here, yet the confirmation values no longer match.
        var wrong = Crypto.DeriveSession(th, PhoneDh(), "654321");
        Assert.False(Crypto.Same(a.ConfirmC, wrong.ConfirmC));
        // Hashing the transcript once more changes the derived keys.
        var otherTranscript = Crypto.DeriveSession(Crypto.Sha256(th), PcDh(), "123456");
        Assert.False(Crypto.Same(a.C2P, otherTranscript.C2P));
    }

    [Fact]
    public void SealedFramesOpenOnlyWithTheirKeyCounterAndDirection()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = Encoding.UTF8.GetBytes("\u0019Hallo");
        // The frame is sealed with counter 7. Opening it with counter 8, with a fourth argument of
        // 1, after one flipped bit, or from a 5-byte buffer each throws.
        var sealed_ = Crypto.Seal(key, 7, plain);
        Assert.Equal(plain, Crypto.Open(key, 7, sealed_));
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(key, 8, sealed_));
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(key, 7, sealed_, 1));
        sealed_[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(key, 7, sealed_));
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(key, 7, new byte[5]));
    }

    [Fact]
    public void AddressesParseWithDefaultPortBracketsAndRefusals()
    {
        // Surrounding spaces are trimmed and a missing port becomes 8787; an IPv6 literal needs
        // brackets only when it carries a port.
        Assert.Equal(("192.168.1.20", 8787), ConnectionManager.ParseAddress(" 192.168.1.20 "));
        Assert.Equal(("10.0.0.2", 9000), ConnectionManager.ParseAddress("10.0.0.2:9000"));
        Assert.Equal(("::1", 9000), ConnectionManager.ParseAddress("[::1]:9000"));
        Assert.Equal(("fe80::1", 8787), ConnectionManager.ParseAddress("fe80::1"));
        // A port above the valid range, a non-numeric port, a space inside the text and empty
        // input all give (null, 0).
        Assert.Equal((null, 0), ConnectionManager.ParseAddress("host:99999"));
        Assert.Equal((null, 0), ConnectionManager.ParseAddress("host:abc"));
        Assert.Equal((null, 0), ConnectionManager.ParseAddress("a b"));
        Assert.Equal((null, 0), ConnectionManager.ParseAddress(""));
        // WithPort adds 8787 and brackets an IPv6 literal, so the port separator stays
        // unambiguous.
        Assert.Equal("[fe80::1]:8787", ConnectionManager.WithPort("fe80::1"));
        Assert.Equal("10.0.0.2:8787", ConnectionManager.WithPort("10.0.0.2"));
    }
}

/// <summary>Gekoppelte Handys und Einstellungen auf der Platte.</summary>
public class StoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jalritec-store").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void PeersKeepKeysAcrossSavesAndReadABrokenFileAsEmpty()
    {
        var peers = new Peers(_dir, new FilePermissionSecretStore());
        using var key = peers.LoadOrCreateKey();
        // A second Peers on the same directory loads the same key pair instead of creating a new
        // one.
        using (var again = new Peers(_dir, new FilePermissionSecretStore()).LoadOrCreateKey())
            Assert.Equal(Crypto.PublicBytes(key), Crypto.PublicBytes(again));

        var pub = Convert.ToBase64String(Crypto.PublicBytes(Crypto.NewKeyPair()));
        peers.SetKeys(pub, new byte[32], new byte[32]);      // unbekanntes Handy: verworfen
        Assert.Null(peers.GetKeys(pub));
        // Saves with version 3; the later Save without a version renames the phone but keeps 3.
        peers.Save(pub, "Handy", "127.0.0.1:8787", 3);
        byte[] u = RandomNumberGenerator.GetBytes(32), b = RandomNumberGenerator.GetBytes(32);
        peers.SetKeys(pub, u, b);
        peers.Save(pub, "Pixel", "127.0.0.1:8787");
        var p = peers.Primary()!;
        Assert.Equal(("Pixel", 3), (p.Name, p.Version));
        Assert.Equal(u, peers.GetKeys(pub)!.UnlockKey);
        Assert.Equal(b, peers.GetKeys(pub)!.BeaconKey);
        // A phones file that cannot be read just now fails the save instead of dropping the phones in it.
        using (File.Open(Path.Combine(_dir, "phones.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => peers.Save(Convert.ToBase64String(Crypto.PublicBytes(Crypto.NewKeyPair())), "Zweites", "127.0.0.1:8787"));
        Assert.Equal(u, peers.GetKeys(pub)!.UnlockKey);
        peers.Remove(pub);
        Assert.Empty(peers.All());

        // A file that is not valid JSON reads as no phones.
        File.WriteAllText(Path.Combine(_dir, "phones.json"), "{kaputt");
        Assert.Empty(peers.All());
    }

    [Fact]
    public void SettingsSurviveAReload()
    {
        var store = new SettingsStore(_dir);
        // Only the three changed fields are written; AutoConnect, left untouched, keeps its
        // default true after the reload.
        store.Update(s => { s.ClipboardSync = false; s.ManualAddress = "127.0.0.1:8787"; s.UnlockRssi = -60; });
        var again = new SettingsStore(_dir).Value;
        Assert.False(again.ClipboardSync);
        Assert.Equal("127.0.0.1:8787", again.ManualAddress);
        Assert.Equal(-60, again.UnlockRssi);
        Assert.True(again.AutoConnect);
    }
}

/// <summary>Benachrichtigungen, Zwischenablage-Bilder und eingehende Dateien.</summary>
public class ReceiveRuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jalritec-recv").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    private static PhoneNotification Note(string text, bool silent = false) =>
        new("k1", "org.chat", "Chat", "Anna", text, 0, null, [new NotificationAction(1, "Antworten", true)], silent);

    [Fact]
    public void AnUnchangedRepostDoesNotPingAgain()
    {
        // Post returns whether to alert. A new or changed text alerts and an identical repost does
        // not. A false second argument or a silent note gives false. After Remove the same text
        // alerts again, and Get returns the latest post.
        var t = new NotificationTracker();
        Assert.True(t.Post(Note("Hallo"), true));
        Assert.False(t.Post(Note("Hallo"), true));
        Assert.True(t.Post(Note("Hallo?"), true));
        Assert.False(t.Post(Note("neu"), false));
        Assert.False(t.Post(Note("still", silent: true), true));
        t.Remove("k1");
        Assert.True(t.Post(Note("still"), true));
        Assert.Equal("still", t.Get("k1")!.Text);
    }

    /// <summary>
    /// A 64 + extra byte buffer whose leading bytes match an image/png type; the rest stays zero.
    /// </summary>
    private static byte[] Png(int extra)
    {
        var d = new byte[64 + extra];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(d, 0);
        return d;
    }

    /// <summary>
    /// Feeds one open, the chunks and a close to the same receiver and reports LastRejected, or
    /// "ok" when it is null.
    /// </summary>
    private static string Receive(ClipImageReceiver r, byte[] open, params byte[][] chunks)
    {
        r.Handle(Protocol.TClipImageOpen, open);
        foreach (var c in chunks) r.Handle(Protocol.TClipImageChunk, c);
        r.Handle(Protocol.TClipImageClose, []);
        return r.LastRejected ?? "ok";
    }

    [Fact]
    public void ClipImagesAreCheckedForSizeKindAndHash()
    {
        var r = new ClipImageReceiver();
        ClipImage? got = null;
        r.Received += i => got = i;
        var img = new ClipImage("image/png", Png(10), 4, 3);
        // Data split at byte 30 into two chunks must be reassembled with the announced hash and
        // size.
        Assert.Equal("ok", Receive(r, img.OpenPayload(), img.Data[..30], img.Data[30..]));
        Assert.Equal(img.Hash, got!.Hash);
        Assert.Equal((4, 3), (got.Width, got.Height));

        var liar = new ClipImage("image/jpeg", Png(0), 1, 1);
        // PNG bytes announced as image/jpeg fail the content check, and a trailing extra byte
        // exceeds the announced size.
        Assert.Equal("magic", Receive(r, liar.OpenPayload(), liar.Data));
        Assert.Equal("size", Receive(r, img.OpenPayload(), img.Data, [1]));
        var other = Png(10);
        other[^1] = 1;
        // Same length but a changed last byte fails the hash check.
        Assert.Equal("hash", Receive(r, img.OpenPayload(), other));
        var huge = Encoding.UTF8.GetBytes($"{{\"mime\":\"image/png\",\"size\":{Protocol.ClipImageMax + 1},\"hash\":\"{img.Hash}\"}}");
        // A size over Protocol.ClipImageMax is rejected from the open alone, with no chunks sent.
        Assert.Equal("size", Receive(r, huge));
    }

    [Fact]
    public void IncomingFilesLandUniqueAndFetchesLandAtTheirTarget()
    {
        var acks = new List<string>();
        // The directory provider gives the destination, and the second callback records each
        // acknowledgement as JSON.
        var files = new IncomingFiles(() => _dir, (t, o) => acks.Add(System.Text.Json.JsonSerializer.Serialize(o)));
        string? done = null, failed = null;
        files.Completed += p => done = p;
        files.Failed += (n, e) => failed = e;
        void Send(string open, params byte[][] chunks)
        {
            files.Handle(Protocol.TFileOpen, Encoding.UTF8.GetBytes(open));
            foreach (var c in chunks) files.Handle(Protocol.TFileChunk, c);
            files.Handle(Protocol.TFileClose, []);
        }
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "alt");
        // "../a.txt" is reduced to a.txt; since that file exists, the transfer lands as "a
        // (2).txt".
        Send("{\"name\":\"../a.txt\",\"size\":3}", "neu"u8.ToArray());
        Assert.Equal(Path.Combine(_dir, "a (2).txt"), done);
        Assert.Equal("neu", File.ReadAllText(done!));

        // Four bytes for an announced five fail with "size", and the acknowledgement carries the
        // same error.
        Send("{\"name\":\"b.txt\",\"size\":5}", "kurz"u8.ToArray());
        Assert.Equal("size", failed);
        Assert.Contains("\"error\":\"size\"", acks[^1]);

        var target = Path.Combine(_dir, "cache", "foto.jpg");
        string? fetched = null;
        // Request 9 resolves to a file in a cache folder that nothing has created, so writing the
        // fetch creates it.
        files.ResolveTarget = req => req == 9 ? target : null;
        files.Fetched += (req, p) => fetched = p;
        Send("{\"name\":\"foto.jpg\",\"size\":2,\"req\":9}", [1, 2]);
        Assert.Equal(target, fetched);
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(target));

        files.Handle(Protocol.TFileOpen, "{\"name\":\"c.bin\",\"size\":4}"u8.ToArray());
        files.Handle(Protocol.TFileChunk, [1, 2]);
        // Aborting mid-transfer reports "aborted" and leaves no partial file behind.
        files.Abort();
        Assert.Equal("aborted", failed);
        Assert.Empty(Directory.GetFiles(_dir, "*.jalritec-part"));
    }
}
