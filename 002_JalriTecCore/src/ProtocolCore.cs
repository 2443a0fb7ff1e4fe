using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriTec.Core;

/// <summary>
/// Result of an unlock attempt.
/// </summary>
public sealed record UnlockResult(bool Ok, string Reason, string? Detail = null)
{
    public static readonly UnlockResult Success = new(true, null);
    public static UnlockResult Fail(string reason, string? detail = null) => new(false, reason, detail);
}

/// <summary>
/// Tolerant wire deserialization: numbers may arrive as strings, wire names are
/// camelCase. A parse failure returns default rather than throwing.
/// </summary>
public static class Wire
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; a quoted "16000" still
    /// reads into an int.
    /// </summary>
    public static readonly JsonSerializerOptions Read = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Deserialize a wire body. Returns default(T) on any parse error.</summary>
    public static T? Parse<T>(byte[] payload)
    {
        // Only JsonException is caught. A literal JSON null also returns default, so null and
        // malformed input look alike.
        try { return JsonSerializer.Deserialize<T>(payload, Read); }
        catch (JsonException) { return default; }
    }
}

/// <summary>
/// Notification flood guard: re-posting an identical notification is tracked
/// but doesn't ping again.
/// </summary>
public sealed class NotificationTracker
{
    readonly Dictionary<string, (PhoneNotification Notification, string Fingerprint)> _all = new();

    public IReadOnlyCollection<PhoneNotification> Current =>
        _all.Values.Select(v => v.Notification).ToList();

    public PhoneNotification? Get(string key) => _all.TryGetValue(key, out var v) ? v.Notification : null;

    /// <summary>Track a post. Returns true if the caller should show a desktop ping.</summary>
    public bool Post(PhoneNotification n, bool desktopEnabled)
    {
        var fingerprint = $"{n.Title}\u0001{n.Text}\u0001{n.Actions?.Length}";
        // Only the same key with an unchanged fingerprint counts as a repost.
        var reposted = _all.TryGetValue(n.Key, out var prev) && prev.Fingerprint == fingerprint;
        // Stored even when no ping is due, so Get and Current always show the latest post.
        _all[n.Key] = (n, fingerprint);
        return desktopEnabled && !n.Silent && !reposted;
    }

    /// <summary>
    /// After removal the next identical post under this key pings again.
    /// </summary>
    public void Remove(string key) => _all.Remove(key);
}

/// <summary>
/// Secret store that leaves data unchanged; it relies on restrictive file
/// permissions for protection.
/// </summary>
public sealed class FilePermissionSecretStore : ISecretStore
{
    // Protect/Unprotect identity here: file permissions are the protection.
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}

/// <summary>
/// Paired-phone + PC-keypair persistence. Keyed by the phone's public key;
/// each record may carry its wrapped session keys. The PC keypair is persisted
/// encrypted by <see cref="ISecretStore"/>.
/// </summary>
public sealed class Peers
{
    readonly string _dir;
    readonly ISecretStore _secrets;
    readonly string _keyFile, _peersFile;
    /// <summary>
    /// Serializes reads and rewrites of both files within this instance only.
    /// </summary>
    readonly object _lock = new();

    /// <summary>
    /// Raised by Save and Remove after the lock is released; SetKeys does not raise it.
    /// </summary>
    public event Action? Changed;

    public Peers(string dir, ISecretStore secrets)
    {
        _dir = dir; _secrets = secrets;
        SecureFiles.EnsureDirectory(_dir);
        _keyFile = Path.Combine(_dir, "pc-key.bin");
        _peersFile = Path.Combine(_dir, "phones.json");
    }

    public ECDiffieHellman LoadOrCreateKey()
    {
        lock (_lock)
        {
            // An existing file that fails to unwrap or import throws here and is never replaced by
            // a new key.
            if (File.Exists(_keyFile))
            {
                var kp = ECDiffieHellman.Create();
                kp.ImportPkcs8PrivateKey(_secrets.Unprotect(File.ReadAllBytes(_keyFile)), out _);
                return kp;
            }
            var n = Crypto.NewKeyPair();
            SecureFiles.WriteAllBytes(_keyFile, _secrets.Protect(n.ExportPkcs8PrivateKey()));
            return n;
        }
    }

    /// <summary>A paired phone record (public key, phone-supplied name, address, last-seen
    /// time, and the wrapped session keys). Secrets is null until keys have been set.</summary>
    public sealed record Phone(string PublicKey, string Name, string Address, long LastSeen)
    {
        public string? Secrets { get; init; }
        /// <summary>
        /// Zero means no version has been supplied.
        /// </summary>
        public int Version { get; init; }
        /// <summary>
        /// Not serialized; both are decoded from PublicKey on each access and throw on bad base64.
        /// </summary>
        [JsonIgnore] public byte[] PublicKeyBytes => Convert.FromBase64String(PublicKey);
        [JsonIgnore] public string Id => Crypto.PhoneId(PublicKeyBytes);
    }

    /// <summary>The two session keys for one phone: the unlock key and the beacon key.</summary>
    public sealed record PhoneKeys(byte[] UnlockKey, byte[] BeaconKey);

    public List<Phone> All()
    {
        lock (_lock)
        {
            if (!File.Exists(_peersFile)) return new();
            // A missing or unparsable phones.json reads as no phones, and the next write replaces
            // it. A file that cannot be read just now throws, so no write replaces the phones in it.
            try { return JsonSerializer.Deserialize<List<Phone>>(File.ReadAllText(_peersFile)) ?? new(); }
            catch (JsonException) { return new(); }
        }
    }

    public Phone? Find(string publicKey) => All().FirstOrDefault(p => p.PublicKey == publicKey);

    /// <summary>The most recently seen paired phone, or null while there is no paired
    /// phone.</summary>
    public Phone? Primary() => All().OrderByDescending(p => p.LastSeen).FirstOrDefault();

    /// <summary>Insert or update a phone and stamp its last-seen time. A version of 0 keeps
    /// the stored version.</summary>
    public void Save(string publicKey, string name, string address, int version = 0)
    {
        lock (_lock)
        {
            // All() locks again; Monitor locks are reentrant, so this does not deadlock.
            var all = All();
            var existing = all.FirstOrDefault(p => p.PublicKey == publicKey);
            // The record is removed and re-added, so a saved phone moves to the end of the file. A
            // nonzero version replaces the stored one; a new phone with 0 gets 0.
            all = all.Where(p => p.PublicKey != publicKey).ToList();
            // Keep the stored keys when this is just a reconnect (no new keys in the handshake).
            all.Add(new Phone(publicKey, name, address, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                Secrets = existing?.Secrets,
                Version = version != 0 ? version : existing?.Version ?? 0,
            });
            Write(all);
        }
        Changed?.Invoke();
    }

    /// <summary>Store the session keys for a paired phone, wrapped by the secret store and
    /// never written in the clear. Unchanged keys are not written again.</summary>
    public void SetKeys(string publicKey, byte[] unlockKey, byte[] beaconKey)
    {
        lock (_lock)
        {
            var all = All();
            var idx = all.FindIndex(p => p.PublicKey == publicKey);
            // Keys for an unknown phone are dropped; Save must run first.
            if (idx < 0) return;
            var blob = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            {
                ["unlockKey"] = Convert.ToBase64String(unlockKey),
                ["beaconKey"] = Convert.ToBase64String(beaconKey),
            });
            // Lengths aren't checked here; GetKeys returns null unless both keys are 32 bytes.
            var wrapped = Convert.ToBase64String(_secrets.Protect(blob));
            // The dictionary serializes in insertion order, so equal keys give equal blobs when
            // Protect is deterministic.
            if (all[idx].Secrets == wrapped) return; // unchanged re-send
            // Null when no keys are stored or they can't be read; the write then proceeds.
            var cur = GetKeys(all[idx]);
            // Same key material in a different wrapping is not a rotation: skip the write.
            if (cur is not null && Crypto.Same(cur.UnlockKey, unlockKey) && Crypto.Same(cur.BeaconKey, beaconKey))
                return;
            all[idx] = all[idx] with { Secrets = wrapped };
            Write(all);
        }
    }

    public PhoneKeys? GetKeys(string publicKey) =>
        Find(publicKey) is { } p ? GetKeys(p) : null;

    public PhoneKeys? GetKeys(Phone p)
    {
        if (string.IsNullOrEmpty(p.Secrets)) return null;
        // Any unwrap, base64 or missing-field failure returns null, the same as no keys.
        try
        {
            var json = _secrets.Unprotect(Convert.FromBase64String(p.Secrets));
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (d is null) return null;
            var u = Convert.FromBase64String(d["unlockKey"]);
            var b = Convert.FromBase64String(d["beaconKey"]);
            return u.Length == 32 && b.Length == 32 ? new PhoneKeys(u, b) : null;
        }
        catch { return null; }
    }

    public void Remove(string publicKey)
    {
        // An unknown key still rewrites the file and raises Changed.
        lock (_lock) Write(All().Where(p => p.PublicKey != publicKey).ToList());
        Changed?.Invoke();
    }

    /// <summary>
    /// Default options write PascalCase names, matching how All reads them back.
    /// </summary>
    void Write(List<Phone> list) =>
        SecureFiles.WriteAllText(_peersFile, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
}

/// <summary>
/// Atomic file replace with restrictive mode: write to .tmp with 0600, move
/// into place, so a crash leaves either the old or new file complete.
/// </summary>
public static class SecureFiles
{
    public static void EnsureDirectory(string dir)
    {
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows())
        {
            // Also applied to an existing directory; failure, such as not owning it, is ignored.
            try { File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
            catch { }
        }
    }

    public static void WriteAllText(string path, string text) =>
        WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes(text));

    public static void WriteAllBytes(string path, byte[] data)
    {
        // Peers writes under its lock, so its writers never share this temp file concurrently.
        var tmp = path + ".tmp";
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(tmp, data);
        }
        else
        {
            // Create with an explicit mode rather than create-then-chmod: there is no
            // window where a secrets file exists at its default (umask-derived, typically
            // world-readable) permissions.
            using var fs = new FileStream(tmp, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
            fs.Write(data);
            // Contents reach disk before the rename, so the moved file is complete.
            fs.Flush(flushToDisk: true);
            // UnixCreateMode applies only on creation; a leftover .tmp would keep its old mode.
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        // Replaces the target by rename, so readers see the old file or the new one.
        File.Move(tmp, path, overwrite: true);
    }
}
