/*
 * Declares the desktop notification service: show or replace a note under the app's own key,
 * close it, and report back under that key what the user did with it.
 */
using System;
using System.Threading.Tasks;

namespace JalriTec.Platform;

/// <summary>Zeigt Benachrichtigungen auf dem Desktop und meldet Aktionen, Antworten und Schließen.</summary>
public interface IDesktopNotifier
{
    /// <summary>Schlüssel der Benachrichtigung, Aktions-Id.</summary>
    event Action<string, string>? ActionInvoked;
    /// <summary>Schlüssel, Aktions-Id, eingegebener Text (nur wo der Server Antworten bietet).</summary>
    event Action<string, string, string>? Replied;
    /// <summary>Schlüssel einer vom Nutzer geschlossenen Benachrichtigung.</summary>
    event Action<string>? Dismissed;
    Task ShowAsync(DesktopNote note);
    Task CloseAsync(string key);
}
