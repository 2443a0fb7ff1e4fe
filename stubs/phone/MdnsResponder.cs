// Stand-in phone (see StandInPhone.cs): answers mDNS queries for _jalritec._tcp.local that reach
// it on its address (the PC sends them there when JALRITEC_LOCAL_ADDRESS is set) with PTR, SRV,
// TXT (id = Crypto.PhoneId of the phone's key) and A records, straight back to the sender.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalriTec.Core;

namespace JalriTec.StandInPhone;

internal sealed class MdnsResponder : IDisposable
{
    private const int Ttl = 120;
    private readonly StandInPhone _phone;
    private readonly UdpClient _udp = new(AddressFamily.InterNetwork);
    private readonly CancellationTokenSource _cts = new();

    public MdnsResponder(StandInPhone phone, int port)
    {
        _phone = phone;
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Parse(phone.Opt.Address), port));
        _ = Task.Run(Loop);
    }

    private string Instance => $"{_phone.Opt.Name}.{Protocol.MdnsService}";
    private string Host => $"jalritec-{_phone.Id}.local";

    private async Task Loop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var names = Questions(got.Buffer);
            if (!names.Any(n => n.Equals(Protocol.MdnsService, StringComparison.OrdinalIgnoreCase)
                                || n.Equals(Instance, StringComparison.OrdinalIgnoreCase) || n.Equals(Host, StringComparison.OrdinalIgnoreCase)))
                continue;
            try { await _udp.SendAsync(Answer(), got.RemoteEndPoint); } catch (SocketException) { }
            _phone.Log($"mDNS query from {got.RemoteEndPoint} for {string.Join(", ", names)}: answered {Instance} port {_phone.Port}");
        }
    }

    /// <summary>The question names of a query; none for a response or a broken packet.</summary>
    private static List<string> Questions(byte[] m)
    {
        var names = new List<string>();
        // A length byte with either of its top two bits set, as a compression pointer has, ends
        // the parse, so this question and any later ones are dropped, although DNS allows pointers
        // in question names.
        if (m.Length < 12 || (m[2] & 0x80) != 0) return names;
        int count = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(4)), pos = 12;
        try
        {
            for (int q = 0; q < count; q++)
            {
                var labels = new List<string>();
                while (m[pos] != 0 && (m[pos] & 0xC0) == 0) { labels.Add(Encoding.UTF8.GetString(m, pos + 1, m[pos])); pos += 1 + m[pos]; }
                if (m[pos] != 0) break;
                pos += 5;
                names.Add(string.Join('.', labels));
            }
        }
        catch (ArgumentException) { }
        catch (IndexOutOfRangeException) { }
        return names;
    }

    /// <summary>
    /// Every matching query gets all four records, whatever record type it asked for; header byte
    /// 0x84 sets the response and authoritative bits, and the answer count is fixed at 4.
    /// </summary>
    private byte[] Answer()
    {
        var m = new MemoryStream();
        m.Write([0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0]);
        Record(m, Protocol.MdnsService, Mdns.TypePtr, 0x0001, Name(Instance));
        var port = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(port, (ushort)_phone.Port);
        Record(m, Instance, Mdns.TypeSrv, 0x8001, [0, 0, 0, 0, .. port, .. Name(Host)]);
        var txt = Encoding.UTF8.GetBytes("id=" + _phone.Id);
        Record(m, Instance, Mdns.TypeTxt, 0x8001, [(byte)txt.Length, .. txt]);
        Record(m, Host, Mdns.TypeA, 0x8001, IPAddress.Parse(_phone.Opt.Address).GetAddressBytes());
        return m.ToArray();
    }

    private static void Record(MemoryStream m, string name, int type, int cls, byte[] data)
    {
        m.Write(Name(name));
        var h = new byte[10];
        BinaryPrimitives.WriteUInt16BigEndian(h, (ushort)type);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(2), (ushort)cls);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(4), Ttl);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(8), (ushort)data.Length);
        m.Write(h);
        m.Write(data);
    }

    private static byte[] Name(string name)
    {
        var m = new MemoryStream();
        foreach (var label in name.Split('.'))
        {
            var b = Encoding.UTF8.GetBytes(label);
            m.WriteByte((byte)b.Length);
            m.Write(b);
        }
        m.WriteByte(0);
        return m.ToArray();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
    }
}
