using System;
using System.Text.Json;

namespace JalriTec.Core;

// Der Phone-Dateikorb: ein Eintrag der Dateiliste, die das Gerät anbietet.
//
// Kind ist die Herkunft: screenshot, camera, download.
// Thumb ist ein Vorschaubild in Base64.
public sealed record PhoneFile(
    string Id, string Name, long Size, string Mime, long Date, string Kind, string Thumb)
{
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Datei" : Name;
    /// <summary>
    /// A null Mime gives false. The prefix must be exactly lowercase "image/".
    /// </summary>
    public bool IsImage => Mime?.StartsWith("image/") == true;
    public bool IsVideo => Mime?.StartsWith("video/") == true;

    // Die Vorschau: das Thumbnail, das die App schickt
    public byte[]? ThumbBytes
    {
        get
        {
            // An empty or malformed Thumb gives null instead of throwing. The string is decoded
            // again on each read.
            if (string.IsNullOrEmpty(Thumb)) return null;
            try { return Convert.FromBase64String(Thumb); }
            catch (FormatException) { return null; }
        }
    }

    // Der Anzeigename der Herkunft
    public string KindLabel => Kind switch
    {
        "screenshot" => "Bildschirmfoto",
        "camera" => "Kamera",
        "download" => "Download",
        _ => "",
    };
}

// Ein Fehler mit benanntem Grund
public sealed class PhoneFilesException : Exception
{
    public string Error { get; }

    public PhoneFilesException(string error) : base(error switch
    {
        "closed" => "Nicht verbunden.",
        "timeout" => "Das Handy hat nicht geantwortet.",
        "permission" => "Am Handy fehlt die Berechtigung für Dateien.",
        "disabled" => "Am Handy ist „Dateien vom Handy“ ausgeschaltet.",
        "locked" => "Das Handy ist gesperrt – bitte entsperren.",
        "not_found" => "Die Datei gibt es am Handy nicht mehr.",
        _ => "Fehler am Handy (" + error + ").",
    }) => Error = error;
}
