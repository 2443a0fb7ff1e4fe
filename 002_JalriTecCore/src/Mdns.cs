/*
 * Sends one mDNS question for a service type, collects the DNS records that come back and turns
 * PTR, SRV, TXT and A/AAAA records into MdnsService entries. BrowseAsync opens the sockets and
 * starts one Receive loop per socket, and each loop parses packets with Parse into a list shared
 * under a lock. It then sends the BuildQuery packet through SendAsync on every local IPv4
 * interface, and halfway through the timeout asks again for SRV, TXT or A records still missing.
 * When time runs out, the sockets are disposed and Resolve joins the collected records. Parse,
 * BuildQuery and Resolve keep no state and can be called on their own.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace JalriTec.Core;

/// <summary>
/// Minimaler mDNS/DNS-SD — nur was gebraucht wird: eine PTR-Anfrage stellen,
/// Antworten sammeln, A/PTR/SRV/TXT daraus zusammensetzen.
///
/// Port 5353 wird nach Möglichkeit **geteilt** (SO_REUSEADDR + Multicast-Beitritt
/// auf jeder Schnittstelle), daneben läuft ein eigener Socket auf einem freien Port.
/// </summary>
public static class Mdns
{
    /// <summary>
    /// When AppPaths.LocalAddress is set it replaces the usual mDNS IPv4 group address; the port
    /// stays 5353 either way.
    /// </summary>
    private static readonly IPEndPoint Group = new(IPAddress.Parse(AppPaths.LocalAddress ?? "224.0.0.251"), 5353);
    /// <summary>
    /// DNS record type codes; Parse keeps only records of these five types.
    /// </summary>
    public const int TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeAaaa = 28, TypeSrv = 33;

    /// <summary>Fragt einmal per PTR nach `service` und liest die Antworten zurück.</summary>
    public static async Task<IReadOnlyList<MdnsService>> BrowseAsync(
        string service, TimeSpan timeout, CancellationToken ct)
    {
        // Written by every receive loop and read here, so each access locks on the list itself.
        var records = new List<Record>();
        var sockets = new List<UdpClient>();
        try
        {
            // Port 0 gives an ephemeral port; answers to questions carrying the unicast-response
            // bit arrive here.
            sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Any, 0)));     // eigener (für Unicast-Antworten)
            // The shared 5353 socket is tried only without a LocalAddress override; if opening
            // fails, browsing goes on with the ephemeral socket alone.
            var shared = AppPaths.LocalAddress is null ? TryOpenShared() : null;                                    // geteilt (empfängt Multicast)
            if (shared is not null) sockets.Add(shared);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // cts bounds both the receive loops and the delay below: with a 2 s timeout,
            // collection ends 2 s after this line.
            cts.CancelAfter(timeout);
            // Receivers start before anything is sent, so an early answer is not missed by a
            // socket nobody is reading yet.
            var receivers = sockets.Select(s => Receive(s, records, cts.Token)).ToArray();

            // Sending uses the caller's token rather than cts, so the timeout does not cut a send
            // short.
            await SendAsync(sockets, BuildQuery([(service, TypePtr)], unicastResponse: true), ct)
                .ConfigureAwait(false);

            // Die erste halbe Zeit wird nur gesammelt; dann fehlende SRV/TXT/A
            // gezielt nachfragen.
            try { await Task.Delay(timeout / 2, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            // Skips the follow-up if the timeout or the caller cancelled during the delay.
            if (!cts.IsCancellationRequested)
            {
                List<Record> snapshot;
                // Copied under the lock because receivers keep adding while the follow-up is
                // worked out.
                lock (records) snapshot = [.. records];
                var followUp = new List<(string name, int type)>();
                foreach (var inst in snapshot.Where(r => r.Type == TypePtr
                                                      && r.Name.Equals(service, StringComparison.OrdinalIgnoreCase))
                                             .Select(r => r.Target!).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var srv = snapshot.LastOrDefault(r => r.Type == TypeSrv
                        && r.Name.Equals(inst, StringComparison.OrdinalIgnoreCase));
                    // Without an SRV the instance's TXT is unknown too, so both are asked for; an
                    // A question can only be built once an SRV names the host.
                    if (srv is null) { followUp.Add((inst, TypeSrv)); followUp.Add((inst, TypeTxt)); continue; }
                    if (!snapshot.Any(r => r.Type == TypeA && r.Name.Equals(srv.Target,
                                                                            StringComparison.OrdinalIgnoreCase)))
                        followUp.Add((srv.Target!, TypeA));
                }
                // All follow-up questions go out in one packet, and nothing is sent when the
                // snapshot is already complete.
                if (followUp.Count > 0)
                    await SendAsync(sockets, BuildQuery(followUp, unicastResponse: true), ct)
                        .ConfigureAwait(false);
            }

            // Receivers swallow their own cancellation; this catch only guards the wait.
            try { await Task.WhenAll(receivers).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        finally { foreach (var s in sockets) s.Dispose(); }
        List<Record> all;
        // The sockets are disposed by now, so this copy is the final set of records.
        lock (records) all = [.. records];
        return Resolve(service, all);
    }

    /// <summary>Multicast geht über *eine* Schnittstelle — an alle raus.</summary>
    private static async Task SendAsync(List<UdpClient> sockets, byte[] query, CancellationToken ct)
    {
        var local = LocalIPv4().ToList();
        foreach (var s in sockets)
        {
            // With no usable interface found, the query is sent once through the system's default
            // route.
            if (local.Count == 0) { try { await s.SendAsync(query, Group, ct).ConfigureAwait(false); } catch (SocketException) { } continue; }
            foreach (var addr in local)
            {
                try
                {
                    // Choosing the outgoing interface per address makes the query leave on each
                    // interface; an error on one address skips only that address.
                    s.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, addr.GetAddressBytes());
                    await s.SendAsync(query, Group, ct).ConfigureAwait(false);
                }
                catch (SocketException) { }
            }
        }
    }

    private static async Task Receive(UdpClient s, List<Record> into, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // One datagram per iteration; a packet Parse cannot read adds nothing.
                var got = await s.ReceiveAsync(ct).ConfigureAwait(false);
                var parsed = Parse(got.Buffer);
                lock (into) into.AddRange(parsed);
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Port 5353 geteilt öffnen und der Gruppe auf jeder Schnittstelle
    /// beitreten; null, wenn das nicht geht.</summary>
    private static UdpClient? TryOpenShared()
    {
        UdpClient? u = null;
        try
        {
            u = new UdpClient(AddressFamily.InterNetwork);       // IPv4: mDNS ist dort der Normalzustand
            // ReuseAddress must be set before Bind so an mDNS responder already holding 5353 does
            // not make the bind fail.
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.ExclusiveAddressUse = false;
            u.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
            foreach (var addr in LocalIPv4())
                try { u.JoinMulticastGroup(Group.Address, addr); } catch (SocketException) { }
            u.MulticastLoopback = false;     // unsere eigenen Fragen nicht zurückspiegeln
            return u;
        }
        catch (SocketException) { u?.Dispose(); return null; }
    }

    private static IEnumerable<IPAddress> LocalIPv4()
    {
        NetworkInterface[] ifs;
        // Any failure to list interfaces yields an empty sequence, which makes SendAsync fall back
        // to a single send.
        try { ifs = NetworkInterface.GetAllNetworkInterfaces(); } catch { yield break; }
        foreach (var i in ifs)
        {
            if (i.OperationalStatus != OperationalStatus.Up
                || i.NetworkInterfaceType == NetworkInterfaceType.Loopback || !i.SupportsMulticast)
                continue;
            foreach (var a in i.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork) yield return a.Address;
        }
    }

    // ---- Nachrichten bauen (DNS-Format) ----

    /// <summary>Eine Abfrage: mehrere Fragen in einem Paket sparen Umläufe.</summary>
    public static byte[] BuildQuery(IReadOnlyList<(string name, int type)> questions, bool unicastResponse)
    {
        var m = new MemoryStream();
        // 12-byte header: id 0, flags 0 (standard query), the question count in the low byte of
        // QDCOUNT, all other counts zero.
        m.Write(new byte[] { 0, 0, 0, 0, 0, (byte)questions.Count, 0, 0, 0, 0, 0, 0 });   // id=0, flags=0 (Query), qd
        foreach (var (name, type) in questions)
        {
            WriteName(m, name);
            var q = new byte[4];
            BinaryPrimitives.WriteUInt16BigEndian(q, (ushort)type);
            // Class IN is 1; the top bit set gives 0x8001, the mDNS request for a unicast reply.
            BinaryPrimitives.WriteUInt16BigEndian(q.AsSpan(2), (ushort)(unicastResponse ? 0x8001 : 0x0001));
            m.Write(q);
        }
        return m.ToArray();
    }

    private static void WriteName(Stream m, string name)
    {
        // The trailing dot is dropped so "a.local." and "a.local" encode alike; "_http._tcp.local"
        // becomes 5 "_http" 4 "_tcp" 5 "local" 0.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            m.WriteByte((byte)bytes.Length);
            m.Write(bytes);
        }
        m.WriteByte(0);
    }

    // ---- Antworten lesen ----

    /// <summary>Eine Antwort in ihre Einträge zerlegen (kaputte Pakete werden bis zur Bruchstelle gelesen).</summary>
    public static List<Record> Parse(byte[] msg)
    {
        var records = new List<Record>();
        try
        {
            if (msg.Length < 12) return records;
            // Only packets with the QR bit set, i.e. responses, are read.
            if ((BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(2)) & 0x8000) == 0) return records;   // keine Antwort
            int qd = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(4));
            // Answer, authority and additional records are read as one run, since responders often
            // put SRV, TXT and A in the additional section.
            int count = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(6))
                + BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(8))
                + BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(10));
            int pos = 12;
            // Each question is a name followed by 4 bytes of type and class, all skipped.
            for (int i = 0; i < qd; i++) { ReadName(msg, ref pos); pos += 4; }            // Fragen nur als Offset
            for (int i = 0; i < count && pos < msg.Length; i++)
            {
                string name = ReadName(msg, ref pos);
                int type = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(pos));
                // After type (2), class (2) and TTL (4) comes RDLENGTH at offset 8; adding 10
                // moves pos to the RDATA.
                int len = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(pos + 8));
                pos += 10;
                // A record running past the end stops parsing; earlier records are kept.
                if (pos + len > msg.Length) break;
                var data = msg[pos..(pos + len)];
                // Names inside RDATA may point anywhere in the message, so ReadName reads from msg
                // at dataPos rather than from the copied data.
                int dataPos = pos;
                switch (type)
                {
                    case TypePtr:
                        records.Add(new Record(name, type, data, Target: ReadName(msg, ref dataPos)));
                        break;
                    case TypeSrv:
                        // SRV RDATA is priority, weight, port, target: port at +4, target name at
                        // +6; priority and weight are ignored.
                        int port = BinaryPrimitives.ReadUInt16BigEndian(msg.AsSpan(pos + 4));
                        dataPos = pos + 6;
                        records.Add(new Record(name, type, data, Target: ReadName(msg, ref dataPos), Port: port));
                        break;
                    case TypeA:
                        if (len == 4) records.Add(new Record(name, type, data, Address: new IPAddress(data)));
                        break;
                    case TypeAaaa:
                        if (len == 16) records.Add(new Record(name, type, data, Address: new IPAddress(data)));
                        break;
                    case TypeTxt:
                        records.Add(new Record(name, type, data, Txt: ParseTxt(data)));
                        break;
                }
                // Advancing by RDLENGTH keeps position correct whatever ReadName consumed, and
                // skips unknown types.
                pos += len;
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException)
        { /* kaputtes Paket: bisher Gelesenes zurückgeben */ }
        return records;
    }

    /// <summary>
    /// Advances pos past the name as stored at pos: to the byte after the first compression pointer
    /// if one occurs, otherwise past the terminating zero.
    /// </summary>
    private static string ReadName(byte[] msg, ref int pos)
    {
        var labels = new List<string>();
        int p = pos;
        int hops = 0;
        bool jumped = false;
        while (true)
        {
            byte len = msg[p];
            if (len == 0) { p++; break; }
            if ((len & 0xC0) == 0xC0)                 // Namenszeiger (§4.1.4) — folgen, Obergrenze gegen Schleifen
            {
                // Low 14 bits form the offset: bytes C0 0C give offset 12, the start of the first
                // question.
                int off = ((len & 0x3F) << 8) | msg[p + 1];
                if (!jumped) pos = p + 2;
                jumped = true;
                // More than 32 jumps counts as a loop; Parse catches the FormatException.
                if (++hops > 32) throw new FormatException("Namensschleife");
                p = off;
                continue;
            }
            // Reads past the buffer throw out-of-range exceptions, which Parse also catches.
            labels.Add(Encoding.UTF8.GetString(msg, p + 1, len));
            p += 1 + len;
        }
        if (!jumped) pos = p;
        return string.Join('.', labels);
    }

    private static Dictionary<string, string> ParseTxt(byte[] data)
    {
        var txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        while (i < data.Length)
        {
            // Each TXT string is one length byte followed by that many bytes.
            int len = data[i++];
            if (i + len > data.Length) break;
            var kv = Encoding.UTF8.GetString(data, i, len);
            i += len;
            int eq = kv.IndexOf('=');
            // "path=/x" stores path → "/x"; "flag" stores flag → ""; "=x" has eq 0 and is stored
            // as key "=x" → ""; a repeated key, compared case-insensitively, overwrites.
            if (eq > 0) txt[kv[..eq]] = kv[(eq + 1)..];
            else if (kv.Length > 0) txt[kv] = "";
        }
        return txt;
    }

    // ---- zusammensetzen (PTR → SRV/TXT/A → ein Gerät) — pur, damit testbar ----

    public sealed record Record(string Name, int Type, byte[] Data,
        string? Target = null, int Port = 0, IPAddress? Address = null,
        IReadOnlyDictionary<string, string>? Txt = null);

    public static IReadOnlyList<MdnsService> Resolve(string service, IReadOnlyList<Record> records)
    {
        var result = new List<MdnsService>();
        foreach (var inst in records
            .Where(r => r.Type == TypePtr && r.Name.Equals(service, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Target!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // If several SRV records exist for an instance, the last received wins.
            var srv = records.LastOrDefault(r => r.Type == TypeSrv && r.Name.Equals(inst, StringComparison.OrdinalIgnoreCase));
            if (srv is null) continue;                          // ohne SRV gibt's keinen Ort zum Hinfahren
            // An instance without TXT gets an empty dictionary.
            var txt = records.LastOrDefault(r => r.Type == TypeTxt && r.Name.Equals(inst, StringComparison.OrdinalIgnoreCase))?.Txt
                      ?? new Dictionary<string, string>();
            // IPv4 (A) vor IPv6 (AAAA).
            var addrs = records
                .Where(r => (r.Type == TypeA || r.Type == TypeAaaa) && r.Name.Equals(srv.Target, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Address!).Distinct().OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .ToList();
            // "Living Room._http._tcp.local" with service "_http._tcp.local" becomes "Living
            // Room"; names without that suffix stay whole.
            string nice = inst.EndsWith("." + service, StringComparison.OrdinalIgnoreCase)
                ? inst[..^(service.Length + 1)] : inst;
            result.Add(new MdnsService(nice, srv.Target!, addrs, srv.Port, txt));
        }
        return result;
    }
}
