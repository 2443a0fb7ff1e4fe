using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriTec.Core;

// Phone → Rechner: ein Bild für die Zwischenablage empfangen.
//
// Der Empfänger zählt mit und prüft drei Dinge, bevor er ein Bild
// weitergibt: die Größe (höchstens 8 MiB, genau die angekündigte Zahl),
// die Sorte (png oder jpeg, an den Bytes selbst erkannt) und den
// SHA-256-Hash aus dem Deckel. Was nicht passt, fällt lautlos weg.
//
// LastRejected hält den letzten Grund, warum ein Bild nicht hinein
// durfte — ein Diagnosefeld für den Test.
public sealed class ClipImageReceiver
{
    public event Action<ClipImage>? Received;
    public string? LastRejected { get; private set; }

    string _mime = "";
    string _hash = "";
    long _size = -1;
    int _w;
    int _h;
    MemoryStream? _buf;

    // True = ein ClipImage-Rahmen (Rumpf 70/71/72)
    public bool Handle(int type, byte[] payload)
    {
        switch (type)
        {
            case Protocol.TClipImageOpen: Open(payload); return true;
            // Chunks count only while a header is open. After any rejection the buffer is null, so
            // the rest of that image's chunks are silently dropped.
            case Protocol.TClipImageChunk:
                // Bytes zählen, bevor sie Platz nehmen: mehr als angekündigt
                // wird am Eintritt verwehrt, nicht am Ende
                if (_buf != null && _buf.Length + payload.Length > _size) Reject("size");
                else                                                       _buf?.Write(payload);
                return true;
            case Protocol.TClipImageClose: Close(payload); return true;
            default: return false;
        }
    }

    // Den Deckel lesen; nichts gepuffert, bevor der Deckel steht. Jedes
    // Nein ist ein benannter Grund — der Test darf sehen, warum nichts kam.
    void Open(byte[] payload)
    {
        // Drop any earlier buffer first. Every rejection below leaves it null, so no chunk is kept
        // for a bad header.
        _buf = null;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var e = doc.RootElement;
            _mime = e.TryGetProperty("mime", out var m) ? m.GetString() ?? "" : "";
            // A missing or non-integer size becomes -1, which the range check rejects.
            _size = e.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : -1;
            // Lowercased so it compares equal to the lowercase hex from ClipImage.HashOf.
            _hash = e.TryGetProperty("hash", out var h)
                ? (h.GetString() ?? "").ToLowerInvariant() : "";
            // Width and height default to 0 and are only passed on, never checked.
            _w = e.TryGetProperty("width", out var wi) && wi.TryGetInt32(out var wv)
                ? wv : 0;
            _h = e.TryGetProperty("height", out var hi) && hi.TryGetInt32(out var hv)
                ? hv : 0;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            Reject("bad-request"); return;
        }
        if (_mime is not ("image/png" or "image/jpeg")) Reject("mime");
        else if (_size is <= 0 or > Protocol.ClipImageMax) Reject("size");
        // Der Hash muss als 64 Hex-Zeichen dastehen
        else if (_hash.Length != 64 || !_hash.All(Uri.IsHexDigit)) Reject("bad-request");
        else                                                       _buf = new MemoryStream((int)_size);
    }

    // Der Rahmen ist zu Ende: Abbruch, Größe, Sorte, dann Hash
    void Close(byte[] payload)
    {
        // Take the buffer and clear it before checking, so a repeated close or late chunks find
        // nothing.
        var buf = _buf; _buf = null;
        if (buf == null) return;                // kein Deckel — nichts zu schließen

        if (payload.Length != 0)
        {
            try { using var doc = JsonDocument.Parse(payload);
                  if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                      doc.RootElement.TryGetProperty("cancel", out var c) &&
                      c.ValueKind == JsonValueKind.True) { Reject("cancelled"); return; } }
            catch (JsonException) {}            // kein lesbarer Abbruch — die Prüfungen entscheiden
        }

        var got = buf.ToArray();
        // Only a short image fails here; overshoot was already refused at entry.
        if (got.LongLength != _size) { Reject("size"); return; }
        // Sniff returns null for unknown bytes, which never equals an accepted mime.
        if (ClipImage.Sniff(got) != _mime) { Reject("magic"); return; }
        var image = new ClipImage(_mime, got, _w, _h);
        if (image.Hash != _hash) { Reject("hash"); return; }
        // Success clears the previous reason.
        LastRejected = null;
        Received?.Invoke(image);
    }

    void Reject(string why) { _buf = null; LastRejected = why; }
}
