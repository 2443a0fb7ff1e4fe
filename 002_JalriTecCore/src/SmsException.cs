using System.Text.Json;

namespace JalriTec.Core;

/// <summary>
/// Thrown by <see cref="SmsClient"/> methods. Error holds the phone's error text.
/// </summary>
public sealed class SmsException : Exception
{
    /// <summary>
    /// Nullable, so callers must handle a missing error text.
    /// </summary>
    public string? Error { get; }

    public SmsException(string? error, string message) : base(message) => Error = error;
}
