using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace JalriTec.Core;

/// <summary>
/// Empfangs-Zustandsautomat fuer eingehende Datei-Uebertragungen. Der PC ist immer der Empfaenger.
///
/// Der Aufrufer (LinkClient) reicht jeden oberen Rahmen ueber <see cref="Handle"/> hinein, damit die
/// Bibliothek keinen eigenen Lese-Thread besitzt.
/// </summary>
public sealed class IncomingFiles : IDisposable
{
    /// <summary>
    /// Plattenplatz-Reserve, die nach einer Uebertragung noch frei bleiben muss.
    /// </summary>
    private const long SpaceReserve = 16L * 1024 * 1024;

    /// <summary>
    /// Neue Datei: (Name, Groesse).
    /// </summary>
    public event Action<string, long>? Started;

    /// <summary>
    /// Datei fertig auf der Platte: vollstaendiger Pfad.
    /// </summary>
    public event Action<string>? Completed;

    /// <summary>
    /// Abgebrochen: (Name, Grund).
    /// </summary>
    public event Action<string, string>? Failed;

    /// <summary>
    /// Aktuellen Empfangsordner auflösen.
    /// </summary>
    private readonly Func<string> _dir;

    /// <summary>
    /// Antwortrahmen zum Relais senden.
    /// </summary>
    private readonly Action<int, object> _sendJson;

    /// <summary>
    /// Fortschritt des laufenden Empfangs als Bruchteil 0..1.
    /// </summary>
    public event Action<double>? Progress;

    /// <summary>
    /// dir is called again at Close time, so the target folder can change while a transfer is
    /// running.
    /// </summary>
    public IncomingFiles(Func<string> dir, Action<int, object> sendJson)
    {
        _dir = dir;
        _sendJson = sendJson;
    }

    /// <summary>
    /// Rahmen verarbeiten; false, wenn es kein Datei-Rahmen ist.
    /// </summary>
    public bool Handle(int type, byte[] payload)
    {
        switch (type)
        {
            // Type 26 opens, 27 carries data, 28 closes. Close replies with frame 29.
            case 26: Open(payload); break;
            case 27: Chunk(payload); break;
            case 28: Close(payload); break;
            default: return false;
        }
        return true;
    }

    private string _partPath = "";
    private string _name = "";

    private long _size, _written;

    private string? _error; // null = laeuft
    private bool _active;

    private void Open(byte[] payload)
    {
        // A new Open drops any unfinished transfer first. A clean running one is reported as
        // "aborted".
        Abort();
        _active = true;
        _error = null;
        _written = 0;
        try
        {
            using var j = JsonDocument.Parse(payload);
            _name = Sanitize(j.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null);
            _size = j.RootElement.TryGetProperty("size", out var s) && s.TryGetInt64(out var v) ? v : -1;
        }
        catch (JsonException)
        {
            // The transfer stays active with an error. Chunks are then ignored, and Close sends
            // the failure reply.
            _name = "Datei";
            _size = -1;
            _error = "bad-request";
            // Minimalantwort spaeter in Close.
            return;
        }
        // A missing or non-integer size is a bad request. Zero is allowed and gives an empty file.
        if (_size < 0)
        {
            _error = "bad-request";
            return;
        }
        try
        {
            var dir = _dir();
            Directory.CreateDirectory(dir);
            // Platzcheck (Schaetzung; Plattenrennen trotzdem tolerieren → spaeter "space").
            try
            {
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
                // The disk must keep 16 MiB free after the file. For example, a 100 MiB file needs
                // 116 MiB available.
                if (di.AvailableFreeSpace < _size + SpaceReserve)
                {
                    _error = "space";
                    return;
                }
            }
            catch
            {
                /* Laufwerk unbekannt → Versuch auf gut Glueck */
            }
            // The temporary name starts with a dot and uses 12 random hex characters. CreateNew
            // throws if it exists, which ends as "io".
            _partPath = Path.Combine(dir,
                "." + Guid.NewGuid().ToString("N")[..12] + ".jalritec-part");
            _out = new FileStream(_partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
            Started?.Invoke(_name, _size);
        }
        catch (Exception)
        {
            _error = "io";
        }
    }

    /// <summary>
    /// Dateiausgabe.
    /// </summary>
    private FileStream? _out;

    private void Chunk(byte[] payload)
    {
        if (!_active || _error != null || _out == null)
            return;
        // This is checked before writing, so no more than the announced size ever reaches the
        // disk.
        if (_written + payload.Length > _size)
        {
            _error = "size";
            DropPart();
            return;
        }
        try
        {
            _out.Write(payload);
            _written += payload.Length;
            // The guard skips progress for zero-size files, which would otherwise divide by zero.
            if (_size > 0)
                Progress?.Invoke((double)_written / _size);
        }
        catch (Exception)
        {
            _error = "io";
            DropPart();
        }
    }

    private void Close(byte[] payload)
    {
        if (!_active)
            return;
        _active = false;
        // Senderseitiger Abbruch = empfangene Teildatei verwerfen.
        if (payload.Length > 0 && _error == null)
        {
            try
            {
                using var j = JsonDocument.Parse(payload);
                if (j.RootElement.TryGetProperty("cancel", out var c) &&
                    c.ValueKind == JsonValueKind.True)
                    _error = "cancelled";
            }
            catch (JsonException)
            {
            }
        }
        string? result = null;
        if (_error == null && _written != _size)
            _error = "size"; // Abbruch senderseitig oder Draht-Luecke → Teildatei weg
        if (_error == null && _out != null)
        {
            try
            {
                // The data is flushed to disk and the stream closed before the move. The free name
                // is chosen only now, just before renaming.
                _out.Flush(true);
                _out.Dispose();
                _out = null;
                result = UniquePath(_dir(), _name);
                File.Move(_partPath, result);
            }
            catch (Exception)
            {
                _error = "io";
            }
        }
        if (_error != null)
            DropPart();
        // The reply goes out before the local events are raised.
        _sendJson(29, _error != null
            ? new { ok = false, name = _name, reason = _error }
            : (object)new { ok = true, path = Path.GetFileName(result!) });
        if (_error == null)
            Completed?.Invoke(result!);
        else
            Failed?.Invoke(_name, _error);
    }

    /// <summary>
    /// Laufenden Empfang abbrechen (Verbindung aufgeloest). Keine Antwort zur Senderseite; die
    /// Teildatei wird hier direkt aufgeraeumt.
    /// </summary>
    public void Abort()
    {
        // Only a clean running transfer reports "aborted", because failed ones were already
        // reported by Close.
        if (_active && _error == null && _out != null)
            Failed?.Invoke(_name, "aborted");
        _active = false;
        DropPart();
    }

    private void DropPart()
    {
        try
        {
            _out?.Dispose();
        }
        catch
        {
        }
        _out = null;
        // Clearing the path makes repeated calls do nothing, so Abort, Chunk and Close may all
        // call this.
        if (_partPath.Length > 0)
        {
            try
            {
                File.Delete(_partPath);
            }
            catch
            {
            }
            _partPath = "";
        }
    }

    /// <summary>
    /// Dateiname → Dateiname: keine Pfade, keine Steuerzeichen, keine Windows-Reserviertnamen,
    /// kein fuehrender Punkt; Laenge begrenzt.
    /// </summary>
    public static string Sanitize(string? name)
    {
        name ??= "";
        // Basisname: alle Trennzeichen-Varianten weg.
        name = name.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0)
            name = name[(slash + 1)..];
        var sb = new StringBuilder();
        foreach (var ch in name)
        {
            if (char.IsControl(ch) || ch is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
                sb.Append('_');
            else
                sb.Append(ch);
        }
        // Removing leading dots stops hidden names and "..". Trailing dots and spaces are cut as
        // well.
        name = sb.ToString().Trim().TrimStart('.').TrimEnd('.', ' ');
        // Laenge: Stamm begrenzen, Endung mit hoechstens 16 Zeichen behalten.
        if (name.Length > 180)
        {
            var ext = Path.GetExtension(name);
            // Extensions longer than 16 characters are dropped. For example, 200 characters ending
            // in ".txt" become 176 stem characters plus ".txt", which is 180 in total.
            if (ext.Length > 16)
                ext = "";
            name = name[..(180 - ext.Length)] + ext;
        }
        var stem = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
        // Windows: reservierte Namen waeren als Dateiname illegal.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
            (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
            name = "_" + name;
        return name.Length > 0 ? name : "Datei";
    }

    /// <summary>
    /// Existiert der Name schon → " (2)", " (3)", … vor der Endung.
    /// </summary>
    public static string UniquePath(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // Counting starts at 2: "a.txt" becomes "a (2).txt", then "a (3).txt". Folders with the
        // same name are also skipped.
        for (var i = 2;; i++)
        {
            path = Path.Combine(dir, stem + " (" + i + ")" + ext);
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;
        }
    }

    public void Dispose() => Abort();
}
/// <summary>
/// Adaptiver Audio-Jitter-Puffer.
///
/// Der Endpunkt zieht 20-ms-Frames im eigenen Takt. Der Puffer haelt die Zieltiefe (3–5 Frames,
/// 60–100 ms): zu viel → Frames verwerfen. Leer: einmal das gedaempfte letzte Frame, danach Stille,
/// und Ziel erhoehen. Lange ohne Unterlauf → Ziel wieder senken.
/// </summary>
public sealed class JitterBuffer
{
    public const int MinFrames = 3;
    public const int MaxFrames = 5;

    private readonly Queue<byte[]> _q = new();
    private readonly object _lock = new();

    public int Target { get; private set; } = 4;
    public int Underruns { get; private set; }
    public int Dropped { get; private set; }

    private bool _buffering = true;
    private bool _concealed;
    private byte[]? _last;
    private int _okPulls;

    public int Depth
    {
        get
        {
            lock (_lock)
                return _q.Count;
        }
    }

    public void Push(byte[] frame)
    {
        // Short frames are padded with zeros and long ones are cut, so every queued frame is 640
        // bytes.
        if (frame.Length != 640)
        {
            var f = new byte[640];
            Array.Copy(frame, f, Math.Min(frame.Length, f.Length));
            frame = f;
        }
        lock (_lock)
        {
            _q.Enqueue(frame);
            // Frames are dropped only above Target + 4, then the queue is trimmed to Target. With
            // Target 4, the 9th frame drops the 5 oldest.
            if (_q.Count > Target + 4)
                while (_q.Count > Target)
                {
                    _q.Dequeue();
                    Dropped++;
                }
        }
    }

    /// <summary>
    /// Naechstes 20-ms-Frame (640 B).
    /// </summary>
    public byte[] Pull()
    {
        lock (_lock)
        {
            if (_buffering)
            {
                // After start or an underrun, silence is returned until Target frames are queued.
                if (_q.Count < Target)
                    return new byte[640];
                _buffering = false;
            }
            if (_q.Count == 0)
            {
                Underruns++;
                _okPulls = 0;
                _buffering = true;
                // Target rises by one per underrun, at most to 5.
                if (Target < 5)
                    Target++;
                // Nur einmal verdecken (gedaempftes letztes Frame), danach Stille.
                return _last != null && !_concealed ? (_concealed = true, Attenuate(_last)).Item2 : new byte[640];
            }
            _concealed = false;
            var f = _q.Dequeue();
            _last = f;
            // 500 pulls of 20 ms each is about 10 s. Target falls to no less than 3.
            if (++_okPulls >= 500 && Target > 3) // ~10 s unausgeloest → leicht straffer
            {
                Target--;
                _okPulls = 0;
            }
            return f;
        }
    }

    public void Reset()
    {
        // Target and the Underruns and Dropped counters are kept.
        lock (_lock)
        {
            _q.Clear();
            _buffering = true;
            _last = null;
            _okPulls = 0;
        }
    }

    private static byte[] Attenuate(byte[] f)
    {
        var o = new byte[f.Length];
        // The data is read as little-endian 16-bit samples and each is halved. A trailing odd byte
        // stays zero.
        for (var i = 0; i + 1 < f.Length; i += 2)
        {
            var s = (short)(f[i] | (f[i + 1] << 8));
            s = (short)(s / 2);
            o[i] = (byte)s;
            o[i + 1] = (byte)(s >> 8);
        }
        return o;
    }
}
