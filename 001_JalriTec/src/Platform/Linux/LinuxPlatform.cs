/*
 * The platform services on Linux: notifications (DBusNotifier), the hotspot (NmHotspot), sound
 * (PulseAudio.cs), proximity (BluezProximity), the virtual camera (V4l2LoopbackCamera), start on
 * login as an XDG autostart entry, and files and links opened with xdg-open. StartAsync connects
 * what talks to a bus; Dispose ends all of it.
 */
using System.Diagnostics;
using JalriTec.Core;

namespace JalriTec.Platform.Linux;

/// <summary>Plattformdienste unter Linux.</summary>
public sealed class LinuxPlatform : IPlatformServices
{
    private readonly DBusNotifier _notifier = new();
    private readonly NmHotspot _hotspot = new();
    private readonly BluezProximity _bluez = new();

    public ISecretStore Secrets { get; } = new FilePermissionSecretStore();
    public IDesktopNotifier Notifier => _notifier;
    public IHotspotConnector Hotspot => _hotspot;
    public IAutostart Autostart { get; } = new XdgAutostart(XdgAutostart.DefaultFile(), Environment.ProcessPath ?? "jalritec");
    public IProximitySource Proximity => _bluez;
    public bool UnlockSupported => true;

    public IAudioSink CreateAudioSink(string name = "Ton vom Handy") => new PulseSink(name);
    public ICallPlayback CreateCallPlayback() => new PulseCallPlayback();
    public ICallCapture CreateCallCapture() => new PulseCallCapture();

    /// <summary>Hinweis im Anruffenster: leer, wenn PulseAudio ein Echo-Filter geladen hat.</summary>
    public string EchoCancelInfo
    {
        get
        {
            try
            {
                var psi = new ProcessStartInfo("pactl", "list short modules") { RedirectStandardOutput = true, UseShellExecute = false };
                using var p = Process.Start(psi)!;
                if (p.StandardOutput.ReadToEnd().Contains("module-echo-cancel")) return "";
            }
            catch (Exception) { }
            return "Gesprächston am PC, ohne Echounterdrückung – ein Headset vermeidet Echo.";
        }
    }

    public void OpenPath(string path) => XdgOpen(path);
    /// <summary>Zeigt den Ordner, in dem die Datei liegt.</summary>
    public void RevealPath(string path) => XdgOpen(Path.GetDirectoryName(path) ?? path);
    public void OpenUrl(string url) => XdgOpen(url);

    private static void XdgOpen(string target)
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            psi.ArgumentList.Add(target);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>X11 zählt Änderungen der Zwischenablage nicht.</summary>
    public long? ClipboardSequence => null;

    public Task StartAsync() => Task.WhenAll(_notifier.StartAsync(), _hotspot.StartAsync(), _bluez.StartAsync());

    public bool WebcamSupported => true;
    public VirtualCameraStatus ProbeVirtualCamera() => V4l2LoopbackCamera.Probe();
    public IVirtualCamera OpenVirtualCamera(string device, int width, int height, int fps) =>
        V4l2LoopbackCamera.Open(device, width, height, fps);
    /// <summary>Fehlertext, oder null, wenn der Treiber geladen ist.</summary>
    public Task<string> LoadCameraDriverAsync() => V4l2LoopbackCamera.LoadAsync()!;

    /// <summary>Startet den Treiber-Assistenten, den das Paket mitbringt; false, wo er fehlt.</summary>
    public bool OpenDriverAssistant()
    {
        const string bin = "/usr/lib/jalritec/jalritec-webcam-assistant";
        if (!File.Exists(bin)) return false;
        try { Process.Start(bin)?.Dispose(); return true; }
        catch (Exception) { return false; }
    }

    public void SetProximityScan(bool on) => _bluez.SetScan(on);

    public void Dispose()
    {
        _bluez.Dispose();
        _hotspot.Dispose();
        _notifier.Dispose();
    }
}

/// <summary>Mit dem System starten: ein XDG-Autostart-Eintrag, der JalriTec im Tray startet.</summary>
public sealed class XdgAutostart(string file, string exe) : IAutostart
{
    /// <summary>$XDG_CONFIG_HOME/autostart/jalritec.desktop (sonst ~/.config/autostart).</summary>
    public static string DefaultFile() => Path.Combine(AppPaths.XdgConfigHome, "autostart", "jalritec.desktop");

    public bool Supported => true;

    public bool Enabled
    {
        get => File.Exists(file);
        set
        {
            if (!value) { File.Delete(file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "[Desktop Entry]\nType=Application\nName=JalriTec\nComment=Handy-Begleiter\n" +
                $"Exec=\"{exe}\" --tray\n" +
                "Terminal=false\nX-GNOME-Autostart-enabled=true\n");
        }
    }
}
