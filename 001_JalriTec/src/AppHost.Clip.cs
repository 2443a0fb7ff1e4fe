using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using JalriTec.Core;

namespace JalriTec;

sealed partial class AppHost
{
    /// <summary>
    /// Unchanged means nothing new to send; Stamp may be set while Image is null.
    /// </summary>
    sealed record ClipSnapshot(bool Sensitive, string? Text, ClipImage? Image, string? Stamp,
        bool Unchanged = false);
}
