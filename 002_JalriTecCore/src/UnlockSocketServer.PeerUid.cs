/*
 * Asks the Linux kernel, through libc getsockopt with SO_PEERCRED, for the credentials of the
 * process at the other end of a Unix socket, and returns only its user ID.
 */
using System.Net.Sockets;

namespace JalriTec.Core;

public sealed partial class UnlockSocketServer
{
    private const int SolSocket = 1, SoPeerCred = 17;

    /// <summary>
    /// Field order pid, uid, gid follows Linux struct ucred.
    /// </summary>
    private struct UCred { public int Pid; public uint Uid; public uint Gid; }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int fd, int level, int name, out UCred value, ref int len);

    /// <summary>Nutzerkennung der Gegenseite eines Unix-Sockets (SO_PEERCRED), null wenn unbekannt.</summary>
    public static uint? PeerUid(Socket s)
    {
        int len = System.Runtime.InteropServices.Marshal.SizeOf<UCred>();
        try { return getsockopt((int)s.Handle, SolSocket, SoPeerCred, out var cred, ref len) == 0 ? cred.Uid : null; }
        catch { return null; }
    }
}
