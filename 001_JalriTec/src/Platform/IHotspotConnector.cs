/*
 * Declares how the app joins, leaves and polls the phone's hotspot from a HotspotInfo, with only
 * joining cancellable; Supported says whether this platform offers it.
 */
using System.Threading;
using System.Threading.Tasks;
using JalriTec.Core;

namespace JalriTec.Platform;

/// <summary>Verbindet das Gerät mit dem Hotspot des Handys.</summary>
public interface IHotspotConnector
{
    /// <summary>Wird die Verbindungs-Steuerung auf dieser Plattform geboten?</summary>
    bool Supported { get; }
    Task<string> ConnectAsync(HotspotInfo info, CancellationToken ct);
    Task DisconnectAsync();
    Task<bool> IsConnectedAsync();
}
