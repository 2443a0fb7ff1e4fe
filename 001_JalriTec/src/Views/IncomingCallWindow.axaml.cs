/*
 * Builds, without AXAML, a fixed-width, always-on-top window for one incoming call that shows the
 * caller and answer or reject buttons wired to CallManager. The constructor fills the two caller
 * text blocks through Update, then adds buttons according to CanAudio. Each button disables the
 * whole window while its async call runs. Update can be called again later to refresh the caller
 * text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using JalriTec.Core;

namespace JalriTec.Views;

/// <summary>Eingehender Anruf mit den drei Antwort-Wegen: „Annehmen (PC)" (nur wenn Audio am PC
/// verfügbar ist), „Annehmen (Handy)" und „Ablehnen". Reines C#, ohne AXAML.</summary>
public sealed class IncomingCallWindow : Window
{
    /// <summary>
    /// Kept as fields so Update can rewrite them after the layout is built.
    /// </summary>
    private readonly TextBlock _name, _number;

    public IncomingCallWindow(CallManager calls, CallInfo call)
    {
        Title = "Eingehender Anruf – JalriTec";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // If the asset cannot be opened, the exception is swallowed and the window shows without
        // an icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://JalriTec/Assets/logo.png"))); }
        catch { /* Icon optional */ }

        _name = new TextBlock { FontSize = 28, FontWeight = FontWeight.Light, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        _number = new TextBlock { Classes = { "dim", "mono" }, HorizontalAlignment = HorizontalAlignment.Center };
        // Must run after both text blocks exist, because Update writes into them.
        Update(call);

        Button Btn(string text, string cls, Func<System.Threading.Tasks.Task> click)
        {
            var b = new Button { Content = text, Classes = { "hud", cls }, HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 14, Padding = new Thickness(14, 12) };
            b.Click += async (_, _) =>
            {
                // Disabling the window blocks every button, so a second click cannot start another
                // answer or reject while one is pending. Exceptions are swallowed, so the window
                // is always re-enabled.
                IsEnabled = false;
                try { await click(); } catch { }
                IsEnabled = true;
            };
            return b;
        }

        const string HintNoAudio = "Der Gesprächston bleibt am Handy – die Umleitung auf den PC ist dort nicht verfügbar.";
        var panel = new StackPanel
        {
            Margin = new Thickness(22), Spacing = 10,
            Children =
            {
                new TextBlock { Text = "◉ EINGEHENDER ANRUF", Classes = { "label" }, HorizontalAlignment = HorizontalAlignment.Center },
                _name, _number,
            }
        };
        if (calls.CanAudio)
            panel.Children.Add(Btn("✆  ANNEHMEN (PC)", "filled", () => calls.AnswerAsync(call.Id, answerOnPc: true)));
        // Without PC audio this is the only answer path, so it takes the filled style.
        panel.Children.Add(Btn("▯  ANNEHMEN (HANDY)", calls.CanAudio ? "hud" : "filled",
            () => calls.AnswerAsync(call.Id, answerOnPc: false)));
        panel.Children.Add(Btn("✕  ABLEHNEN", "danger", () => calls.RejectAsync(call.Id)));
        if (!calls.CanAudio)
            panel.Children.Add(new TextBlock { Text = HintNoAudio, Classes = { "dim" }, FontSize = 12, TextWrapping = TextWrapping.Wrap });

        Content = new Border
        {
            BorderBrush = Application.Current?.FindResource("Accent") as IBrush,
            BorderThickness = new Thickness(2),
            Child = panel
        };
    }

    public void Update(CallInfo call)
    {
        _name.Text = call.Display;
        // The number line is filled only when Name is non-empty. With an empty or null Name it
        // stays "", and a null Number also gives "".
        _number.Text = string.IsNullOrEmpty(call.Name) ? "" : call.Number ?? "";
    }
}
