using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalriTec.Core;

/// <summary>
/// Fehler der PC-Verbindungsschicht beim Aufbau.
/// </summary>
public sealed class LinkException : Exception
{
    public int Status { get; }

    /// <summary>
    /// This can only be set when the exception is created. Only StatusError sets this, so exceptions raised
    /// elsewhere carry 0. ConnectAsync's v2 fallback filter depends on it.
    /// </summary>
    public int PhoneVersion { get; init; }

    public LinkException(int status, string message) : base(message) => Status = status;

    /// <summary>
    /// Status values from this layer are negative, so they cannot be mistaken for positive protocol
    /// values.
    /// </summary>
    public const int KeyMismatch = -10;     // HELLO verworfen: anderer Schluessel
    public const int NoAnswer = -11;        // kein Relais im LAN
    public const int PairRejected = -12;    // OFFER/HELLO-Antwort negativ
    public const int BadPeer = -13;         // unerwartete Antwort vom Relais
    public const int NeedsPhoneUpdate = -14; // Telefon-App muss aktualisiert werden
}
