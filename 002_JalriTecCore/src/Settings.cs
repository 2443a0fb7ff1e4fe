/*
 * Holds the user's preferences as a plain object and keeps them in settings.json inside the given
 * directory as indented JSON. SettingsStore loads the file once in its constructor and falls back
 * to defaults when it is missing or cannot be read or parsed. Update changes the live object,
 * writes it out and then raises Changed, so listeners read the new values from Value.
 */
using System.Text.Json;

namespace JalriTec.Core;

/// <summary>
/// Property initializers are the defaults; deserialization starts from them, so keys missing from
/// an older file keep these values.
/// </summary>
public sealed class Settings
{
    public bool AutoConnect { get; set; } = true;

    /// <summary>Ton des Handys mitspiegeln.</summary>
    public bool MirrorAudio { get; set; } = false;
    public bool ClipboardSync { get; set; } = true;
    public bool ClipboardImages { get; set; } = true;
    public bool Notifications { get; set; } = true;
    /// <summary>Kurznachrichten-Mitteilungen anzeigen.</summary>
    public bool SmsNotifications { get; set; } = true;
    public bool HandoffOpenDirectly { get; set; }
    public bool UnlockEnabled { get; set; }
    public string ManualAddress { get; set; } = "";
    /// <summary>Signalstaerkeschwelle fuer die Naehe, dBm. Je weniger negativ,
    /// desto naeher.</summary>
    public int UnlockRssi { get; set; } = Protocol.DefaultUnlockRssi;

    /// <summary>Host behält den Rechner wach.</summary>
    public bool KeepAwake { get; set; }

    public int Quality { get; set; } = 1;

    /// <summary>Webcam-Voreinstellungen.</summary>
    public string WebcamFacing { get; set; } = "back";
    public int WebcamHeight { get; set; } = 720;
    public int WebcamQuality { get; set; } = 1;
}

public sealed class SettingsStore
{
    private readonly string _file;

    /// <summary>
    /// One shared instance: everyone holding Value sees changes made through Update immediately.
    /// </summary>
    public Settings Value { get; private set; }
    public event Action? Changed;

    public SettingsStore(string dir)
    {
        // The directory must exist before Load and every later write.
        SecureFiles.EnsureDirectory(dir);
        _file = Path.Combine(dir, "settings.json");
        Value = Load();
    }

    private Settings Load()
    {
        try
        {
            // A JSON null literal yields defaults as well; a broken file stays on disk until the
            // next Update overwrites it.
            if (File.Exists(_file))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_file)) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    /// <summary>Schreibt die Einstellungen sofort und mit sicheren Rechten weg.</summary>
    public void Update(Action<Settings> change)
    {
        // If the change delegate throws, nothing is written and Changed is not raised.
        change(Value);
        try
        {
            // A failed write is swallowed: memory already holds the new values and Changed still
            // fires, while the file keeps the old content.
            SecureFiles.WriteAllText(_file, JsonSerializer.Serialize(Value,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
        Changed?.Invoke();
    }
}
