using Tmds.DBus.Protocol;
using JalriTec.Core;

namespace JalriTec.Platform.Linux;

/// <summary>Schreibt den Nutzdatenteil einer D-Bus-Nachricht.</summary>
internal delegate void WriteBody(ref MessageWriter w);
