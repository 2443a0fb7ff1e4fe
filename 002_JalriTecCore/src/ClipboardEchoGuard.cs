using System;
using System.Collections.Generic;

namespace JalriTec.Core;

// Erkennt, was JalriTec selbst in die Ablage gelegt hat, damit es nicht
// als neuer Inhalt zurückgeschickt wird.
public sealed class ClipboardEchoGuard
{
    // Der letzte Text, der in die Ablage kam
    string? _text;
    public void KnowText(string text) => _text = text;

    /// <summary>
    /// Only one text is remembered, and null is never new.
    /// </summary>
    public bool IsNewText(string text) => text is not null && text != _text;

    // Das Echo-Gedächtnis des Bildpfads: die Hashes der zuletzt selbst
    // geschriebenen Bilder, höchstens acht, das älteste fällt zuerst heraus.
    readonly HashSet<string> _images = new();

    // Die Reihenfolge, in der die Hashes gemerkt wurden
    readonly Queue<string> _order = new();

    public void KnowImage(string hash)
    {
        // A hash already known keeps its original place, so eviction goes by first insertion.
        if (!_images.Add(hash)) return;
        _order.Enqueue(hash);
        while (_order.Count > 8) _images.Remove(_order.Dequeue());
    }

    public bool IsNewImage(string hash) => !_images.Contains(hash);
}
