/*
 * Shows a small always-on-top dialog that quotes a notification and takes a one-line reply. Open
 * builds the window, shows it and puts the cursor in the reply box. Enter or the send button
 * passes the trimmed text to the callback and closes the window. Escape or the cancel button close
 * it without calling the callback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;

namespace JalriTec.Views;

/// <summary>
/// Antwort auf eine Benachrichtigung, wenn der Benachrichtigungsdienst keine Eingabe im Fenster kann:
/// zeigt den zitierten Text und gibt die Antwort an <c>send</c>.
/// </summary>
public sealed class ReplyWindow : Window
{
    private readonly TextBox _box;
    private readonly Action<string> _send;

    public static void Open(string title, string quoted, Action<string> send)
    {
        var win = new ReplyWindow(title, quoted, send);
        // Focus is requested only after Show and Activate, once the window is on screen, so typing
        // goes straight into the reply box.
        win.Show();
        win.Activate();
        win._box.Focus();
    }

    private ReplyWindow(string title, string quoted, Action<string> send)
    {
        _send = send;
        Title = title + " – JalriTec";
        Width = 460;
        // The width stays at 460 and the height follows the content; resizing is off, so a long
        // quote is limited by MaxLines rather than by the user.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // If the icon asset cannot be opened, the exception is swallowed and the window opens
        // without an icon.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalriTec/Assets/logo.png"))); }
        catch { /* optional */ }

        _box = new TextBox { PlaceholderText = "Antwort …", AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
        _box.KeyDown += (_, e) =>
        {
            // Enter is marked handled before sending, so the box does not also process the key;
            // Escape closes without sending anything.
            if (e.Key == Key.Enter) { e.Handled = true; Send(); }
            else if (e.Key == Key.Escape) Close();
        };
        var sendButton = new Button { Content = "Senden", Classes = { "hud", "filled" } };
        sendButton.Click += (_, _) => Send();
        var cancel = new Button { Content = "Abbrechen", Classes = { "hud" }, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18, 22, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "JALRITEC · ANTWORT", Classes = { "label", "accent" } },
                new TextBlock { Text = title, Classes = { "heading" }, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = quoted, Classes = { "dim" }, FontStyle = FontStyle.Italic, MaxLines = 6, TextTrimming = TextTrimming.CharacterEllipsis },
                _box,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, sendButton } },
            },
        };
    }

    private void Send()
    {
        // An empty answer is not sent; the window stays open.
        var text = (_box.Text ?? "").Trim();
        // Text made only of whitespace trims to length 0 and counts as empty.
        if (text.Length == 0) return;
        // The callback runs before Close, so if it throws, the window stays open with the text
        // still in it.
        _send(text);
        Close();
    }
}
