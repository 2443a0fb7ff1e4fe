using System;
using System.IO;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalriTec.Core;

namespace JalriTec;

/// <summary>At most one JalriTec GUI per user. A second start hands its request to
/// the running instance and exits.</summary>
internal sealed class SingleInstance : IDisposable
{
	static string PipeName => "JalriTec-" + Environment.UserName;

	private readonly CancellationTokenSource _cts = new();
	private readonly Socket? _socket;   // unix only
	private readonly string? _path;     // unix only

	private SingleInstance(Socket? socket, string? path)
	{
		_socket = socket;
		_path = path;
		_ = Task.Run(Listen);
	}

	private static string SocketPath =>
		Path.Combine(AppPaths.RuntimeDir ?? Path.Combine(Path.GetTempPath(), "jalritec-" + Environment.UserName), "app.sock");

	/// <summary>Returns null when another instance already owns the lock — the caller
	/// asks it to show its window and exits.</summary>
	public static SingleInstance? TryStart()
	{
		if (OperatingSystem.IsWindows())
		{
			// On Windows the lock is only "nobody answers on the pipe"; no socket is created.
			if (SignalShow(probeOnly: true))
				return null;
			return new SingleInstance(null, null);
		}
		var path = SocketPath;
		SecureFiles.EnsureDirectory(Path.GetDirectoryName(path));
		if (File.Exists(path))
		{
			if (SignalShow(probeOnly: true))
				return null; // a live instance answered
			// A socket file that nobody answers on is left over from an ended run. It is removed
			// so Bind can succeed.
			try { File.Delete(path); } catch { } // stale socket file
		}
		var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
		try
		{
			socket.Bind(new UnixDomainSocketEndPoint(path));
			// Only the owner may connect to the socket file.
			File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
			socket.Listen(4);
		}
		catch (SocketException)
		{
			socket.Dispose();
			// A failed Bind is treated as another instance holding the path.
			return null; // lost a race to another instance
		}
		return new SingleInstance(socket, path);
	}

	/// <summary>Sends a command line to the running instance. Returns false when no
	/// instance is reachable. <paramref name="what"/> is "show" for plain "open the window",
	/// or "webcam" to open it and show the camera/microphone panel.</summary>
	public static bool SignalShow(bool probeOnly = false, string what = "show")
	{
		var command = what + "\n";
		if (probeOnly)
			command = "ping\n"; // an instance that answers must not be surfaced now
		try
		{
			if (OperatingSystem.IsWindows())
			{
				using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
				pipe.Connect(timeout: 300);
				pipe.Write(Encoding.UTF8.GetBytes(command));
				return true;
			}
			using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
			socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
			socket.Send(Encoding.UTF8.GetBytes(command));
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public static event Action? ShowRequested;
	public static event Action? WebcamRequested;

	private async Task Listen()
	{
		while (!_cts.IsCancellationRequested)
		{
			try
			{
				string text;
				if (_socket != null)
				{
					using var client = await _socket.AcceptAsync(_cts.Token);
					// Connections from other users are dropped.
					if (OperatingSystem.IsLinux() && UnlockSocketServer.PeerUid(client) != UnlockSocketServer.CurrentUid())
						continue;
					// Commands are a single short line, read with one receive of at most 64 bytes.
					var buf = new byte[64];
					var n = await client.ReceiveAsync(buf, SocketFlags.None, _cts.Token);
					text = Encoding.UTF8.GetString(buf, 0, n);
				}
				else
				{
					// A new single-client pipe is created per request and limited to the current
					// user.
					using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
					await pipe.WaitForConnectionAsync(_cts.Token);
					var buf = new byte[64];
					var n = await pipe.ReadAsync(buf, _cts.Token);
					text = Encoding.UTF8.GetString(buf, 0, n);
				}
				if (text.StartsWith("show"))
					ShowRequested?.Invoke();
				else if (text.StartsWith("webcam"))
					WebcamRequested?.Invoke();
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception)
			{
				// The pause keeps a persistent error from spinning the loop.
				await Task.Delay(200);
			}
		}
	}

	public void Dispose()
	{
		// Cancelling ends Listen. Deleting the socket file spares the next start a probe against a
		// dead path.
		_cts.Cancel();
		_socket?.Dispose();
		if (_path != null)
			try { File.Delete(_path); } catch { }
	}
}
