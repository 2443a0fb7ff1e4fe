namespace JalriTec.Core;

/// <summary>Aktueller Anruf (Telefon-Dienst).</summary>
public sealed record CallInfo(string Id, string State, string Number, string Name, bool Incoming, long Since, bool Muted, string Audio)
{
    /// <summary>
    /// Name, then Number, then "Unbekannt", so Display is never empty.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name) ? Name : !string.IsNullOrWhiteSpace(Number) ? Number! : "Unbekannt";
    public bool Ringing => State == "ringing";
    /// <summary>
    /// A ringing call is not Live.
    /// </summary>
    public bool Live => State is "dialing" or "active" or "holding";
    /// <summary>True solange das Gespräch-Audio auf den PC geleitet wird.</summary>
    public bool AudioOnPc => Audio == "pc";
}
