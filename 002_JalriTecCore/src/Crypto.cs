using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JalriTec.Core;

/// <summary>
/// Schlüsselvereinbarung (P-256), Ableitung der Sitzungsschlüssel samt
/// Sicherheits-Code, AES-GCM-Rahmen mit getrennten Richtungsschlüsseln und
/// die Herzschlag-Token.
/// </summary>
public static class Crypto
{
    /// <summary>
    /// Sitzungsschlüssel + Sicherheits-Code der v2-Ableitung:
    /// prk = HMAC(th, alle DH-Werte ++ Code); daraus HMAC-Expand je Zweck.
    /// </summary>
    public static SessionKeys DeriveSession(byte[] th, IEnumerable<byte[]> dhs, string code)
    {
        // Both sides must supply the DH values in the same order and the same code, or keys and
        // confirmations differ.
        var keyDh = new MemoryStream();
        foreach (var dh in dhs) { keyDh.Write(dh); }
        // Encoding.ASCII turns non-ASCII characters into '?', so they do not add distinct bytes.
        keyDh.Write(Encoding.ASCII.GetBytes(code));
        var prk = Hmac(th, keyDh.ToArray());
        // This is one HKDF-Expand block (info ‖ 0x01), giving 32 bytes per label. Distinct labels
        // give independent keys.
        byte[] Expand(string label) => Hmac(prk, Encoding.ASCII.GetBytes(label), [1]);
        // The code comes from the first 4 bytes read big-endian, then mod 1,000,000 and padded to
        // six digits. 0x0001E240 → "123456", and 42 → "000042".
        var sas = BinaryPrimitives.ReadUInt32BigEndian(Expand("jalritec v2 sas"));
        return new SessionKeys(
            C2P: Expand("jalritec v2 c2p"),
            P2C: Expand("jalritec v2 p2c"),
            ConfirmC: Hmac(Expand("jalritec v2 confirm c"), th),
            ConfirmP: Hmac(Expand("jalritec v2 confirm p"), th),
            Sas: (sas % 1_000_000).ToString("D6"));
    }

    /// <summary>Schlüssel und Sicherheits-Code aus der v2-Ableitung.</summary>
    /// <param name="C2P">Rechner → Handy.</param>
    /// <param name="P2C">Handy → Rechner.</param>
    /// <param name="ConfirmC">Beweis des Rechners gegenüber dem Handy.</param>
    /// <param name="ConfirmP">Beweis des Handys gegenüber dem Rechner.</param>
    public sealed record SessionKeys(byte[] C2P, byte[] P2C, byte[] ConfirmC, byte[] ConfirmP, string Sas);

    public static ECDiffieHellman NewKeyPair() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Der öffentliche Teil im SPKI-Format (Java: X509EncodedKeySpec).</summary>
    public static byte[] PublicBytes(ECDiffieHellman key)
    {
        return key.PublicKey.ExportSubjectPublicKeyInfo();
    }

    /// <summary>Roher DH-Wert; Voraussetzung: beide Schlüssel P-256.</summary>
    public static byte[] Dh(ECDiffieHellman ours, byte[] peerPublicSpki)
    {
        using var other = ECDiffieHellman.Create();
        other.ImportSubjectPublicKeyInfo(peerPublicSpki, out var read);
        // Trailing bytes after the SPKI structure and key sizes other than 256 bits are rejected.
        if (read != peerPublicSpki.Length || other.KeySize != 256) { throw new CryptographicException("Ungültiger Schlüssel."); }
        return ours.DeriveRawSecretAgreement(other.PublicKey);
    }

    public static byte[] Sha256(params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var p in parts) { h.AppendData(p); }
        return h.GetHashAndReset();
    }

    public static byte[] Hmac(byte[] key, params byte[][] parts)
    {
        using var h = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        foreach (var p in parts) { h.AppendData(p); }
        return h.GetHashAndReset();
    }

    /// <summary>Vergleich in konstanter Zeit.</summary>
    public static bool Same(byte[] a, byte[] b)
    {
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>Sicherheits-Code zur Anzeige: "123456" → "123 456".</summary>
    public static string FormatSas(string sas)
    {
        // Expects at least three characters; a shorter string throws.
        return sas[..3] + " " + sas[3..];
    }

    /// <summary>
    /// Verschlüsselt einen Rahmen mit AES-GCM; Ausgabe = Geheimtext + 16-Byte-Tag.
    /// Nonce: Richtungsbyte, drei Nullbytes, 8-Byte-Zähler.
    /// </summary>
    public static byte[] Seal(byte[] key, long counter, ReadOnlySpan<byte> plain, int dirByte = 0)
    {
        // The same key, direction and counter must never seal two different frames, because
        // AES-GCM nonces must be unique per key.
        using var g = new System.Security.Cryptography.AesGcm(key, 16);
        var outBuf = new byte[plain.Length + 16];
        g.Encrypt(Nonce(dirByte, counter), plain, outBuf.AsSpan(0, plain.Length), outBuf.AsSpan(plain.Length, 16));
        return outBuf;
    }

    public static byte[] Open(byte[] key, long counter, ReadOnlySpan<byte> input, int dirByte = 0)
    {
        // Input shorter than the tag is rejected. A wrong key, counter, direction or tampered data
        // makes Decrypt throw.
        if (input.Length < 16) { throw new CryptographicException("Rahmen zu kurz."); }
        using var g = new System.Security.Cryptography.AesGcm(key, 16);
        var body = input.Length - 16;
        var plain = new byte[body];
        g.Decrypt(Nonce(dirByte, counter), input.Slice(0, body), input.Slice(body, 16), plain);
        return plain;
    }

    private static byte[] Nonce(int dir, long n)
    {
        var nonce = new byte[12];
        nonce[0] = (byte)dir;
        // The 12-byte nonce is laid out as direction, three zero bytes, then the counter
        // big-endian. With dir 1 and counter 5 it is 01 00 00 00 00 00 00 00 00 00 00 05.
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), n);
        return nonce;
    }

    /// <summary>Beweis zum Entsperren: HMAC über Label, Anfrage-Zufallswert und Host.</summary>
    public static byte[] UnlockProof(byte[] unlockKey, byte[] challenge, string host)
    {
        return Hmac(unlockKey, Protocol.UnlockLabel, challenge, Encoding.UTF8.GetBytes(host));
    }

    // --- Herzschlag ---

    /// <summary>30-Sekunden-Fenster, gezählt in UTC-Sekunden.</summary>
    public static long BeaconWindow(DateTimeOffset now)
    {
        // 1_700_000_000 s → window 56_666_666. The token changes every 30 s.
        return now.ToUnixTimeSeconds() / Protocol.BeaconWindowSeconds;
    }

    /// <summary>Das 16-Byte-Token zu einem Fenster des Herzschlag-Schlüssels.</summary>
    public static byte[] BeaconToken(byte[] beaconKey, long window)
    {
        var w = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(w, window);
        // The window is encoded as 8 bytes big-endian, and the HMAC is cut to its first 16 bytes.
        return Hmac(beaconKey, w)[..Protocol.BeaconTokenLen];
    }

    /// <summary>Die <c>manufacturerData</c> zum Fenster: 2-Byte-Präfix + 16-Byte-Token.</summary>
    public static byte[] BeaconPayload(byte[] beaconKey, long window)
    {
        // The 18 bytes are the 2-byte prefix plus the 16-byte token.
        var outBuf = new byte[18];
        Protocol.BeaconPrefix.CopyTo(outBuf, 0);
        BeaconToken(beaconKey, window).CopyTo(outBuf, 2);
        return outBuf;
    }

    /// <summary>Prüft einen empfangenen Herzschlag gegen das aktuelle Fenster ±1.</summary>
    public static bool BeaconMatches(byte[] beaconKey, ReadOnlySpan<byte> manufacturerData, DateTimeOffset now)
    {
        if (manufacturerData.Length != 18) { return false; }
        if (manufacturerData[0] != Protocol.BeaconPrefix[0] || manufacturerData[1] != Protocol.BeaconPrefix[1])
        {
            return false;
        }
        var window = BeaconWindow(now);
        var ok = false;
        // Accepting the previous, current and next window tolerates clock skew between the
        // devices. All three are always compared, with no early exit.
        for (var d = -1L; d <= 1L; d++)
        {
            ok |= CryptographicOperations.FixedTimeEquals(BeaconToken(beaconKey, window + d), manufacturerData[2..]);
        }
        return ok;
    }

    /// <summary>Stabile Kennung eines Schlüssels (für den mDNS-Namen).</summary>
    public static string PhoneId(byte[] phonePublic)
    {
        // The ID is the first 8 bytes of SHA-256 as 16 lowercase hex digits.
        return Convert.ToHexString(SHA256.HashData(phonePublic))[..16].ToLowerInvariant();
    }

    /// <summary>Fingerabdruck für die Anzeige – vier Blöcke zu je vier Hex-Ziffern.</summary>
    public static string Fingerprint(byte[] pub)
    {
        var fp = SHA256.HashData(pub);
        // These are the first 8 hash bytes in uppercase, e.g. "AB12 CD34 EF56 7890".
        return string.Join(" ", Enumerable.Range(0, 4).Select(i => $"{fp[i * 2]:X2}{fp[i * 2 + 1]:X2}"));
    }

    /// <summary>Schlüssel nach Protokoll v1: HMAC über die sortierten öffentlichen Schlüssel und den DH-Wert.</summary>
    [Obsolete("Nur für Handys mit JalriTec-Protokoll v1; wird entfernt, sobald alle Geräte v2 haben.")]
    public static byte[] DeriveKeyV1(ECDiffieHellman ours, byte[] peerPublicSpki, byte[] ourPub)
    {
        var shared = Dh(ours, peerPublicSpki);
        // Ordering the keys makes both sides build the same salt regardless of role.
        var salt = Compare(ourPub, peerPublicSpki) <= 0 ? Concat(ourPub, peerPublicSpki) : Concat(peerPublicSpki, ourPub);
        var prk = Hmac(salt, shared);
        return Hmac(prk, Encoding.UTF8.GetBytes("jalritec-v1:"), [1]);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var outBuf = new byte[a.Length + b.Length];
        a.CopyTo(outBuf, 0);
        b.CopyTo(outBuf, a.Length);
        return outBuf;
    }

    private static int Compare(byte[] a, byte[] b)
    {
        // This is a byte-wise unsigned lexicographic comparison; when one key is a prefix of the
        // other, the shorter sorts first.
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var diff = a[i] - b[i];
            if (diff != 0) { return diff; }
        }
        return a.Length - b.Length;
    }
}
