/*
 * Declares the start-on-login switch: Supported says whether this platform offers it, Enabled
 * reads and sets it.
 */
namespace JalriTec.Platform;

/// <summary>Mit dem System starten (im Tray).</summary>
public interface IAutostart
{
    bool Supported { get; }
    bool Enabled { get; set; }
}
