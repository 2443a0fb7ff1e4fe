/*
 * One disposable entry point that holds each platform service either as a property or behind a
 * Create or Open method, so disposing it covers the whole set.
 */
using System;
using System.Threading.Tasks;
using JalriTec.Core;

namespace JalriTec.Platform;

/// <summary>Bündelt alle plattformabhängigen Dienste der App.</summary>
public interface IPlatformServices : IDisposable
{
    ISecretStore Secrets { get; }
    IDesktopNotifier Notifier { get; }
    IHotspotConnector Hotspot { get; }
    IAutostart Autostart { get; }
    IProximitySource Proximity { get; }
    bool UnlockSupported { get; }

    /// <summary>
    /// The name defaults to the German label "Ton vom Handy" when the caller passes none.
    /// </summary>
    IAudioSink CreateAudioSink(string name = "Ton vom Handy");
    ICallPlayback CreateCallPlayback();
    ICallCapture CreateCallCapture();
    string EchoCancelInfo { get; }

    void OpenPath(string path);
    void RevealPath(string path);
    void OpenUrl(string url);

    long? ClipboardSequence { get; }

    Task StartAsync();

    bool WebcamSupported { get; }
    VirtualCameraStatus ProbeVirtualCamera();
    IVirtualCamera OpenVirtualCamera(string device, int width, int height, int fps);
    Task<string> LoadCameraDriverAsync();
    bool OpenDriverAssistant();

    void SetProximityScan(bool on);
}
