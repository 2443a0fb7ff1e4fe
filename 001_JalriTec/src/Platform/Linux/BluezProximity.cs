/*
 * Tracks nearby Bluetooth LE devices through BlueZ over the system D-Bus and answers whether a
 * matching beacon was seen recently. StartAsync connects, subscribes to InterfacesAdded and
 * PropertiesChanged, then calls GetManagedObjects, and all three feed Update. Update records the
 * tracked adapter's power and discovery state and, for each device path, the last beacon bytes,
 * RSSI and time. SeenRecently reads that shared table. ScanAsync and SetScan set the scan wish,
 * and ApplyScanAsync, serialised by a semaphore, turns discovery on or off to match it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Tmds.DBus.Protocol;
using Tmds.DBus;
using JalriTec.Core;

namespace JalriTec.Platform.Linux;

/// <summary>
/// BlueZ(org.bluez)の近接検出。
///
/// ビーコンは ManufacturerData のうち未定義 ID 0xFFFF の値として読む。
///
/// 走査は必要な窓の間だけ有効にする。BlueZ の DuplicateData では RSSI 変化ごとに
/// PropertiesChanged が飛ぶので、RSSI だけが変わった端末も更新時刻を進める。
/// </summary>
public sealed class BluezProximity : IProximitySource, IDisposable
{
    private const string Bluez = "org.bluez";
    private DBusConnection? _conn;
    /// <summary>
    /// Path of the tracked adapter, set by Update; null until one is reported.
    /// </summary>
    private string? _adapter;
    private bool _powered;
    /// <summary>
    /// Lets only one ApplyScanAsync talk to the adapter at a time, so the wish and _scanning are
    /// checked and changed together.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    // path → 最後に見たビーコン(時刻つき)
    private readonly ConcurrentDictionary<string, Seen> _seen = new();

    /// <summary>
    /// True only once an adapter has been seen and reported powered; ScanAsync refuses to run until
    /// then.
    /// </summary>
    public bool Available => _adapter is not null && _powered;

    private sealed class Seen
    {
        public byte[]? Data;
        public DateTimeOffset At;
        /// <summary>
        /// Starts at the lowest value, so a device with beacon data but no RSSI yet fails any
        /// minRssi check above short.MinValue.
        /// </summary>
        public short Rssi = short.MinValue;
    }

    /// <summary>初期化とシグナル購読。失敗は黙って「利用不可」(BlueZ の無い配布形態でも動く)。</summary>
    public async Task StartAsync()
    {
        try
        {
            var addr = DBusAddress.System;
            if (string.IsNullOrEmpty(addr)) return;
            var conn = new DBusConnection(addr);
            await conn.ConnectAsync().ConfigureAwait(false);
            _conn = conn;

            // Subscribing before the snapshot leaves no gap for devices that appear in between;
            // seeing one twice is harmless because Update only overwrites.
            await conn.WatchSignalAsync(Bluez, null, "org.freedesktop.DBus.ObjectManager",
                "InterfacesAdded",
                (Message m, object? _) => {
                    var r = m.GetBodyReader();
                    var path = r.ReadObjectPathAsString();
                    var ifaces = ReadInterfaces(ref r);
                    return (path, ifaces);
                },
                handler: (ex, v) => { if (ex is null) foreach (var (i, props) in v.ifaces) Update(v.path, i, props); },
                readerState: null, emitOnCapturedContext: false, flags: ObserverFlags.None).ConfigureAwait(false);

            await conn.WatchSignalAsync(Bluez, null, "org.freedesktop.DBus.Properties",
                "PropertiesChanged",
                (Message m, object? _) => {
                    var r = m.GetBodyReader();
                    var iface = r.ReadString();
                    var props = r.ReadDictionaryOfStringToVariantValue();
                    // The changed object's path comes from the message header rather than the
                    // body; the invalidated-properties list is not read.
                    return (path: m.PathAsString ?? "", iface, props);
                },
                handler: (ex, v) => { if (ex is null) Update(v.path, v.iface, v.props); },
                readerState: null, emitOnCapturedContext: false, flags: ObserverFlags.None).ConfigureAwait(false);

            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception) { _conn?.Dispose(); _conn = null; }
    }

    /// <summary>GetManagedObjects で現在の状態を取る(購読前からある端末の分)。</summary>
    private async Task RefreshAsync()
    {
        var conn = _conn; if (conn is null) return;
        var call = DBusMsg.Call(conn, Bluez, "/", "org.freedesktop.DBus.ObjectManager", "GetManagedObjects", null);
        // Each reply entry is an object path with its interface-to-properties map, replayed
        // through Update as if it had just been added.
        foreach (var (path, ifaces) in await conn.CallMethodAsync(call,
            static (Message m, object? _) => {
                var r = m.GetBodyReader();
                var list = new List<(string, Dictionary<string, Dictionary<string, VariantValue>>)>();
                var end = r.ReadDictionaryStart();
                while (r.HasNext(end))
                {
                    var p = r.ReadObjectPathAsString();
                    list.Add((p, ReadInterfaces(ref r)));
                }
                return list;
            }).ConfigureAwait(false))
            foreach (var (iface, props) in ifaces) Update(path, iface, props);
    }

    private static Dictionary<string, Dictionary<string, VariantValue>> ReadInterfaces(ref Reader r)
    {
        var d = new Dictionary<string, Dictionary<string, VariantValue>>();
        var end = r.ReadDictionaryStart();
        while (r.HasNext(end)) { var name = r.ReadString(); d[name] = r.ReadDictionaryOfStringToVariantValue(); }
        return d;
    }

    private void Update(string path, string iface, Dictionary<string, VariantValue> props)
    {
        if (iface == "org.bluez.Adapter1")
        {
            // Only the first adapter path seen is tracked; signals from any other adapter are
            // dropped.
            if (_adapter is null || _adapter == path)
            {
                _adapter = path;
                if (props.TryGetValue("Powered", out var pw))
                {
                    var was = _powered; _powered = pw.GetBool();
                    // When power comes back on while a scan is wanted, discovery is restarted in
                    // the background.
                    if (_powered && !was && _wantScan) _ = ApplyScanAsync();
                }
                // Discovery stopping on its own clears _scanning, so the next ApplyScanAsync
                // starts it again; a true value is never copied in.
                if (props.TryGetValue("Discovering", out var disc) && !disc.GetBool()) _scanning = false;
            }
            return;
        }
        if (iface != "org.bluez.Device1") return;
        // Every Device1 update creates an entry, even one without beacon data; SeenRecently skips
        // such entries because Data stays null.
        var s = _seen.GetOrAdd(path, static _ => new Seen());
        bool touched = false;
        if (props.TryGetValue("ManufacturerData", out var md))
            try
            {
                foreach (var (id, v) in md.GetDictionary<ushort, VariantValue>())
                {
                    // ビーコンは未定義 ID(0xFFFF)にだけ載る。
                    if (id != 0xFFFF) continue;
                    // Data is replaced only when the 0xFFFF entry is present; otherwise the
                    // earlier beacon bytes are kept.
                    s.Data = v.GetArray<byte>();
                    touched = true;
                }
            }
            catch (Exception) { /* 形が違う端末。読まない。 */ }
        if (props.TryGetValue("RSSI", out var rv)) { s.Rssi = rv.GetInt16(); touched = true; }
        if (touched) s.At = DateTimeOffset.UtcNow;
    }

    /// <summary>直近の窓の中で、十分な強さのビーコンが見えたか。</summary>
    public bool SeenRecently(byte[] beaconKey, int minRssi, TimeSpan within)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var s in _seen.Values)
        {
            var d = s.Data;
            // An entry counts only if it has beacon bytes, was touched within the window and is at
            // least minRssi. For example, with minRssi -70 an entry at -75 is skipped.
            if (d is null || now - s.At > within || s.Rssi < minRssi) continue;
            // The key, the raw bytes and the current time go to Crypto.BeaconMatches, and the
            // first match ends the search.
            if (Crypto.BeaconMatches(beaconKey, d, now)) return true;
        }
        return false;
    }

    /// <summary>
    /// 走査を有効にして、ビーコンが見えるか期限まで待つ。
    /// 呼ぶ前に走査を望んでいなければ、終わりに走査の希望を戻す。
    /// </summary>
    public async Task<bool> ScanAsync(byte[] beaconKey, int minRssi, TimeSpan scan,
        CancellationToken ct)
    {
        if (!Available) return false;
        var wasWanted = _wantScan;
        _wantScan = true; await ApplyScanAsync().ConfigureAwait(false);
        try
        {
            var end = DateTimeOffset.UtcNow + scan;
            while (DateTimeOffset.UtcNow < end)
            {
                // Polls every 200 ms with a fixed 3 s freshness window, so a 10 s scan checks
                // about 50 times. Cancelling ct throws from Task.Delay, and the finally block
                // still runs.
                if (SeenRecently(beaconKey, minRssi, TimeSpan.FromSeconds(3))) return true;
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
            // One last check after the deadline catches a beacon that arrived during the final
            // delay.
            return SeenRecently(beaconKey, minRssi, TimeSpan.FromSeconds(3));
        }
        finally
        {
            // Discovery is stopped only when neither the caller before the scan nor SetScan
            // meanwhile wanted it, and the stop runs in the background.
            if (!wasWanted && !_scanSet) { _wantScan = false; _ = ApplyScanAsync(); }
        }
    }

    /// <summary>走査の希望。アダプタの実際の状態とは別に持つ。</summary>
    private bool _wantScan;
    /// <summary>The background scan wish last given to SetScan, which a finished ScanAsync keeps.</summary>
    private bool _scanSet;
    private bool _scanning;

    public void SetScan(bool on) { _scanSet = on; _wantScan = on; _ = ApplyScanAsync(); }

    /// <summary>
    /// 希望とアダプタの状態(Powered・Discovering)を突き合わせ、噛み合わなければ直す。
    /// 失敗は黙る。
    /// </summary>
    private async Task ApplyScanAsync()
    {
        var conn = _conn;
        if (conn is null || _adapter is null) return;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Discovery starts only with a wish, power and no current scan. The filter is set
            // before StartDiscovery so that this session already uses it.
            if (_wantScan && _powered && !_scanning)
            {
                // LE だけを、重複広告も含めて受ける(RSSI の変化を拾うため)。
                var setFilter = DBusMsg.Call(conn, Bluez, _adapter, "org.bluez.Adapter1",
                    "SetDiscoveryFilter", "a{sv}", static (ref MessageWriter w) => {
                        var start = w.WriteDictionaryStart();
                        w.WriteDictionaryEntryStart(); w.WriteString("Transport"); w.WriteVariantString("le");
                        w.WriteDictionaryEntryStart(); w.WriteString("DuplicateData"); w.WriteVariantBool(true);
                        w.WriteDictionaryEnd(start);
                    });
                await conn.CallMethodAsync(setFilter).ConfigureAwait(false);
                await CallAsync(conn, "StartDiscovery").ConfigureAwait(false);
                // _scanning is set only after both calls succeed; if either throws, it stays false
                // and the next call tries again.
                _scanning = true;
            }
            else if (!_wantScan && _scanning)
            {
                // The flag is cleared before StopDiscovery, so a failed stop still leaves it off.
                _scanning = false;
                await CallAsync(conn, "StopDiscovery").ConfigureAwait(false);
            }
        }
        catch (Exception) { }
        finally { _lock.Release(); }
    }

    private Task CallAsync(DBusConnection c, string member) =>
        c.CallMethodAsync(DBusMsg.Call(c, Bluez, _adapter!, "org.bluez.Adapter1", member, null));

    public void Dispose()
    {
        _wantScan = false;
        // Waits up to one second for discovery to stop before the connection is disposed.
        try { ApplyScanAsync().Wait(1000); } catch { }
        _conn?.Dispose();
    }
}
