using System.Text.Json;

namespace JalriTec.Core;

/// <summary>Incoming file transfer: msg 26 OPEN {name,size,req?}, 27 CHUNK, 28 CLOSE {cancel?},
/// answered by 29 ACK {ok,name,error?}.
/// Started/Completed/Failed/Progress concern user files; Fetched/FetchFailed/FetchProgress
/// concern requested transfers (req).</summary>
public sealed class IncomingFiles : IDisposable
{
    private readonly Func<string> _dir;        // folder of user files, created at first use
    private readonly Action<int, object> _sendJson;
    private System.IO.FileStream? _out;
    private long _size, _written;
    private string? _error;
    private bool _active;
    private int? _req;           // request id of a fetch, null for a user file
    private string? _target;     // resolved target path of a fetch
    private string _partPath = "", _name = "";

    /// <summary>A user file transfer started: (name, size in bytes).</summary>
    public event Action<string, long>? Started;
    /// <summary>User file arrived: local path.</summary>
    public event Action<string>? Completed;
    /// <summary>Transfer aborted: sender cancel, I/O error, wrong size.</summary>
    public event Action<string, string>? Failed;
    /// <summary>Progress 0 to 1.</summary>
    public event Action<double>? Progress;
    /// <summary>Fetch delivered: (req, path).</summary>
    public event Action<int, string>? Fetched;
    /// <summary>Fetch failed: (req, reason).</summary>
    public event Action<int, string>? FetchFailed;
    /// <summary>Fetch progress 0 to 1.</summary>
    public event Action<int, double>? FetchProgress;
    /// <summary>Maps a fetch request id to its target path, or null to cancel the transfer.</summary>
    public Func<int, string?>? ResolveTarget { get; set; }

    public IncomingFiles(Func<string> dir, Action<int, object> sendJson) { _dir = dir; _sendJson = sendJson; }

    /// <summary>Processes a frame of a transfer. True if 26–28.</summary>
    public bool Handle(int type, byte[]? payload)
    {
        switch (type)
        {
            case Protocol.TFileOpen: Open(payload); return true;
            case Protocol.TFileChunk: Chunk(payload); return true;
            case Protocol.TFileClose: Close(payload); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Every OPEN sets _active, even on the error paths below, so the following CLOSE still sends
    /// an ACK carrying the error.
    /// </summary>
    private void Open(byte[]? payload)
    {
        // A new OPEN during a running transfer reports that transfer as "aborted" and deletes its
        // part file.
        Abort();
        _active = true; _error = null; _written = 0;
        _req = null; _target = null;
        try
        {
            // A null payload parses as empty input, which throws and ends as "bad-request".
            using var doc = JsonDocument.Parse(payload ?? []);
            var root = doc.RootElement;
            _name = Sanitize(root.TryGetProperty("name", out var n) ? n.GetString() : null);
            // A missing or non-integer size becomes -1, which is rejected below.
            _size = root.TryGetProperty("size", out var s) && s.TryGetInt64(out var v) ? v : -1;
            if (root.TryGetProperty("req", out var rq) && rq.TryGetInt32(out var r)) _req = r;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            _name = "Datei"; _size = -1; _error = "bad-request"; return;
        }
        if (_size < 0) { _error = "bad-request"; return; }
        if (_req is int req)
        {
            _target = ResolveTarget?.Invoke(req);
            // Without a ResolveTarget, every fetch is answered as "cancelled".
            if (_target is null) { _error = "cancelled"; return; }
        }
        try
        {
            var dir = _target is null ? _dir() : Path.GetDirectoryName(_target)!;
            Directory.CreateDirectory(dir);
            // Pre-flight space check with 16 MB headroom.
            try
            {
                // A 100 MB file needs 116 MB free. Failures of the check itself are swallowed and
                // do not block the transfer.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
                if (drive.AvailableFreeSpace < _size + 16L * 1024 * 1024) { _error = "space"; return; }
            }
            catch { }
            // The hidden part file lives in the destination folder, and CreateNew never overwrites
            // an existing file.
            _partPath = Path.Combine(dir, "." + Guid.NewGuid().ToString("N")[..12] + ".jalritec-part");
            _out = new FileStream(_partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
            if (_req is null) Started?.Invoke(_name, _size);
        }
        catch (Exception) { _error = "io"; }
    }

    private void Chunk(byte[]? payload)
    {
        if (!_active || _error is not null || _out is null) return;
        // A chunk that would go past the declared size fails the transfer before anything is
        // written.
        if (_written + (payload?.Length ?? 0) > _size) { _error = "size"; DropPart(); return; }
        try
        {
            _out.Write(payload!);
            _written += payload!.Length;
            // Empty files skip progress to avoid dividing by zero.
            if (_size > 0)
            {
                if (_req is int req) FetchProgress?.Invoke(req, (double)_written / _size);
                else Progress?.Invoke((double)_written / _size);
            }
        }
        catch (Exception) { _error = "io"; DropPart(); }
    }

    private void Close(byte[]? payload)
    {
        // A CLOSE without an active transfer is ignored and gets no ACK.
        if (!_active) return;
        _active = false;
        // Cancel is read only when no earlier error exists, so an earlier error wins.
        if (payload is { Length: > 0 } && _error is null)
        {
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("cancel", out var c) && c.ValueKind == JsonValueKind.True)
                    _error = "cancelled";
            }
            catch (JsonException) { /* a malformed close is treated as a plain close */ }
        }
        string? finalPath = null;
        // A transfer that ends short of the declared size fails as "size".
        if (_error is null && _written != _size) _error = "size";
        if (_error is null && _out is { } writer)
        {
            try
            {
                // Flushes through to disk before the rename, so the final file is complete.
                writer.Flush(true);
                writer.Dispose(); _out = null;
                if (_target is { } known)
                {
                    // Fetch: replace the already chosen target.
                    finalPath = known;
                    File.Move(_partPath, finalPath, overwrite: true);
                }
                else
                {
                    // The user folder never overwrites: "a.txt" may become "a (2).txt".
                    finalPath = UniquePath(_dir(), _name);
                    File.Move(_partPath, finalPath);
                }
            }
            catch (Exception) { _error = "io"; }
        }
        if (_error is not null) DropPart();
        // The ACK goes out before any event. On success it names the final file, which can differ
        // from the sent name.
        _sendJson(Protocol.TFileResult, _error is null ? new { ok = true, name = Path.GetFileName(finalPath) }
                                    : new { ok = false, name = _name, error = _error });
        if (_req is int req)
        {
            if (_error is null) Fetched?.Invoke(req, finalPath!);
            else FetchFailed?.Invoke(req, _error);
        }
        else if (_error is null) Completed?.Invoke(finalPath!);
        else Failed?.Invoke(_name, _error);
    }

    /// <summary>Connection dropped: throw away the partial file and end the transfer.</summary>
    public void Abort()
    {
        // A transfer that already has an error raises no event here.
        if (_active && _error is null && _out is not null)
        {
            if (_req is int req) FetchFailed?.Invoke(req, "aborted");
            else Failed?.Invoke(_name, "aborted");
        }
        _active = false;
        DropPart();
    }

    private void DropPart()
    {
        try { _out?.Dispose(); } catch { }
        _out = null;
        if (_partPath.Length > 0) { try { File.Delete(_partPath); } catch { } _partPath = ""; }
    }

    /// <summary>Sender-provided file name to safe file name: no path parts, no illegal
    /// characters, no reserved device name, short enough for every tool.</summary>
    public static string Sanitize(string? name)
    {
        name ??= "";
        // Only the last path segment survives: "../../x" becomes "x".
        name = name.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0) name = name[(slash + 1)..];
        var sb = new System.Text.StringBuilder();
        foreach (var raw in name)
        {
            char c = raw;
            if (char.IsControl(c) || c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')
                c = '_';
            sb.Append(c);
        }
        name = sb.ToString().Trim();
        // Leading dots are removed so no hidden or ".." name remains, and trailing dots and spaces
        // are removed as well.
        name = name.TrimStart('.').TrimEnd('.', ' ');
        if (name.Length > 180)
        {
            var ext = Path.GetExtension(name);   // keep a meaningful extension
            if (ext.Length > 16) ext = "";
            // Caps the name at 180 characters: a 200-character name ending in ".pdf" keeps 176
            // characters plus ".pdf". Extensions longer than 16 characters are dropped.
            name = name[..(180 - ext.Length)] + ext;
        }
        var stem = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
        // "con.txt" becomes "_con.txt", as do COM and LPT followed by a digit.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
            name = "_" + name;
        return name.Length == 0 ? "Datei" : name;
    }

    /// <summary>Unique path: name, name (2), name (3), …</summary>
    public static string UniquePath(string dir, string name)
    {
        var candidate = Path.Combine(dir, name);
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // Counts upward until a free name is found, with no upper limit.
        for (int i = 2; ; i++)
        {
            candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    public void Dispose() => Abort();
}
