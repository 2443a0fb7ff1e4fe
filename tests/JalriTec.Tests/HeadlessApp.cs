using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;

namespace JalriTec.Tests;

/// <summary>
/// The one JalriTec program of the test run, started as Program and App join it, on a headless
/// platform on its own UI thread, with config, runtime and download folders in a temp folder and
/// JALRITEC_LOCAL_ADDRESS=127.0.0.1. Tests that use it belong to the collection "App", so they run
/// one after another; they reach the UI thread through <see cref="Run"/>.
/// </summary>
public static class HeadlessApp
{
    static readonly Lazy<ClassicDesktopStyleApplicationLifetime> Started = new(Start);

    public static string Dir { get; } = Directory.CreateTempSubdirectory("jalritec-app").FullName;
    public static ClassicDesktopStyleApplicationLifetime Life => Started.Value;
    public static AppHost Host { get { _ = Started.Value; return AppHost.Current!; } }

    static ClassicDesktopStyleApplicationLifetime Start()
    {
        Environment.SetEnvironmentVariable("JALRITEC_CONFIG_DIR", Path.Combine(Dir, "config"));
        Environment.SetEnvironmentVariable("JALRITEC_DOWNLOAD_DIR", Path.Combine(Dir, "downloads"));
        Environment.SetEnvironmentVariable("JALRITEC_CACHE_DIR", Path.Combine(Dir, "cache"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Path.Combine(Dir, "run"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "xdg"));
        Environment.SetEnvironmentVariable("JALRITEC_LOCAL_ADDRESS", "127.0.0.1");
        Directory.CreateDirectory(Path.Combine(Dir, "run"));
        var ready = new TaskCompletionSource<ClassicDesktopStyleApplicationLifetime>();
        var thread = new Thread(() =>
        {
            var life = new ClassicDesktopStyleApplicationLifetime();
            Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(life);
            ready.SetResult(life);
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "JalriTec UI" };
        thread.Start();
        return ready.Task.GetAwaiter().GetResult();
    }

    /// <summary>Runs <paramref name="action"/> on the program's UI thread.</summary>
    public static Task<T> Run<T>(Func<T> action) { _ = Started.Value; return Dispatcher.UIThread.InvokeAsync(action).GetTask(); }
    public static Task Run(Action action) { _ = Started.Value; return Dispatcher.UIThread.InvokeAsync(action).GetTask(); }
    public static Task Run(Func<Task> action) { _ = Started.Value; return Dispatcher.UIThread.InvokeAsync(action); }

    /// <summary>Pairs a new in-process stand-in phone with the program; the phone confirms as soon as it is asked.</summary>
    public static async Task<StandInPhone.StandInPhone> PairPhoneAsync(string stateDir)
    {
        var phone = new StandInPhone.StandInPhone(new StandInPhone.StandInPhoneOptions { Port = 0, MdnsPort = 0, PairCode = "123456", Console = false, StateDir = stateDir });
        phone.Start();
        var paired = await Host.Connection.PairAsync("127.0.0.1:" + phone.Port, "123456", _ => phone.Execute("confirm"), CancellationToken.None);
        await Until(() => Host.Session is { Caps: not null, Status: not null } s && s.Phone.PublicKey == paired.PublicKey);
        return phone;
    }

    /// <summary>Waits until <paramref name="done"/>, read on the UI thread, holds.</summary>
    public static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await Run(done); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("Bedingung nicht erreicht.");
    }
}

[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection { }
