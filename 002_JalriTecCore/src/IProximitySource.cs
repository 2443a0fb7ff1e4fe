namespace JalriTec.Core;

/// <summary>Detects whether a beacon with the given key is nearby.</summary>
public interface IProximitySource
{
    bool Available { get; }
    bool SeenRecently(byte[] beaconKey, int minRssi, TimeSpan within);
    /// <summary>
    /// Waits up to scan for the beacon; ct can end it earlier.
    /// </summary>
    Task<bool> ScanAsync(byte[] beaconKey, int minRssi, TimeSpan scan, CancellationToken ct);
}
