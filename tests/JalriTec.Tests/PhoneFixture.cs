using JalriTec.Core;
using JalriTec.StandInPhone;
using Xunit;

namespace JalriTec.Tests;

/// <summary>Ein Ersatz-Handy auf einem freien Port und ein PC-Verbindungsmanager mit eigenem Konfigurationsordner.</summary>
public sealed class PhoneFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("jalritec-test").FullName;
    public StandInPhone.StandInPhone Phone { get; }
    public Peers Peers { get; }
    public SettingsStore Settings { get; }
    public ConnectionManager Connection { get; }
    public string Address => "127.0.0.1:" + Phone.Port;

    public PhoneFixture(int mdnsPort = 0)
    {
        Phone = new StandInPhone.StandInPhone(new StandInPhoneOptions
        {
            Port = 0, MdnsPort = mdnsPort, PairCode = "123456", Console = false,
            StateDir = Path.Combine(Dir, "phone"),
        });
        Phone.Start();
        Peers = new Peers(Path.Combine(Dir, "pc"), new FilePermissionSecretStore());
        Settings = new SettingsStore(Path.Combine(Dir, "pc"));
        // The PC key is loaded or created in the pc folder before the manager is built; the
        // downloads folder is handed over as a delegate.
        Connection = new ConnectionManager(Peers, Settings, Peers.LoadOrCreateKey(), () => Path.Combine(Dir, "downloads"))
        {
            Discover = _ => Task.FromResult<IReadOnlyList<MdnsService>>([]),
            IncludeGateways = false, IncludeUsbGateway = false,
        };
    }

    /// <summary>Koppelt wie der Knopf im Hauptfenster; das Handy bestätigt, sobald der Vergleichscode steht.</summary>
    public async Task<PhoneSession> PairAsync()
    {
        string? sas = null;
        // The SAS callback records the code and confirms on the phone at once; the assert then
        // checks that both sides computed the same code.
        await Connection.PairAsync(Address, "123456", s => { sas = s; Phone.Execute("confirm"); }, CancellationToken.None);
        Assert.Equal(Phone.LastSas, sas);
        var session = Connection.Session!;
        // Waits until the session holds both the phone's caps and its status before handing it
        // out.
        await Until(() => session.Caps is not null && session.Status is not null);
        return session;
    }

    public static async Task Until(Func<bool> done, int seconds = 10)
    {
        // Polls every 20 ms until the condition holds, throwing TimeoutException once the deadline
        // has passed.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > end) throw new TimeoutException("Bedingung nicht erreicht.");
    }

    public void Dispose()
    {
        Connection.Dispose();
        Phone.Dispose();
        // Failures deleting the temp directory are ignored.
        try { Directory.Delete(Dir, true); } catch { }
    }
}
