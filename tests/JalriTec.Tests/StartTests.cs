using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalriTec.Theme;
using JalriTec.Views;
using Xunit;

namespace JalriTec.Tests;

/// <summary>J1: the program's own start (Program.BuildAvaloniaApp and App) on a headless platform.</summary>
public class StartTests
{
    [Fact]
    public void StartWithoutPhoneShowsThemedMainWindowAndTray()
    {
        var dir = Directory.CreateTempSubdirectory("jalritec-start").FullName;
        Environment.SetEnvironmentVariable("JALRITEC_CONFIG_DIR", dir);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir);
        var life = new ClassicDesktopStyleApplicationLifetime();
        Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(life);
        try
        {
            Dispatcher.UIThread.RunJobs();
            var main = Assert.Single(life.Windows.OfType<MainWindow>());
            Assert.True(main.IsVisible);
            Assert.Equal("Kein Handy gekoppelt", main.FindControl<TextBlock>("PhoneName")!.Text);
            // The theme built in code is applied: the hud buttons carry the framed template.
            Assert.IsType<ViseFrame>(main.FindControl<Button>("PairButton")!.GetVisualChildren().Single());
            var tray = Assert.Single(TrayIcon.GetIcons(Application.Current!)!);
            // The connection loop reports "no phone" from its own thread; the tray follows on the UI thread.
            for (var i = 0; i < 100 && tray.ToolTipText == "JalriTec"; i++) { Thread.Sleep(50); Dispatcher.UIThread.RunJobs(); }
            Assert.Equal("JalriTec – kein Handy gekoppelt", tray.ToolTipText);
            Assert.True(File.Exists(Path.Combine(dir, "pc-key.bin")));
        }
        finally { AppHost.Current!.Dispose(); }
    }
}
