using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTec.Core;

// Ist der Inhalt der Ablage als geheim markiert? Passwortverwalter und
// ähnliche Programme legen dafür eigene Formate neben den Inhalt.
public static class ClipboardSensitivity
{
    // Formatnamen, deren bloßes Vorhandensein den Inhalt als geheim markiert
    static readonly string[] Markers =
    {
        "PasswordManagerHint",
        "ExcludeClipboardContentFromMonitorProcessing",
        "Clipboard Viewer Ignore",
    };

    // Formate, deren Wert aus lauter Nullbytes den Inhalt als geheim markiert
    public static readonly string[] ZeroMeansSecret =
    {
        "CanUploadToCloudClipboard",
        "CanIncludeInClipboardHistory",
    };

    // True, wenn eines der Formate ein Marker ist oder ein Format aus
    // ZeroMeansSecret den Wert null trägt
    public static bool IsSensitive(
        IEnumerable<string> formats, Func<string, byte[]?>? valueOf = null)
    {
        foreach (var f in formats)
        {
            // A case-insensitive substring match, so a marker inside a longer format name also
            // counts.
            if (Markers.Any(m => f.Contains(m, StringComparison.OrdinalIgnoreCase))) return true;

            // Without valueOf, these formats can never mark content as secret. They match by whole
            // name, ignoring case.
            if (valueOf is not null &&
                ClipboardSensitivity.ZeroMeansSecret.Any(
                    z => f.Equals(z, StringComparison.OrdinalIgnoreCase)))
            {
                var v = valueOf(f);
                // A null or empty value does not count. For example, four zero bytes mean secret,
                // but a single 0x01 does not.
                if (v is { Length: >= 1 } && v.All(b => b == 0)) return true;
            }
        }
        return false;
    }
}
