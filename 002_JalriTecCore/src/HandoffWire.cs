using System.Text.Json;

namespace JalriTec.Core;

/// <summary>A link handoff request: request id, link and title.</summary>
public sealed record HandoffRequest(int Req, string Url, string Title);

/// <summary>
/// Result of a link handoff: success, the action taken, or an error code.
/// </summary>
public sealed record HandoffResult(bool Ok, string? Action, string? Error);
