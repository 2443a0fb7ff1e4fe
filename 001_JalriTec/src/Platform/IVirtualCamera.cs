/*
 * Defines the output side of the virtual webcam: an opened, disposable device that takes raw YUYV
 * frames, and the reasons it may not be ready.
 */
using System;

namespace JalriTec.Platform;

/// <summary>Eine geöffnete virtuelle Kamera, die Bilder im YUYV-Format entgegennimmt.</summary>
public interface IVirtualCamera : IDisposable
{
    string Device { get; }
    void Write(ReadOnlySpan<byte> yuyv);
}

/// <summary>Grund, warum die virtuelle Kamera nicht bereit ist.</summary>
public enum VirtualCameraProblem
{
    /// <summary>
    /// None means there is no problem, so the camera is ready.
    /// </summary>
    None,
    /// <summary>Auf diesem System ist das Kamera-Treibermodul nicht installiert.</summary>
    NotInstalled,
    /// <summary>Installiert, aber noch keine Kamera.</summary>
    NotLoaded,
    /// <summary>Eine Kamera ist da, aber nicht als Ausgabe nutzbar.</summary>
    OtherDevice,
    /// <summary>Hier nicht unterstützt.</summary>
    Unsupported,
}
