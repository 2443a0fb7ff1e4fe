namespace JalriTec.Core;

/// <summary>Zustand des WLAN-Hotspots (Datenverbindung).</summary>
public sealed record HotspotInfo(bool Enabled, string Ssid, string Pass, string Security, string Error);

/// <summary>Steuerbefehl (Hotspot an/aus, auflegen, …). Ok=false + Error bei Fehler.</summary>
public sealed record OpResult(bool Ok, string Error);
