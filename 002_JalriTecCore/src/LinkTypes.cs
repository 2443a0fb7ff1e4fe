namespace JalriTec.Core;

/// <summary>Antwortstatus des Handschlags: positive Werte vom Handy (Protocol.St*), negative von dieser Schicht.</summary>
public enum HandshakeStatus
{
    Ok = Protocol.StOk,
    Version = Protocol.StVersion,
    NotPaired = Protocol.StUnknownPc,
    NoPair = Protocol.StPairClosed,
    PairClosed = Protocol.StPairLocked,
    PairAborted = Protocol.StAuthFailed,
    PairBusy = Protocol.StBusy,
    Malformed = Protocol.StBadRequest,
    KeyMismatch = LinkException.KeyMismatch,
    Closed = -15,
}

/// <summary>JSON-Einstellungen für alles, was auf die Leitung geht: camelCase, Umlaute unverändert.</summary>
public static class Json
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>Ein per mDNS gefundener Dienst; Id ist die Handy-Kennung aus dem TXT-Eintrag „id“.</summary>
public sealed record MdnsService(string Name, string Host, IReadOnlyList<System.Net.IPAddress> Addresses, int Port,
    IReadOnlyDictionary<string, string> Txt)
{
    public string? Id => Txt.TryGetValue("id", out var id) && id.Length > 0 ? id : null;
}
