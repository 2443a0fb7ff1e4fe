/*
 * Finds, sets up and feeds a v4l2loopback video device so it can serve as a virtual camera, and
 * reports or repairs the driver's state. FindDevice matches sysfs names against Label, and Open
 * opens that node, checks the driver name, and sets a YUYV output format and frame rate through
 * ioctl calls on raw byte buffers. The returned instance owns the file descriptor: Write passes
 * whole frames to the kernel and Dispose closes it. Probe, LoadAsync, ModuleInstalled and
 * SecureBoot read sysfs, procfs and efivarfs or run helper programs through Run to explain why no
 * device exists and to load the module.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace JalriTec.Platform.Linux;

/// <summary>
/// v4l2loopback als virtuelle Kamera. Das Gerät wird am sysfs-Namen
/// „JalriTec Kamera“ erkannt.
///
/// Das Format wird per ioctl (S_FMT, S_PARM) gesetzt, die Frames werden
/// per write() ans Gerät gegeben.
/// </summary>
public sealed class V4l2LoopbackCamera : IVirtualCamera
{
    /// <summary>
    /// FindDevice compares sysfs names with this text, and Probe and LoadAsync show it in their
    /// messages.
    /// </summary>
    public const string Label = "JalriTec Kamera";
    public const string LegacyLabel = "JalriTec Kamera"; // ältere Schreibweise; dasselbe Gerät
    public const int VideoNr = 42;

    /// <summary>
    /// Holds -1 after Dispose, which Write checks so that it drops frames instead of writing to a
    /// closed descriptor.
    /// </summary>
    private int _fd;

    // Linux-ABI-Konstanten (libc/kernel-headers). _IOWR(type, nr, T) = 0xC0xxxxxx.
    private const int O_RDWR = 0x0002;
    /// <summary>
    /// With this flag a write to a device that is not ready fails with EAGAIN instead of blocking,
    /// and Write then skips the frame.
    /// </summary>
    private const int O_NONBLOCK = 0x00000800;
    /// <summary>
    /// Stops the descriptor from being inherited by processes started through Run, such as pkexec
    /// or modinfo.
    /// </summary>
    private const int O_CLOEXEC = 0x00080000;
    private const int V4L2_BUF_TYPE_VIDEO_OUTPUT = 2;
    private const int V4L2_FIELD_NONE = 1;
    private const int V4L2_COLORSPACE_SRGB = 8;
    private const int V4L2_PIX_FMT_YUYV = 0x56595559; // 'YUYV'
    /// <summary>
    /// Each request number encodes the direction, the type 'V', the command number and the struct
    /// size, so the buffers in Open must be exactly 104, 208 and 204 bytes.
    /// </summary>
    private const ulong VIDIOC_QUERYCAP = 0x80685600UL;     // _IOR('V', 0, struct v4l2_capability[104])
    private const ulong VIDIOC_S_FMT = 0xC0D05605UL;        // _IOWR('V', 5, struct v4l2_format[208])
    private const ulong VIDIOC_S_PARM = 0xC0CC5616UL;       // _IOWR('V', 22, struct v4l2_streamparm[204])

    [DllImport("libc", SetLastError = true)] private static extern int open(
        [MarshalAs(UnmanagedType.LPStr)] string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern unsafe int ioctl(int fd, ulong request, void* arg);
    [DllImport("libc", SetLastError = true)] private static extern unsafe nint write(int fd, void* buf, nuint count);

    public string Device { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Only Open calls this, after the format is set, and the instance then owns fd until Dispose.
    /// </summary>
    private V4l2LoopbackCamera(string device, int fd, int w, int h)
    {
        Device = device; _fd = fd; Width = w; Height = h;
    }

    /// <summary>Gerät mit der JalriTec-Kamera-Kennung (sysfs-Name) suchen.</summary>
    public static string? FindDevice()
    {
        try
        {
            foreach (var entry in Directory.GetDirectories("/sys/class/video4linux", "video*"))
            {
                // A missing or unreadable name file throws into the outer catch, which ends the
                // whole search with null instead of skipping that entry.
                string name = File.ReadAllText(Path.Combine(entry, "name")).Trim();
                if (name == Label || name == LegacyLabel)
                    return "/dev/" + Path.GetFileName(entry);
            }
        }
        catch { }
        return null;
    }

    /// <summary>Öffnet das Gerät, prüft, ob es ein v4l2loopback-Gerät ist, und
    /// setzt das Format YUYV (muss exakt zu den gelieferten Frames passen).</summary>
    public static unsafe V4l2LoopbackCamera Open(string device, int width, int height, int fps)
    {
        // A negative result means failure, and the errno read next selects the message: a
        // permissions hint, a device busy with another writer, or the raw code.
        int fd = open(device, O_RDWR | O_NONBLOCK | O_CLOEXEC);
        if (fd < 0)
        {
            int err = Marshal.GetLastWin32Error();
            bool noAccess = err == 1 /*EPERM*/ || err == 13 /*EACCES*/;
            throw new IOException(noAccess
                ? $"Kein Zugriff auf {device} (Rechte). Einmal ab- und wieder anmelden hilft meist."
                : err == 16 /*EBUSY*/
                    ? $"{device} wird schon von einem anderen Programm beschrieben (z. B. OBS)."
                    : $"{device} lässt sich nicht öffnen (Fehler {err}).");
        }
        try
        {
            // Treibername aus VIDIOC_QUERYCAP prüfen.
            var cap = new byte[104];
            fixed (byte* p = cap)
                if (ioctl(fd, VIDIOC_QUERYCAP, p) < 0)
                    throw new IOException($"{device} ist kein Video-Gerät.");
            // The driver field is the first 16 bytes of v4l2_capability and is padded with NUL
            // bytes, which are trimmed here.
            string cname = Encoding.ASCII.GetString(cap, 0, 16).TrimEnd('\0');
            // Any driver name containing "loopback" is accepted. The exact comparison adds no
            // other case.
            if (cname != "v4l2 loopback" && !cname.Contains("loopback"))
                throw new IOException($"{device} ist kein v4l2loopback-Gerät ({cname}).");

            // v4l2_format has type at offset 0 and the pix union at 8, with width, height,
            // pixelformat, field, bytesperline, sizeimage and colorspace in 4-byte steps from
            // there.
            var fmt = new byte[208];
            W32(fmt, 0, V4L2_BUF_TYPE_VIDEO_OUTPUT);
            W32(fmt, 8, width); W32(fmt, 12, height);
            W32(fmt, 16, V4L2_PIX_FMT_YUYV);
            W32(fmt, 20, V4L2_FIELD_NONE);
            // YUYV uses 2 bytes per pixel. At 1280×720 this gives bytesperline 2560 and sizeimage
            // 1843200, so every frame passed to Write must be that long.
            W32(fmt, 24, width * 2);
            W32(fmt, 28, width * height * 2);
            W32(fmt, 32, V4L2_COLORSPACE_SRGB);
            fixed (byte* p = fmt)
                if (ioctl(fd, VIDIOC_S_FMT, p) < 0)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new IOException(err == 16 // EBUSY
                        ? $"{device} wird gerade mit einem anderen Format gelesen – Programme, die die Kamera nutzen, schließen und erneut starten."
                        : $"Format für {device} nicht setzbar (Fehler {err}).");
                }

            // Framerate setzen; ein Fehler hier wird ignoriert.
            var parm = new byte[204];
            // In v4l2_streamparm the output timeperframe numerator sits at offset 12 and the
            // denominator at 16, so fps 30 asks for 1/30 s per frame. The return value is not
            // checked, so the driver may keep another rate.
            W32(parm, 0, V4L2_BUF_TYPE_VIDEO_OUTPUT);
            W32(parm, 12, 1); W32(parm, 16, fps); // timeperframe = 1/fps
            fixed (byte* p = parm) ioctl(fd, VIDIOC_S_PARM, p);

            return new V4l2LoopbackCamera(device, fd, width, height);
        }
        catch
        {
            // Any failure after open closes the descriptor before the original exception is
            // rethrown, so a failed Open leaves nothing open.
            close(fd); throw;
        }
    }

    /// <summary>Einen Frame (width×height×2, YUYV) ans Gerät geben.</summary>
    public unsafe void Write(ReadOnlySpan<byte> frame)
    {
        // _fd is read only once. After Dispose it is -1, and the frame is dropped without an
        // error.
        int fd = _fd;
        if (fd < 0) return;
        fixed (byte* p = frame)
        {
            nint n = write(fd, p, (nuint)frame.Length);
            if (n < 0)
            {
                // Only errno 11 (EAGAIN, possible because of O_NONBLOCK) is ignored. Any other
                // error throws to the caller.
                int err = Marshal.GetLastWin32Error();
                // EAGAIN (Gerät gerade nicht bereit): Frame auslassen, kein Fehler.
                if (err != 11)
                    throw new IOException($"Schreiben nach {Device} fehlgeschlagen (Fehler {err}).");
            }
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first Dispose see the real descriptor and close it. Later
        // calls get -1 and do nothing.
        int fd = Interlocked.Exchange(ref _fd, -1);
        if (fd >= 0) close(fd);
    }

    /// <summary>
    /// Writes the 32-bit value in the machine's byte order. The TryWriteBytes result is discarded,
    /// and the fixed offsets in Open stay within the buffers.
    /// </summary>
    private static void W32(byte[] b, int off, int v)
        => BitConverter.TryWriteBytes(b.AsSpan(off), v);

    // ------------------------------------------------------------------ Treiber

    /// <summary>Kurzprüfung: läuft das Gerät schon, ist v4l2loopback ohne die
    /// Kamera geladen, fehlt das Modul (→ Treiber-Assistent) oder ist es nur
    /// noch nicht geladen?</summary>
    public static VirtualCameraStatus Probe()
    {
        // The checks go from best to worst case: device present, module loaded without the camera,
        // module absent, and finally module installed but not loaded.
        string? dev = FindDevice();
        if (dev is not null)
            return new VirtualCameraStatus(VirtualCameraProblem.None, dev, $"Bereit: {dev} („{Label}“).");
        // The kernel creates this sysfs directory only while the module is loaded.
        bool loaded = Directory.Exists("/sys/module/v4l2loopback");
        if (loaded)
            return new VirtualCameraStatus(VirtualCameraProblem.OtherDevice, null,
                $"Der Kameratreiber v4l2loopback ist schon geladen, aber ohne die „{Label}“ (z. B. von OBS). Nach einem Neustart legt er sie an – oder in OBS die virtuelle Kamera beenden und hier „Treiber laden“.");
        if (!ModuleInstalled())
            return new VirtualCameraStatus(VirtualCameraProblem.NotInstalled, null,
                "Für „Handy als Webcam“ fehlt der Kameratreiber v4l2loopback. Der Treiber-Assistent installiert ihn mit einem Klick" +
                (SecureBoot() ? " (Secure Boot ist an: danach einmal neu starten und den Schlüssel bestätigen)." : "."));
        return new VirtualCameraStatus(VirtualCameraProblem.NotLoaded, null,
            SecureBoot()
                ? "Der Kameratreiber ist installiert, aber nicht geladen. Bei eingeschaltetem Secure Boot muss sein Schlüssel einmal beim Start bestätigt werden – der Treiber-Assistent führt dich durch („Enroll MOK“)."
                : "Der Kameratreiber ist installiert, aber noch nicht geladen – „Treiber laden“ oder neu starten.");
    }

    /// <summary>Lädt den Kameratreiber über das vom Paket installierte
    /// Hilfsprogramm (per pkexec). Rückgabe: Fehlertext oder null bei Erfolg.
    /// Nach Erfolg wird kurz gewartet, bis das Gerät erscheint.</summary>
    public static async Task<string?> LoadAsync()
    {
        const string bin = "/usr/lib/jalritec/jalritec-webcam-load";
        if (!File.Exists(bin))
            return $"Hilfsprogramm fehlt ({bin}) – bitte das Paket jalritec neu installieren.";
        // Run blocks until the helper exits, so Task.Run moves the wait for the pkexec password
        // dialog off the calling thread.
        var (code, output) = await Task.Run(() => Run("pkexec", bin)).ConfigureAwait(false);
        if (code == 0)
        {
            // Polls up to 20 times at 100 ms, about 2 s, because the device node can appear
            // shortly after the helper returns. The check afterwards decides success.
            for (int i = 0; i < 20 && FindDevice() is null; i++)
                await Task.Delay(100).ConfigureAwait(false);
            return FindDevice() is null
                ? "Treiber geladen, aber die „JalriTec Kamera“ fehlt – bitte neu starten."
                : null;
        }
        // pkexec exits with 126 when the authentication dialog is dismissed and with 127 when
        // authorization fails, so both count as a cancel by the user.
        if (code is 126 or 127) return "Abgebrochen.";
        // Exit code 3 from the helper or the kernel's key messages in the output both mean Secure
        // Boot rejected the module.
        if (output.Contains("Key was rejected") || output.Contains("Required key not available") || code == 3)
            return "Secure Boot lässt den Treiber nicht zu, solange sein Schlüssel nicht bestätigt ist – bitte den Treiber-Assistenten öffnen.";
        if (code == 2) return "Der Kameratreiber ist nicht installiert – bitte den Treiber-Assistenten öffnen.";
        if (code == 4) return "v4l2loopback ist schon von einem anderen Programm (z. B. OBS) ohne „JalriTec Kamera“ geladen und in Benutzung – dort beenden und erneut versuchen, oder neu starten.";
        return $"Treiber ließ sich nicht laden: {output.Trim()}";
    }

    /// <summary>Liegt das Modul für den laufenden Kernel schon bereit?</summary>
    public static bool ModuleInstalled()
    {
        try
        {
            // The running kernel's release string chooses which module tree is searched.
            string rel = File.ReadAllText("/proc/sys/kernel/osrelease").Trim();
            string dir = Path.Combine("/lib/modules", rel);
            // The wildcard also matches compressed modules such as .ko.xz or .ko.zst anywhere
            // below the release directory.
            if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, "v4l2loopback.ko*",
                    SearchOption.AllDirectories).Any())
                return true;
        }
        catch { }
        // This is reached when no module file was found or reading failed. The first modinfo that
        // exists decides, and exit code 0 means it resolved the module.
        foreach (var exe in new[] { "/usr/sbin/modinfo", "/sbin/modinfo" })
            if (File.Exists(exe)) return Run(exe, "-n", "v4l2loopback").Code == 0;
        return false;
    }

    /// <summary>EFI-SecureBoot-Status aus efivarfs.</summary>
    public static bool SecureBoot()
    {
        try
        {
            // In efivarfs the SecureBoot variable file starts with 4 attribute bytes, followed by
            // a single value byte.
            foreach (var f in Directory.GetFiles("/sys/firmware/efi/efivars", "SecureBoot-*"))
            {
                var data = File.ReadAllBytes(f); // 4 Byte Attribute + Wert
                // The first matching file decides. A file shorter than 5 bytes, or any value other
                // than 1, counts as Secure Boot off.
                return data.Length >= 5 && data[4] == 1;
            }
        }
        catch { }
        return false;
    }

    private static (int Code, string Output) Run(string exe, params string[] args)
    {
        try
        {
            // Both streams are captured so that LoadAsync can search the error text as well as
            // normal output for the kernel's key messages.
            var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard output is read to the end before standard error, and the two are joined
            // into one text.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Any exception from starting or reading the process becomes exit code -1, with the
            // exception message as output, instead of being thrown.
            return (p.ExitCode, output);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
