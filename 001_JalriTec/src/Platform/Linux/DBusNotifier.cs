/*
 * Desktop notifications over org.freedesktop.Notifications on the session bus. Each note is shown
 * under the app's own key; a note shown again under that key replaces the earlier one. The
 * server's ids are mapped back to the keys, so ActionInvoked, NotificationReplied and
 * NotificationClosed (closed by the user) come back as ActionInvoked, Replied and Dismissed with
 * the app's keys and action ids. An inline reply is offered only where the server says
 * "inline-reply"; elsewhere the reply action stays a plain action and the caller asks for the text.
 */
using System.Security.Cryptography;
using Tmds.DBus.Protocol;
using JalriTec.Core;

namespace JalriTec.Platform.Linux;

/// <summary>Benachrichtigungen über org.freedesktop.Notifications (Session-Bus).</summary>
public sealed class DBusNotifier : IDesktopNotifier, IDisposable
{
    private const string Service = "org.freedesktop.Notifications", ObjPath = "/org/freedesktop/Notifications";
    /// <summary>Aktion, unter der Server mit Antwortfeld (Fähigkeit „inline-reply“) die Antwort anbieten.</summary>
    public const string InlineReply = "inline-reply";

    private readonly object _lock = new();
    private readonly Dictionary<string, uint> _ids = new();
    private readonly Dictionary<uint, (string Key, string? Reply)> _keys = new();
    private Task<DBusConnection?>? _conn;
    private bool _inlineReply;

    public event Action<string, string>? ActionInvoked;
    public event Action<string, string, string>? Replied;
    public event Action<string>? Dismissed;

    public Task StartAsync() => Connect();

    private Task<DBusConnection?> Connect() { lock (_lock) return _conn ??= ConnectAsync(); }

    private async Task<DBusConnection?> ConnectAsync()
    {
        try
        {
            var addr = DBusAddress.Session;
            if (string.IsNullOrEmpty(addr)) return null;
            var conn = new DBusConnection(addr);
            await conn.ConnectAsync().ConfigureAwait(false);
            foreach (var signal in new[] { "ActionInvoked", "NotificationReplied", "NotificationClosed" })
                await conn.WatchSignalAsync(Service, ObjPath, Service, signal,
                    (Message m, object? _) => {
                        var r = m.GetBodyReader();
                        var id = r.ReadUInt32();
                        return (id, arg: m.SignatureAsString == "uu" ? r.ReadUInt32().ToString() : r.ReadString());
                    },
                    handler: (ex, v) => { if (ex is null) OnSignal(signal, v.id, v.arg); },
                    readerState: null, emitOnCapturedContext: false, flags: ObserverFlags.None).ConfigureAwait(false);
            var caps = await conn.CallMethodAsync(DBusMsg.Call(conn, Service, ObjPath, Service, "GetCapabilities", null),
                static (Message m, object? _) => m.GetBodyReader().ReadArrayOfString()).ConfigureAwait(false);
            _inlineReply = caps.Contains(InlineReply);
            return conn;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Die Aktionsliste für Notify: Id und Beschriftung im Wechsel, dazu „default“ (Klick auf die
    /// Benachrichtigung). Die erste Antwort-Aktion wird zum Antwortfeld, wenn der Server eins hat.
    /// </summary>
    public static List<string> ActionList(DesktopNote note, bool inlineReply, out string? replyAction)
    {
        replyAction = null;
        var list = new List<string> { "default", "" };
        foreach (var (id, label) in note.Actions)
        {
            if (inlineReply && replyAction is null && id.StartsWith("reply:")) { replyAction = id; list.Add(InlineReply); }
            else list.Add(id);
            list.Add(label);
        }
        return list;
    }

    /// <summary>Klang zum Schlüssel (Kategorie) nach der freedesktop-Klangbenennung.</summary>
    public static string SoundName(string category) => category switch
    {
        "call.incoming" => "phone-incoming-call",
        "transfer.complete" => "complete",
        _ => "message-new-instant",
    };

    public async Task ShowAsync(DesktopNote note)
    {
        var conn = await Connect().ConfigureAwait(false);
        if (conn is null) return;
        var actions = ActionList(note, _inlineReply, out var reply);
        uint old;
        lock (_lock) _ids.TryGetValue(note.Key, out old);
        var image = note.IconPng is { Length: > 0 } png ? SaveIcon(png) : null;
        try
        {
            var id = await conn.CallMethodAsync(DBusMsg.Call(conn, Service, ObjPath, Service, "Notify", "susssasa{sv}i",
                (ref MessageWriter w) => {
                    w.WriteString(note.AppName); w.WriteUInt32(old); w.WriteString("");
                    w.WriteString(note.Title); w.WriteString(note.Body); w.WriteArray(actions);
                    var d = w.WriteDictionaryStart();
                    w.WriteDictionaryEntryStart(); w.WriteString("category"); w.WriteVariantString(note.Category);
                    w.WriteDictionaryEntryStart(); w.WriteString("sound-name"); w.WriteVariantString(SoundName(note.Category));
                    w.WriteDictionaryEntryStart(); w.WriteString("suppress-sound"); w.WriteVariantBool(note.Silent);
                    w.WriteDictionaryEntryStart(); w.WriteString("resident"); w.WriteVariantBool(note.Persistent);
                    if (image is not null) { w.WriteDictionaryEntryStart(); w.WriteString("image-path"); w.WriteVariantString(image); }
                    w.WriteDictionaryEnd(d);
                    // 0: bleibt, bis der Nutzer sie schließt; -1: Vorgabe des Servers.
                    w.WriteInt32(note.Persistent ? 0 : -1);
                }), static (Message m, object? _) => m.GetBodyReader().ReadUInt32()).ConfigureAwait(false);
            Remember(note.Key, id, reply);
        }
        catch (Exception) { }
    }

    /// <summary>Merkt die Id des Servers zum Schlüssel (eine ersetzte Id fällt weg).</summary>
    public void Remember(string key, uint id, string? replyAction)
    {
        lock (_lock)
        {
            if (_ids.TryGetValue(key, out var old)) _keys.Remove(old);
            _ids[key] = id; _keys[id] = (key, replyAction);
        }
    }

    public async Task CloseAsync(string key)
    {
        uint id;
        lock (_lock) if (!_ids.TryGetValue(key, out id)) return;
        var conn = await Connect().ConfigureAwait(false);
        if (conn is null) return;
        try
        {
            await conn.CallMethodAsync(DBusMsg.Call(conn, Service, ObjPath, Service, "CloseNotification", "u",
                (ref MessageWriter w) => w.WriteUInt32(id))).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Ein Signal des Servers: Aktion (Id), Antwort (Text) oder geschlossen (Grund; 2 = vom Nutzer).
    /// Ids anderer Programme werden übergangen.
    /// </summary>
    public void OnSignal(string signal, uint id, string arg)
    {
        (string Key, string? Reply) note;
        lock (_lock)
        {
            if (!_keys.TryGetValue(id, out note)) return;
            if (signal == "NotificationClosed") { _keys.Remove(id); _ids.Remove(note.Key); }
        }
        switch (signal)
        {
            case "ActionInvoked" when arg != InlineReply: ActionInvoked?.Invoke(note.Key, arg); break;
            case "NotificationReplied" when note.Reply is not null: Replied?.Invoke(note.Key, note.Reply, arg); break;
            case "NotificationClosed" when arg == "2": Dismissed?.Invoke(note.Key); break;
        }
    }

    /// <summary>Legt das Bild einmal im Cache-Ordner ab; der Server liest es über den Pfad.</summary>
    private static string? SaveIcon(byte[] png)
    {
        try
        {
            var dir = Path.Combine(AppPaths.CacheDir, "icons");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Convert.ToHexString(SHA256.HashData(png))[..16] + ".png");
            if (!File.Exists(file)) File.WriteAllBytes(file, png);
            return file;
        }
        catch (Exception) { return null; }
    }

    public void Dispose() { if (_conn is { IsCompletedSuccessfully: true } t) t.Result?.Dispose(); }
}
