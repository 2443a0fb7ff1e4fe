/*
 * Immutable records for what the phone reports (capabilities, status, mirrored notifications, SMS
 * threads and messages), with small helpers for feature checks, recent-unlock tests and display
 * names.
 */
using System.Text.Json.Serialization;

namespace JalriTec.Core;

/// <summary>What the phone reports in capabilities.get — features plus
/// device identity.</summary>
public sealed record PhoneCaps(string[]? Features, string? Device, string? Os)
{
    /// <summary>
    /// Null Features compares as null, not true, so a missing list means no feature.
    /// </summary>
    public bool Has(string feature) => Features?.Contains(feature) == true;
}

/// <summary>What the phone reports in phone.status.</summary>
public sealed record PhoneStatus(int Battery, bool Charging, bool Unlocked,
    long UnlockedAt, string Network)
{
    /// <summary>
    /// A zero UnlockedAt counts as never unlocked. Otherwise the millisecond gap to now must be
    /// under Protocol.UnlockedRecently.
    /// </summary>
    public bool UnlockedRecently(DateTimeOffset now) =>
        Unlocked ||
        (UnlockedAt > 0 && now.ToUnixTimeMilliseconds() - UnlockedAt < Protocol.UnlockedRecently.TotalMilliseconds);
}

public sealed record NotificationAction(int Id, string Title, bool Reply);

/// <summary>One mirrored phone notification.</summary>
public sealed record PhoneNotification(string Key, string Pkg, string App,
    string Title, string Text, long When, byte[]? Icon,
    NotificationAction[]? Actions, bool Silent);

public sealed record SmsThread(long Thread, string Address, string? Name,
    string? Snippet, long Date, int Unread)
{
    /// <summary>
    /// A null, empty or whitespace Name falls back to Address, and a null Address gives an empty
    /// string.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Address ?? "" : Name!;
}

/// <summary>
/// Out reads and writes the JSON key "out".
/// </summary>
public sealed record SmsMessage(long Id, string? Address, string? Body,
    long Date, [property: JsonPropertyName("out")] bool Out, bool Read);
