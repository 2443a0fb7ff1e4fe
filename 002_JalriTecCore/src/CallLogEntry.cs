/*
 * Holds one Android call-log entry.
 */
namespace JalriTec.Core;

/// <summary>Ein Eintrag im Android-Anrufprotokoll.</summary>
public sealed record CallLogEntry(string Number, string Name, long Date, long Duration, string Type)
{
    /// <summary>
    /// Blank Name falls back to Number or empty text.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name) ? Name : (Number ?? "");
}
