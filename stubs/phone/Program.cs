// Stand-in phone (see StandInPhone.cs for what it is and its commands): reads commands from
// standard input and from a control socket on 127.0.0.1 (one command a line, one answer a line).
//   dotnet run --project stubs/phone -- [--port 8787] [--code 123456] [--control 8788] [--mdns 5353]
//                                       [--data DIR] [--state DIR] [--address 127.0.0.1] [--name NAME]
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using JalriTec.StandInPhone;

var o = new StandInPhoneOptions();
int control = 8788;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    var v = args[i + 1];
    switch (args[i])
    {
        case "--port": o.Port = int.Parse(v); break;
        case "--code": o.PairCode = v; break;
        case "--control": control = int.Parse(v); break;
        case "--mdns": o.MdnsPort = int.Parse(v); break;
        case "--data": o.DataDir = Path.GetFullPath(v); break;
        case "--state": o.StateDir = Path.GetFullPath(v); break;
        case "--address": o.Address = v; break;
        case "--name": o.Name = v; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}

using var phone = new StandInPhone(o);
phone.Start();
var done = new TaskCompletionSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.TrySetResult(); });
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.TrySetResult(); });

string Run(string line)
{
    var answer = phone.Execute(line);
    if (line.Trim() == "quit") done.TrySetResult();
    return answer;
}

if (control > 0)
{
    var listener = new TcpListener(IPAddress.Loopback, control);
    listener.Start();
    phone.Log($"control socket on 127.0.0.1:{control}");
    _ = Task.Run(async () =>
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using var c = client;
                using var reader = new StreamReader(c.GetStream());
                using var writer = new StreamWriter(c.GetStream()) { AutoFlush = true };
                string? line;
                while ((line = await reader.ReadLineAsync()) is not null)
                    if (line.Trim().Length > 0) await writer.WriteLineAsync(Run(line));
            });
        }
    });
}

// Standard input may end at once (a background run); the phone then keeps running until quit or a signal.
_ = Task.Run(() =>
{
    string? line;
    while ((line = Console.ReadLine()) is not null) if (line.Trim().Length > 0) Run(line);
});

await done.Task;
phone.Stop();
return 0;
