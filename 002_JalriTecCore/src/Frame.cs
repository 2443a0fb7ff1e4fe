namespace JalriTec.Core;

/// <summary>Rahmentypen der Verbindungsschicht unter den Namen, die LinkClient nutzt (Werte aus <see cref="Protocol"/>).</summary>
public static class Frame
{
    public const int Hello = Protocol.THello;
    public const int VideoConfig = Protocol.TVideoConfig;
    public const int VideoPacket = Protocol.TVideo;
    public const int Resume = Protocol.TDevice;
    public const int Ping = Protocol.TPing;
    public const int Pong = Protocol.TPong;
    public const int PairConfirm = Protocol.TPairResult;
    public const int Touch = Protocol.TTouch;
    public const int Key = Protocol.TKey;
    public const int Scroll = Protocol.TScroll;
    public const int Text = Protocol.TText;
    public const int Control = Protocol.TControl;
    public const int ClipboardText = Protocol.TClipboard;
    public const int SetClipboard = Protocol.TClipboard;
    public const int FileStart = Protocol.TFileOpen;
    public const int FileData = Protocol.TFileChunk;
    public const int FileEnd = Protocol.TFileClose;
    public const int FileResult = Protocol.TFileResult;
    public const int AudioConfig = Protocol.TAudioConfig;
    public const int AudioPacket = Protocol.TAudio;
}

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
