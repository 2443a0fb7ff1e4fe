using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using JalriTec.Theme;
using JalriTec.Views;
using Xunit;

namespace JalriTec.Tests;

/// <summary>J1: the program's own start (Program.BuildAvaloniaApp and App) on a headless platform.</summary>
[Collection("App")]
public class StartTests
{
    [Fact]
    public async Task StartShowsThemedMainWindowAndTray()
    {
        await HeadlessApp.Run(() =>
        {
            var main = Assert.Single(HeadlessApp.Life.Windows.OfType<MainWindow>());
            Assert.Same(main, HeadlessApp.Host.MainWindow);
            // The theme built in code is applied: the hud buttons carry the framed template.
            Assert.IsType<ViseFrame>(main.FindControl<Button>("PairButton")!.GetVisualChildren().Single());
            Assert.Single(TrayIcon.GetIcons(Application.Current!)!);
        });
        // The connection loop reports its state from its own thread; the tray follows on the UI thread.
        await HeadlessApp.Until(() => TrayIcon.GetIcons(Application.Current!)![0].ToolTipText != "JalriTec");
        Assert.StartsWith("JalriTec – ", await HeadlessApp.Run(() => TrayIcon.GetIcons(Application.Current!)![0].ToolTipText));
        Assert.True(File.Exists(Path.Combine(HeadlessApp.Dir, "config", "pc-key.bin")));
    }
}
