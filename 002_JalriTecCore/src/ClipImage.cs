using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalriTec.Core;

// Ein Bild der Zwischenablage: Sorte, Bytes, Abmessungen und der
// SHA-256-Hash der Bytes, der beim Anlegen einmal berechnet wird.
public sealed record ClipImage(string Mime, byte[] Data, int Width, int Height)
{
    /// <summary>
    /// Computed once when the record is built. Changing Data's bytes afterwards does not update
    /// Hash.
    /// </summary>
    public string Hash { get; } = HashOf(Data);

    // Die Prüfsumme: SHA-256 als kleingeschriebenes Hex
    public static string HashOf(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    // Was die Bytes wirklich SIND, nicht was der Kopf behauptet
    public static string? Sniff(ReadOnlySpan<byte> d)
    {
        // Judged only by the leading bytes. Input shorter than a signature yields null.
        if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E
                          && d[3] == 0x47 && d[4] == 0x0D && d[5] == 0x0A
                          && d[6] == 0x1A && d[7] == 0x0A) return "image/png";
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg";
        return null;
    }

    // Der offene Rumpf: Sorte, Größe, Abmessungen und Hash
    public byte[] OpenPayload() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        mime = Mime, size = Data.LongLength, width = Width, height = Height, hash = Hash
    }, Json.Options);
}
