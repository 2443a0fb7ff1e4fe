/*
 * Joins the phone's hotspot through NetworkManager on the system bus. Joining adds a connection
 * named "JalriTec <ssid>" on the first Wi-Fi device and activates it, then waits until it is
 * activated or has failed. Whether it is joined, and leaving it, are read from NetworkManager's
 * active connections by that name, so they hold across restarts of the app. Supported is true only
 * once StartAsync has seen NetworkManager on the bus.
 */
using Tmds.DBus.Protocol;
using JalriTec.Core;

namespace JalriTec.Platform.Linux;

/// <summary>Hotspot-Verbindung über NetworkManager (System-Bus).</summary>
public sealed class NmHotspot : IHotspotConnector, IDisposable
{
    private const string Nm = "org.freedesktop.NetworkManager", NmPath = "/org/freedesktop/NetworkManager";
    private const string Prefix = "JalriTec ";
    private const uint DeviceTypeWifi = 2, Activated = 2, Deactivated = 4;
    /// <summary>
    /// The connection is kept here only after StartAsync has found NetworkManager on the bus. While
    /// it is null, every public method returns early, and ConnectAsync returns an error text
    /// instead.
    /// </summary>
    private DBusConnection? _conn;

    public bool Supported => _conn is not null;

    public async Task StartAsync()
    {
        try
        {
            var addr = DBusAddress.System;
            // With no system bus address known, StartAsync returns without connecting, so
            // Supported stays false.
            if (string.IsNullOrEmpty(addr)) return;
            var conn = new DBusConnection(addr);
            await conn.ConnectAsync().ConfigureAwait(false);
            // Asks the bus daemon whether any client owns NetworkManager's well-known name. The
            // answer is false when the service is not running.
            var has = await conn.CallMethodAsync(DBusMsg.Call(conn, "org.freedesktop.DBus", "/org/freedesktop/DBus",
                "org.freedesktop.DBus", "NameHasOwner", "s", (ref MessageWriter w) => w.WriteString(Nm)),
                static (Message m, object? _) => m.GetBodyReader().ReadBool()).ConfigureAwait(false);
            // If no client owns the name, the connection is disposed. Any exception while
            // connecting or asking is caught and ignored, which also leaves Supported false.
            if (has) _conn = conn; else conn.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>Die Verbindungseinstellungen für NetworkManager (a{sa{sv}}).</summary>
    public static void WriteSettings(ref MessageWriter w, HotspotInfo info)
    {
        // The outer dictionary maps setting group names to inner dictionaries of property name to
        // variant. Each group is opened with WriteDictionaryEntryStart, and its inner dictionary
        // is closed before the next group starts.
        var all = w.WriteDictionaryStart();
        w.WriteDictionaryEntryStart(); w.WriteString("connection");
        var connection = w.WriteDictionaryStart();
        // This id is what OwnActiveAsync later matches by Prefix. For SSID "Pixel" it is "JalriTec
        // Pixel".
        w.WriteDictionaryEntryStart(); w.WriteString("id"); w.WriteVariantString(Prefix + info.Ssid);
        w.WriteDictionaryEntryStart(); w.WriteString("type"); w.WriteVariantString("802-11-wireless");
        w.WriteDictionaryEntryStart(); w.WriteString("autoconnect"); w.WriteVariantBool(false);
        w.WriteDictionaryEnd(connection);
        w.WriteDictionaryEntryStart(); w.WriteString("802-11-wireless");
        var wifi = w.WriteDictionaryStart();
        // The SSID is sent as a byte array of its UTF-8 bytes, not as a string.
        w.WriteDictionaryEntryStart(); w.WriteString("ssid"); w.WriteVariant(VariantValue.Array(System.Text.Encoding.UTF8.GetBytes(info.Ssid)));
        w.WriteDictionaryEntryStart(); w.WriteString("mode"); w.WriteVariantString("infrastructure");
        w.WriteDictionaryEnd(wifi);
        // With a null or empty password, no security group is written at all, so the connection is
        // set up as an open network.
        if (!string.IsNullOrEmpty(info.Pass))
        {
            w.WriteDictionaryEntryStart(); w.WriteString("802-11-wireless-security");
            var sec = w.WriteDictionaryStart();
            // WPA3-Hotspots wollen SAE, alle anderen mit Kennwort WPA-PSK.
            var sae = info.Security?.Contains("WPA3", StringComparison.OrdinalIgnoreCase) == true
                      || info.Security?.Contains("SAE", StringComparison.OrdinalIgnoreCase) == true;
            // Security "WPA2/WPA3" contains "WPA3", so key-mgmt is "sae". A null Security makes
            // both checks false, which gives "wpa-psk".
            w.WriteDictionaryEntryStart(); w.WriteString("key-mgmt"); w.WriteVariantString(sae ? "sae" : "wpa-psk");
            w.WriteDictionaryEntryStart(); w.WriteString("psk"); w.WriteVariantString(info.Pass);
            w.WriteDictionaryEnd(sec);
        }
        w.WriteDictionaryEnd(all);
    }

    /// <summary>Tritt dem Hotspot bei. Rückgabe: null bei Erfolg, sonst der Fehlertext.</summary>
    public async Task<string> ConnectAsync(HotspotInfo info, CancellationToken ct)
    {
        var conn = _conn;
        if (conn is null) return "NetworkManager fehlt.";
        try
        {
            string? device = null;
            // Devices are checked in the order GetDevices returns them, with one property read
            // each. The loop stops at the first whose DeviceType is Wi-Fi.
            foreach (var d in await conn.CallMethodAsync(DBusMsg.Call(conn, Nm, NmPath, Nm, "GetDevices", null),
                static (Message m, object? _) => m.GetBodyReader().ReadArrayOfObjectPath()).ConfigureAwait(false))
                if ((await GetAsync(conn, d.ToString(), "org.freedesktop.NetworkManager.Device", "DeviceType").ConfigureAwait(false)).GetUInt32() == DeviceTypeWifi)
                { device = d.ToString(); break; }
            if (device is null) return "Kein WLAN-Gerät gefunden.";
            // The specific object "/" passes no particular access point. The reply holds the new
            // settings path and the active connection path; only the second is kept, for polling.
            var active = await conn.CallMethodAsync(DBusMsg.Call(conn, Nm, NmPath, Nm, "AddAndActivateConnection", "a{sa{sv}}oo",
                (ref MessageWriter w) => { WriteSettings(ref w, info); w.WriteObjectPath(device); w.WriteObjectPath("/"); }),
                static (Message m, object? _) => { var r = m.GetBodyReader(); r.ReadObjectPath(); return r.ReadObjectPathAsString(); }).ConfigureAwait(false);
            // The loop has no time limit of its own. It ends on Activated, on Deactivated, on an
            // error reply, or when ct cancels Task.Delay.
            while (true)
            {
                var state = (await GetAsync(conn, active, "org.freedesktop.NetworkManager.Connection.Active", "State").ConfigureAwait(false)).GetUInt32();
                // Success is signalled by null, as the summary states, so callers must test for
                // null rather than for an empty string.
                if (state == Activated) return null!;
                // DisconnectAsync removes every active connection with the prefix, not only the
                // one just added.
                if (state == Deactivated) { await DisconnectAsync().ConfigureAwait(false); return $"Verbindung mit „{info.Ssid}“ fehlgeschlagen."; }
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { await DisconnectAsync().ConfigureAwait(false); return $"Zeitüberschreitung beim Verbinden mit „{info.Ssid}“."; }
        catch (DBusErrorReplyException e) { return "NetworkManager: " + e.ErrorMessage; }
    }

    /// <summary>Verlässt den Hotspot: löscht die eigenen Verbindungen (NetworkManager trennt sie dabei).</summary>
    public async Task DisconnectAsync()
    {
        var conn = _conn;
        if (conn is null) return;
        // Each matching connection's stored settings object is deleted. An error reply for one is
        // ignored so the rest are still deleted.
        foreach (var (_, _, settings) in await OwnActiveAsync(conn).ConfigureAwait(false))
            try
            {
                await conn.CallMethodAsync(DBusMsg.Call(conn, Nm, settings,
                    "org.freedesktop.NetworkManager.Settings.Connection", "Delete", null)).ConfigureAwait(false);
            }
            catch (DBusErrorReplyException) { }
    }

    public async Task<bool> IsConnectedAsync()
    {
        var conn = _conn;
        // Without a bus connection this is false. Otherwise it is true when any own active
        // connection is in state Activated.
        return conn is not null && (await OwnActiveAsync(conn).ConfigureAwait(false)).Any(a => a.State == Activated);
    }

    /// <summary>Die aktiven Verbindungen, die JalriTec angelegt hat: Id, Zustand, Einstellungspfad.</summary>
    private static async Task<List<(string Id, uint State, string Settings)>> OwnActiveAsync(DBusConnection conn)
    {
        var list = new List<(string, uint, string)>();
        try
        {
            // Reads NetworkManager's ActiveConnections paths, then fetches all Connection.Active
            // properties of each in one GetAll call.
            foreach (var path in (await GetAsync(conn, NmPath, Nm, "ActiveConnections").ConfigureAwait(false)).GetArray<ObjectPath>())
            {
                var props = await conn.CallMethodAsync(DBusMsg.Call(conn, Nm, path.ToString(), "org.freedesktop.DBus.Properties", "GetAll", "s",
                    (ref MessageWriter w) => w.WriteString("org.freedesktop.NetworkManager.Connection.Active")),
                    static (Message m, object? _) => m.GetBodyReader().ReadDictionaryOfStringToVariantValue()).ConfigureAwait(false);
                // A missing Id becomes "", which fails the prefix test. For example, "JalriTec
                // Pixel" is kept and "Home" is skipped.
                var id = props.TryGetValue("Id", out var v) ? v.GetString() : "";
                if (id.StartsWith(Prefix))
                    list.Add((id, props["State"].GetUInt32(), props["Connection"].GetObjectPathAsString()));
            }
        }
        catch (DBusErrorReplyException) { }
        // An error reply ends the walk early, so the list can hold only the connections read
        // before the error.
        return list;
    }

    /// <summary>
    /// Every read is a Properties.Get sent to the NetworkManager bus name. Callers pick the type
    /// from the returned variant, for example with GetUInt32.
    /// </summary>
    private static Task<VariantValue> GetAsync(DBusConnection conn, string path, string iface, string prop) =>
        conn.CallMethodAsync(DBusMsg.Call(conn, Nm, path, "org.freedesktop.DBus.Properties", "Get", "ss",
            (ref MessageWriter w) => { w.WriteString(iface); w.WriteString(prop); }),
            static (Message m, object? _) => m.GetBodyReader().ReadVariantValue());

    /// <summary>
    /// Only the bus connection is closed here. Connections already added in NetworkManager are not
    /// deleted.
    /// </summary>
    public void Dispose() => _conn?.Dispose();
}
