// STAND-IN BlueZ AND NetworkManager — not part of JalriTec. Neither a Bluetooth adapter with the
// phone's beacon nor NetworkManager with a Wi-Fi device is here; this console program owns
// org.bluez and org.freedesktop.NetworkManager on the (private) system bus given by
// DBUS_SYSTEM_BUS_ADDRESS and answers only what JalriTec's BluezProximity and NmHotspot call.
//
// BlueZ: /org/bluez/hci0 (org.bluez.Adapter1: Powered, Discovering; SetDiscoveryFilter,
//   StartDiscovery, StopDiscovery), ObjectManager.GetManagedObjects on "/", InterfacesAdded and
//   PropertiesChanged. While discovering, the phone /org/bluez/hci0/dev_02_00_00_00_00_01 is seen
//   once a second: ManufacturerData {0xFFFF: Crypto.BeaconPayload(beaconKey, current window)} and
//   RSSI. The beacon key is the stand-in phone's (JALRITEC_PHONE_STATE/keys.json, "beaconKey",
//   base64; default /tmp/jalritec-phone); without that file nothing is seen.
//   Settable: Properties.Set org.bluez.Device1 RSSI (int16) and org.bluez.Adapter1 Powered, e.g.
//   dbus-send --system --dest=org.bluez --print-reply /org/bluez/hci0/dev_02_00_00_00_00_01 \
//     org.freedesktop.DBus.Properties.Set string:org.bluez.Device1 string:RSSI variant:int16:-85
// NetworkManager: GetDevices (one Wi-Fi device), AddAndActivateConnection, Properties
//   (ActiveConnections, DeviceType, the active connection's Id/State/Connection) and
//   Settings.Connection.Delete. A connection becomes activated only with the SSID and password in
//   the stand-in phone's JALRITEC_PHONE_DATA/hotspot.json (default stubs/phone/data); otherwise it
//   fails (state 4). The joined state is kept until Delete.
// Every event is one line on stdout.
//
// Start:  DBUS_SYSTEM_BUS_ADDRESS=unix:path=... dotnet run --project stubs/systembus
// Env:    JALRITEC_PHONE_STATE, JALRITEC_PHONE_DATA, JALRITEC_BEACON_RSSI (default -50)
using System.Text;
using System.Text.Json;
using JalriTec.Core;
using Tmds.DBus.Protocol;

// Connects to the bus named by DBUS_SYSTEM_BUS_ADDRESS, claims the BlueZ and NetworkManager names
// with one handler for all paths, then calls Tick once a second. StandIn keeps each object's
// properties in one path-to-interface-to-property map under a single lock. Method calls read and
// change that map, and Change and Emit send the matching PropertiesChanged and InterfacesAdded
// signals. AddAndActivateConnection settles its connection state in a delayed task that takes the
// same lock.
var addr = DBusAddress.System ?? throw new InvalidOperationException("DBUS_SYSTEM_BUS_ADDRESS fehlt");
var conn = new DBusConnection(addr);
await conn.ConnectAsync();
var bus = new StandIn(conn);
conn.AddMethodHandler(bus);
await conn.RequestNameAsync("org.bluez", RequestNameOptions.Default);
await conn.RequestNameAsync("org.freedesktop.NetworkManager", RequestNameOptions.Default);
Console.WriteLine("ready on " + addr);
while (true) { bus.Tick(); await Task.Delay(1000); }

delegate void Body(ref MessageWriter w);

sealed class StandIn(DBusConnection conn) : IPathMethodHandler
{
    const string Props = "org.freedesktop.DBus.Properties", Adapter = "org.bluez.Adapter1", Device = "org.bluez.Device1";
    const string AdapterPath = "/org/bluez/hci0", DevicePath = "/org/bluez/hci0/dev_02_00_00_00_00_01";
    const string Nm = "org.freedesktop.NetworkManager", NmPath = "/org/freedesktop/NetworkManager";
    const string Active = "org.freedesktop.NetworkManager.Connection.Active";
    readonly object _lock = new();
    // path → interface → properties
    readonly Dictionary<string, Dictionary<string, Dictionary<string, VariantValue>>> _objs = new()
    {
        [AdapterPath] = new() { [Adapter] = new() { ["Address"] = "02:00:00:00:00:AA", ["Powered"] = true, ["Discovering"] = false } },
        [NmPath] = new() { [Nm] = new() { ["ActiveConnections"] = VariantValue.Array(Array.Empty<ObjectPath>()) } },
        [NmPath + "/Devices/1"] = new() { ["org.freedesktop.NetworkManager.Device"] = new() { ["DeviceType"] = 2u, ["Interface"] = "wlan0" } },
    };
    short _rssi = short.TryParse(Environment.GetEnvironmentVariable("JALRITEC_BEACON_RSSI"), out var r) ? r : (short)-50;
    int _n;
    (string Active, string Settings, string Ssid)? _joined;

    public string Path => "/";
    public bool HandlesChildPaths => true;

    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    public ValueTask HandleMethodAsync(MethodContext ctx)
    {
        var m = ctx.Request;
        var path = m.PathAsString ?? "";
        var r = m.GetBodyReader();
        lock (_lock)
            switch ((m.InterfaceAsString, m.MemberAsString))
            {
                case (Props, "Get"):
                    {
                        var (iface, name) = (r.ReadString(), r.ReadString());
                        if (Find(path, iface) is { } p && p.TryGetValue(name, out var v)) Reply(ctx, "v", (ref MessageWriter w) => w.WriteVariant(v));
                        else ctx.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", $"{path} {iface}.{name}");
                        break;
                    }
                case (Props, "GetAll"):
                    {
                        // An unknown path or interface gives an empty dictionary in this stub,
                        // whereas real BlueZ and NetworkManager answer GetAll on those with a
                        // D-Bus error.
                        var p = Find(path, r.ReadString()) ?? new();
                        Reply(ctx, "a{sv}", (ref MessageWriter w) => w.WriteDictionary(p));
                        break;
                    }
                case (Props, "Set"):
                    {
                        var (iface, name, v) = (r.ReadString(), r.ReadString(), r.ReadVariantValue());
                        // BlueZ exposes Device1 RSSI as read-only, but this stub accepts Set on it
                        // so that the signal strength can be changed from outside.
                        if ((iface, name) is (Device, "RSSI")) _rssi = v.GetInt16();
                        else if ((iface, name) is (Adapter, "Powered")) Change(AdapterPath, Adapter, new() { ["Powered"] = v.GetBool() });
                        else { ctx.ReplyError("org.freedesktop.DBus.Error.PropertyReadOnly", name); break; }
                        Console.WriteLine($"set {name} {v}");
                        Reply(ctx, null, null);
                        break;
                    }
                case ("org.freedesktop.DBus.ObjectManager", "GetManagedObjects"):
                    Reply(ctx, "a{oa{sa{sv}}}", (ref MessageWriter w) =>
                    {
                        var all = w.WriteDictionaryStart();
                        foreach (var (p, ifaces) in _objs.Where(o => o.Key.StartsWith("/org/bluez")))
                        {
                            w.WriteDictionaryEntryStart(); w.WriteObjectPath(p); WriteIfaces(ref w, ifaces);
                        }
                        w.WriteDictionaryEnd(all);
                    });
                    break;
                // The filter argument is never read, so any filter is accepted, unlike BlueZ,
                // which checks the filter it is given.
                case (Adapter, "SetDiscoveryFilter"):
                    Reply(ctx, null, null);
                    break;
                case (Adapter, "StartDiscovery" or "StopDiscovery"):
                    if (!_objs[AdapterPath][Adapter]["Powered"].GetBool()) { ctx.ReplyError("org.bluez.Error.NotReady", "Resource Not Ready"); break; }
                    Change(AdapterPath, Adapter, new() { ["Discovering"] = m.MemberAsString == "StartDiscovery" });
                    Console.WriteLine(m.MemberAsString);
                    Reply(ctx, null, null);
                    break;
                case (Nm, "GetDevices"):
                    Reply(ctx, "ao", (ref MessageWriter w) => w.WriteArray(new ObjectPath[] { new(NmPath + "/Devices/1") }));
                    break;
                case (Nm, "AddAndActivateConnection"):
                    // Only the leading settings dictionary is read, so the device and
                    // specific-object arguments that NetworkManager's AddAndActivateConnection
                    // also takes are ignored by this stub.
                    Join(ctx, ref r);
                    break;
                case ("org.freedesktop.NetworkManager.Settings.Connection", "Delete"):
                    if (_joined?.Settings != path) { ctx.ReplyError("org.freedesktop.NetworkManager.Settings.Connection.NotFound", path); break; }
                    Console.WriteLine($"leave {_joined.Value.Ssid}");
                    _objs.Remove(_joined.Value.Active);
                    _joined = null;
                    _objs[NmPath][Nm]["ActiveConnections"] = VariantValue.Array(Array.Empty<ObjectPath>());
                    Reply(ctx, null, null);
                    break;
                default:
                    ctx.ReplyUnknownMethodError();
                    break;
            }
        return default;
    }

    /// <summary>Joins only with the phone hotspot's SSID and password; the state settles a second later.</summary>
    void Join(MethodContext ctx, ref Reader r)
    {
        var settings = new Dictionary<string, Dictionary<string, VariantValue>>();
        var end = r.ReadDictionaryStart();
        while (r.HasNext(end)) { var group = r.ReadString(); settings[group] = r.ReadDictionaryOfStringToVariantValue(); }
        var ssid = Encoding.UTF8.GetString(settings["802-11-wireless"]["ssid"].GetArray<byte>());
        var pass = settings.GetValueOrDefault("802-11-wireless-security")?.GetValueOrDefault("psk") is { } p && p.Type == VariantValueType.String ? p.GetString() : "";
        var file = System.IO.Path.Combine(Env("JALRITEC_PHONE_DATA", "stubs/phone/data"), "hotspot.json");
        var hotspot = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!;
        var ok = hotspot.GetValueOrDefault("ssid") == ssid && hotspot.GetValueOrDefault("pass") == pass;
        if (_joined is { } old) _objs.Remove(old.Active);
        var n = ++_n;
        var (active, conf) = ($"{NmPath}/ActiveConnection/{n}", $"{NmPath}/Settings/{n}");
        _objs[active] = new() { [Active] = new() { ["Id"] = settings["connection"]["id"].GetString(), ["State"] = 1u, ["Connection"] = new ObjectPath(conf) } };
        _joined = (active, conf, ssid);
        _objs[NmPath][Nm]["ActiveConnections"] = VariantValue.Array(new ObjectPath[] { new(active) });
        Console.WriteLine($"join {ssid}: activating");
        Reply(ctx, "oo", (ref MessageWriter w) => { w.WriteObjectPath(conf); w.WriteObjectPath(active); });
        _ = Task.Delay(1000).ContinueWith(_ =>
        {
            lock (_lock)
            {
                if (!_objs.TryGetValue(active, out var a)) return;
                a[Active]["State"] = ok ? 2u : 4u;
                Console.WriteLine($"join {ssid}: " + (ok ? "activated" : "failed (wrong SSID or password)"));
                if (ok) return;
                _joined = null;
                _objs[NmPath][Nm]["ActiveConnections"] = VariantValue.Array(Array.Empty<ObjectPath>());
            }
        });
    }

    /// <summary>While discovering, the phone's beacon is seen once a second.</summary>
    public void Tick()
    {
        lock (_lock)
        {
            var adapter = _objs[AdapterPath][Adapter];
            if (!adapter["Powered"].GetBool() || !adapter["Discovering"].GetBool()) return;
            var keys = System.IO.Path.Combine(Env("JALRITEC_PHONE_STATE", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalritec-phone")), "keys.json");
            if (!File.Exists(keys)) return;
            var key = Convert.FromBase64String(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(keys))!["beaconKey"]);
            var md = new Dict<ushort, VariantValue>();
            md.Add(Protocol.BeaconCompanyId, VariantValue.Array(Crypto.BeaconPayload(key, Crypto.BeaconWindow(DateTimeOffset.UtcNow))));
            var seen = new Dictionary<string, VariantValue> { ["ManufacturerData"] = md.AsVariantValue(), ["RSSI"] = _rssi };
            if (_objs.ContainsKey(DevicePath)) { Change(DevicePath, Device, seen); return; }
            _objs[DevicePath] = new() { [Device] = new(seen) { ["Address"] = "02:00:00:00:00:01", ["Name"] = "Testhandy" } };
            Console.WriteLine("device found");
            Emit("/", "org.freedesktop.DBus.ObjectManager", "InterfacesAdded", "oa{sa{sv}}",
                (ref MessageWriter w) => { w.WriteObjectPath(DevicePath); WriteIfaces(ref w, _objs[DevicePath]); });
        }
    }

    Dictionary<string, VariantValue>? Find(string path, string iface) =>
        _objs.TryGetValue(path, out var o) && o.TryGetValue(iface, out var p) ? p : null;

    void Change(string path, string iface, Dictionary<string, VariantValue> changed)
    {
        foreach (var (k, v) in changed) _objs[path][iface][k] = v;
        Emit(path, Props, "PropertiesChanged", "sa{sv}as",
            (ref MessageWriter w) => { w.WriteString(iface); w.WriteDictionary(changed); w.WriteArray(Array.Empty<string>()); });
    }

    static void WriteIfaces(ref MessageWriter w, Dictionary<string, Dictionary<string, VariantValue>> ifaces)
    {
        var d = w.WriteDictionaryStart();
        foreach (var (i, p) in ifaces) { w.WriteDictionaryEntryStart(); w.WriteString(i); w.WriteDictionary(p); }
        w.WriteDictionaryEnd(d);
    }

    static void Reply(MethodContext ctx, string? sig, Body? body)
    {
        var w = ctx.CreateReplyWriter(sig!);
        try { body?.Invoke(ref w); ctx.Reply(w.CreateMessage()); }
        finally { w.Dispose(); }
    }

    void Emit(string path, string iface, string member, string sig, Body body)
    {
        var w = conn.GetMessageWriter();
        try { w.WriteSignalHeader(null, path, iface, member, sig); body(ref w); conn.TrySendMessage(w.CreateMessage()); }
        finally { w.Dispose(); }
    }
}
