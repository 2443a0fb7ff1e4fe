/*
 * Carries a numeric status alongside the message of a failed link operation. The negative
 * constants name specific statuses.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace JalriTec.Core;

/// <summary>Failure of a link operation, with a status code.</summary>
public sealed class LinkException(int status, string message) : Exception(message)
{
    public const int KeyMismatch = -10;
    public const int NoAnswer = -11;
    public const int PairRejected = -12;
    public const int BadPeer = -13;
    public const int NeedsPhoneUpdate = -14;
    public int Status { get; } = status;
    /// <summary>
    /// Settable only at construction, beside the status.
    /// </summary>
    public int PhoneVersion { get; init; }
}
