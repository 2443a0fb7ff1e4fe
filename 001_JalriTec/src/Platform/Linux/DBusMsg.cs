/*
 * Builds one D-Bus method-call message. It writes the header, lets an optional callback write the
 * body, then creates the buffer, and always disposes the writer, even when writing throws.
 */
using Tmds.DBus.Protocol;

namespace JalriTec.Platform.Linux;

/// <summary>D-Bus のメソッド呼び出しメッセージを組む共通部。</summary>
internal static class DBusMsg
{
    public static MessageBuffer Call(DBusConnection c, string dest, string path,
        string iface, string member, string? signature, WriteBody? body = null)
    {
        var w = c.GetMessageWriter();
        try
        {
            w.WriteMethodCallHeader(dest, path, iface, member, signature);
            body?.Invoke(ref w);
            return w.CreateMessage();
        }
        finally { w.Dispose(); }
    }
}
