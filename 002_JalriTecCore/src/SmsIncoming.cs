namespace JalriTec.Core;

/// <summary>Eine eingehende SMS (von Android-Nachrichten-App ans PC geschickt).</summary>
public sealed record SmsIncoming(long Thread, string Address, string Name, string Body, long Date)
{
    /// <summary>
    /// Whitespace-only Name falls back to Address; a null Address gives an empty string.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? (Address ?? "") : Name;
}
