namespace JalriTec.Core;

/// <summary>Wo Host und Hilfsprogramme im selben Nutzerkonto ihre Dateien ablegen.</summary>
public static class AppPaths
{
    /// <summary>
    /// Set once per process before the move is tried, so a failed move is not repeated on later
    /// reads of DownloadsDir.
    /// </summary>
    private static bool _downloadsMigrated;

    /// <summary>
    /// JALRITEC_LOCAL_ADDRESS: leitet USB-Adresse, Gateways und mDNS auf diese eine Adresse um
    /// (z. B. 127.0.0.1 für das Ersatz-Handy); ungesetzt ändert sich nichts.
    /// </summary>
    public static string? LocalAddress =>
        Environment.GetEnvironmentVariable("JALRITEC_LOCAL_ADDRESS") is { Length: > 0 } a ? a : null;

    /// <summary>Einstellungen und Schlüssel.</summary>
    public static string ConfigDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("JALRITEC_CONFIG_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalriTec");
            return Path.Combine(XdgConfigHome, "jalritec");
        }
    }

    /// <summary>$XDG_CONFIG_HOME, auch für den Autostart-Eintrag.</summary>
    public static string XdgConfigHome
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "";
            // An empty or relative XDG_CONFIG_HOME is treated as unset and falls back to
            // Home/.config.
            if (xdg.Length == 0 || !Path.IsPathRooted(xdg)) xdg = Path.Combine(Home, ".config");
            return xdg;
        }
    }

    /// <summary>Ordner der Dateiübergabe vom Handy.</summary>
    public static string DownloadsDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("JALRITEC_DOWNLOAD_DIR");
            // An explicit override is returned as is, and no migration runs for it.
            if (!string.IsNullOrEmpty(env)) return env;
            var downloads = Path.Combine(Home, "Downloads");
            if (!OperatingSystem.IsWindows())
                downloads = XdgUserDir("XDG_DOWNLOAD_DIR") ?? downloads;
            var dir = Path.Combine(downloads, "JalriTec");
            // Reading this property can move a folder on disk the first time, on non-Windows
            // systems only.
            MigrateOldDownloads(downloads, dir);
            return dir;
        }
    }

    /// <summary>Die Vorgängerversion legte die Eingänge als „JalriTec“ mit großem
    /// L an. Auf Windows ist die Groß-/Kleinschreibung unbedeutend, unter Linux
    /// nicht: die alte und die neue Schreibweise wären verschiedene Ordner und
    /// der Eingang wirkte leer.</summary>
    private static void MigrateOldDownloads(string baseDir, string dir)
    {
        if (_downloadsMigrated || OperatingSystem.IsWindows()) return;
        _downloadsMigrated = true;
        try
        {
            var old = Path.Combine(baseDir, "JalriTec");
            // Only moves when the new folder does not exist yet, so an existing new folder is
            // never overwritten or merged.
            if (!Directory.Exists(dir) && Directory.Exists(old))
                Directory.Move(old, dir);
        }
        catch { } // kein Verlust: der alte Eingang bleibt vorhanden
    }

    /// <summary>Temporäre Daten.</summary>
    public static string CacheDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("JALRITEC_CACHE_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriTec", "Cache");
            var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? "";
            if (xdg.Length == 0 || !Path.IsPathRooted(xdg)) xdg = Path.Combine(Home, ".cache");
            return Path.Combine(xdg, "jalritec");
        }
    }

    /// <summary>Laufzeitverzeichnis des Kontos; null, wenn XDG_RUNTIME_DIR fehlt
    /// oder nicht absolut ist.</summary>
    public static string? RuntimeDir
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // An empty or relative value gives null rather than a path under the working
            // directory.
            return string.IsNullOrEmpty(xdg) || !Path.IsPathRooted(xdg) ? null : Path.Combine(xdg, "jalritec");
        }
    }

    public static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // Liest einen Eintrag aus ~/.config/user-dirs.dirs.
    private static string? XdgUserDir(string key)
    {
        try
        {
            var conf = Path.Combine(Home, ".config", "user-dirs.dirs");
            if (!File.Exists(conf)) return null;
            foreach (var line in File.ReadLines(conf))
                if (line.StartsWith(key + "="))
                {
                    // Only the literal $HOME is replaced. For example, "$HOME/Dl" becomes Home +
                    // "/Dl", while "~/Dl" or "${HOME}/Dl" stay relative and give null.
                    var v = line[(key.Length + 1)..].Trim().Trim('"').Replace("$HOME", Home);
                    // A value equal to Home gives null, so the caller keeps Home/Downloads.
                    return Path.IsPathRooted(v) && v != Home ? v : null;
                }
        }
        catch { }
        return null;
    }
}
