using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriTec.Core;

/// <summary>
/// Desired webcam stream: facing, size, frame rate, bitrate and torch.
/// </summary>
public sealed record WebcamRequest(string Facing, int Width, int Height, int Fps, int Bitrate, bool Torch);

/// <summary>
/// Codec configuration of a running stream, including the rotation and the
/// facing of the camera and the codec-specific bytes.
/// </summary>
public sealed record WebcamConfig(string Codec, int Width, int Height, int Fps, int Rotation, string Facing, byte[] Csd);

/// <summary>
/// What the phone last reported about its camera.
/// </summary>
public sealed class WebcamState
{
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("req")] public int? Req { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>Why a stream stopped: "user" or "error" — see <see cref="Webcam.Describe"/>.</summary>
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("facing")] public string? Facing { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("fps")] public int Fps { get; set; }
    [JsonPropertyName("bitrate")] public int Bitrate { get; set; }
    /// <summary>Rotation applied on the phone.</summary>
    [JsonPropertyName("rotation")] public int Rotation { get; set; }
    [JsonPropertyName("zoom")] public double Zoom { get; set; } = 1;
    /// <summary>Torch state and the reported limits.</summary>
    [JsonPropertyName("torch")] public bool Torch { get; set; }
    [JsonPropertyName("hasTorch")] public bool HasTorch { get; set; }
    /// <summary>
    /// Both zoom limits default to 1, which leaves no zoom range when the phone omits them.
    /// </summary>
    [JsonPropertyName("zoomMin")] public double ZoomMin { get; set; } = 1;
    [JsonPropertyName("zoomMax")] public double ZoomMax { get; set; } = 1;
    /// <summary>Camera ids the phone reports.</summary>
    [JsonPropertyName("cameras")] public string[]? Cameras { get; set; }
    public bool Running => State == Webcam.StRunning;
}

/// <summary>Rect inside the output region the picture is fitted into.</summary>
public readonly record struct FitRect(int X, int Y, int W, int H);

public static class Webcam
{
    public const string StIdle = "idle";
    public const string StAsking = "asking";
    public const string StRunning = "running";
    public const string StStopped = "stopped";
    public const string StError = "error";

    public static readonly TimeSpan ConsentTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(5);
    public const int BitrateMin = 500_000;
    public const int BitrateMax = 20_000_000;
    public const int FpsMin = 15;
    public const int FpsMax = 30;

    /// <summary>The only supported output sizes.</summary>
    public static readonly (int W, int H)[] Sizes = { (1280, 720), (1920, 1080) };

    /// <summary>Default target bitrate for a given height.</summary>
    public static int DefaultBitrate(int height) => height >= 1080 ? 8_000_000 : 4_000_000;

    /// <summary>Normalize a `start` body: defaults filled in, frame rate and
    /// bitrate clamped.  Null means the request cannot be served.</summary>
    public static WebcamRequest? NormalizeStart(string? facing, int? width, int? height, int? fps, long? bitrate, bool? torch)
    {
        var f = facing ?? "back";
        if (f != "back" && f != "front") return null;
        var w = width ?? 1280;
        var h = height ?? 720;
        // Only an exact pair is accepted, so 720x1280 is rejected.
        if (!Sizes.Contains((w, h))) return null;
        // A missing frame rate defaults to FpsMax; the rest is clamped, so 60 becomes 30 and 10
        // becomes 15.
        var fp = Math.Clamp(fps ?? FpsMax, FpsMin, FpsMax);
        // The bitrate is clamped while still a long, so the int cast cannot overflow. A missing
        // value at 1080 gives 8,000,000.
        var b = Math.Clamp(bitrate ?? DefaultBitrate(h), BitrateMin, BitrateMax);
        return new WebcamRequest(f, w, h, fp, (int)b, torch ?? false);
    }

    /// <summary>Stream rotation: the device angle rounded to the nearest 90°
    /// (a negative angle counts as 0), negated for the front camera and
    /// added to the sensor orientation.</summary>
    public static int Rotation(int sensor, bool front, int deviceDeg)
    {
        // Rounds to the nearest 90°: 44 gives 0, 45 gives 90, and 315 gives 360, which becomes 0.
        var dev = deviceDeg < 0 ? 0 : ((deviceDeg + 45) / 90 * 90) % 360;
        if (front) dev = -dev;
        // Adding 360 keeps the front-camera result non-negative. For example, sensor 270, front,
        // device 90 gives (270 - 90 + 360) % 360 = 180.
        return (sensor + dev + 360) % 360;
    }

    /// <summary>Keep the held value while the reading stays within 60° of it,
    /// so a reading near a band edge cannot flip back and forth; otherwise
    /// snap to the nearest multiple of 90°.  A negative reading keeps the
    /// held value.</summary>
    public static int Quantize(int prev, int deg)
    {
        if (deg < 0) return prev;
        deg %= 360;
        // The signed distance lies in -180..179 and wraps across 0. With prev 0 and deg 350 it is
        // -10, so the held value stays.
        var delta = ((deg - prev + 540) % 360) - 180;
        // Hysteresis: from 0, a reading of 70 snaps to 90. Going back from 90 then needs a reading
        // below 30.
        return Math.Abs(delta) <= 60 ? prev : ((deg + 45) / 90 * 90) % 360;
    }

    /// <summary>Largest centered rect with the aspect of the rotated sensor
    /// frame inside the output, even-sized and without distortion.</summary>
    public static FitRect Fit(int sw, int sh, int rot, int ow, int oh)
    {
        // A quarter turn swaps the sensor's width and height.
        var rw = rot % 180 == 0 ? sw : sh;
        var rh = rot % 180 == 0 ? sh : sw;
        // An empty or negative sensor size falls back to the whole output.
        if (rw <= 0 || rh <= 0) return new FitRect(0, 0, ow, oh);
        // Sensor 1920x1080 at rot 90 into 1280x720 is height-limited: w = (1555200 + 1920) / 3840
        // = 405, which becomes 404 after the even mask. The rect is (438, 0, 404, 720).
        int w, h;
        // Compare rw/rh with ow/oh; even dims, rounded half up.
        if ((long)rw * oh >= (long)rh * ow) { w = ow; h = (int)((2L * rh * ow + rw) / (2L * rw)) & ~1; }
        else { h = oh; w = (int)((2L * rw * oh + rh) / (2L * rh)) & ~1; }
        // A floor of 2 keeps an extreme aspect from producing an empty rect.
        w = Math.Max(2, w); h = Math.Max(2, h);
        // The offsets are also forced even, so an odd margin leaves the picture one pixel left of
        // or above center.
        return new FitRect((ow - w) / 2 & ~1, (oh - h) / 2 & ~1, w, h);
    }

    /// <summary>Map a click (normalized, view space) back through the rotated
    /// fit into normalized sensor coordinates — the focus tap.  Null when the
    /// click is outside the fitted region.</summary>
    public static (double X, double Y)? MapFocus(int sw, int sh, int rot, int ow, int oh, double cx, double cy)
    {
        var f = Fit(sw, sh, rot, ow, oh);
        // cx and cy are fractions of the whole output, not of the fitted rect.
        var rx = cx * ow;
        var ry = cy * oh;
        // Edges are inclusive, so a click on the border maps to exactly 0 or 1.
        if (rx < f.X || ry < f.Y || rx > f.X + f.W || ry > f.Y + f.H) return null;
        // Only 0, 90, 180 and 270 (mod 360) are remapped. Any other angle, including a negative
        // one, passes through unrotated.
        var ux = (rx - f.X) / f.W;    // rotated-view coords, 0..1
        var uy = (ry - f.Y) / f.H;
        // A click in the rotated view maps back to the sensor frame by the
        // opposite angle.
        return (rot % 360) switch
        {
            90 => (uy, 1 - ux),
            180 => (1 - ux, 1 - uy),
            270 => (1 - uy, ux),
            _ => (ux, uy),
        };
    }

    /// <summary>The JSON body of a start command.</summary>
    public static byte[] StartPayload(int req, WebcamRequest r, double? zoom = null) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            req, facing = r.Facing, width = r.Width, height = r.Height,
            fps = r.Fps, bitrate = r.Bitrate, torch = r.Torch, zoom,
        }, Json.Options);

    /// <summary>Camera frame: flags u8 bit0 = key, pts i64 big-endian, then the data.</summary>
    public static byte[] BuildFrame(bool key, long pts, ReadOnlySpan<byte> data)
    {
        // 9 bytes of header: 1 flag byte plus 8 bytes of pts.
        var payload = new byte[9 + data.Length];
        payload[0] = (byte)(key ? 1 : 0);
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(1), pts);
        data.CopyTo(payload.AsSpan(9));
        return payload;
    }

    /// <summary>A too-short payload is not a frame.</summary>
    public static bool ParseFrame(byte[] payload, out bool key, out long pts, out ReadOnlyMemory<byte> data)
    {
        key = false; pts = 0; data = default;
        if (payload.Length < 9) return false;
        // Flag bits other than bit 0 are ignored.
        key = (payload[0] & 1) != 0;
        pts = BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(1));
        // data is a view over payload, not a copy, so payload must stay unchanged while data is
        // used.
        data = payload.AsMemory(9);
        return true;
    }

    /// <summary>Codec config: len i32 be + JSON {codec, width, height, fps,
    /// rotation, facing} + csd — codec-specific bytes.</summary>
    public static byte[] BuildConfig(int width, int height, int fps, int rotation, string facing, ReadOnlySpan<byte> csd)
    {
        // ParseConfig reads exactly these lowercase property names.
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            codec = "h264", width, height, fps, rotation, facing,
        });
        var payload = new byte[4 + json.Length + csd.Length];
        // The length prefix covers only the JSON; everything after it is csd, which may be empty.
        BinaryPrimitives.WriteInt32BigEndian(payload, json.Length);
        json.CopyTo(payload, 4);
        csd.CopyTo(payload.AsSpan(4 + json.Length));
        return payload;
    }

    /// <summary>json + csd, or null.</summary>
    public static WebcamConfig? ParseConfig(byte[] payload)
    {
        if (payload.Length < 4) return null;
        var n = BinaryPrimitives.ReadInt32BigEndian(payload);
        // Comparing against payload.Length - 4 instead of n + 4 means a huge n cannot overflow.
        if (n <= 0 || n > payload.Length - 4) return null;
        // Malformed JSON throws JsonException rather than returning null.
        using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(payload, 4, n));
        var o = doc.RootElement;
        // A missing or non-integer property falls back to the default.
        int I(string k, int d) => o.TryGetProperty(k, out var p) && p.TryGetInt32(out var v) ? v : d;
        string S(string k, string d) => o.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? d : d;
        // The rotation is normalized to 0..270 in steps of 90. For example, -90 becomes 270, 100
        // becomes 90, and 450 becomes 90.
        var r = I("rotation", 0) % 360;
        return new WebcamConfig(S("codec", "h264"), I("width", 0), I("height", 0), I("fps", FpsMax),
            (r + 360) % 360 / 90 * 90, S("facing", "back"), payload[(4 + n)..]);
    }

    /// <summary>The status text shown for a state; error codes become words.</summary>
    public static string Describe(WebcamState s) => s.State switch
    {
        StAsking => "Bitte am Handy erlauben …",
        StRunning => "Kamera läuft.",
        StStopped => s.Reason switch { "user" => "Am Handy gestoppt.", StError => "Die Kamera am Handy wurde wegen eines Fehlers beendet.", _ => "Kamera aus." },
        StError => s.Error switch
        {
            "disabled" => "Am Handy ist „Handy als Webcam“ ausgeschaltet.",
            "denied" => "Am Handy abgelehnt (oder keine Antwort).",
            "locked" => "Das Handy ist gesperrt – bitte entsperren und erneut starten.",
            "busy" => "Ein anderer PC nutzt die Kamera gerade.",
            "in_use" => "Eine andere App am Handy nutzt die Kamera gerade.",
            "privacy" => "Der Kamerazugriff ist am Handy gesperrt (Schnelleinstellungen).",
            "permission" => "JalriTec fehlt am Handy die Kamera-Berechtigung.",
            "unsupported" => "Das Handy hat diese Kamera nicht oder kann noch keine Webcam (ViseOS aktualisieren).",
            "bad_request" => "Das Handy hat die Einstellungen abgelehnt.",
            "timeout" => "Das Handy hat nicht geantwortet.",
            _ => "Kamerafehler am Handy (" + (s.Error ?? "?") + ").",
        },
        _ => "Bereit.",
    };
}
