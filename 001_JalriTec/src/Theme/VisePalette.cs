// Reads the OS colour palette from its GTK stylesheets and applies it to the
// app's brushes and to the fluent theme's dark palette.
//
// The theme's own palette.css (under VISEOS_THEME_DIR when set) is read whole;
// the user's gtk.css (XDG_CONFIG_HOME, else ~/.config) is then read for the
// accent tokens only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace JalriTec.Theme;

/// <summary>
/// Holds one set of colours: the fields start as built-in defaults, Load and ReadCss overwrite
/// them, and ApplyTo pushes them into the application. The derived properties are recomputed on
/// each read, so they always follow the current fields.
/// </summary>
public sealed class VisePalette
{
    /// <summary>
    /// Used when VISEOS_THEME_DIR is unset or empty.
    /// </summary>
    public const string DeskPalette = "/usr/share/themes/ViseOS/gtk-3.0/palette.css";

    private static readonly Regex DefineRe = new(
        @"@define-color\s+vise_([a-z0-9_]+)\s+(#[0-9a-fA-F]{6}|rgba?\(\s*\d+\s*,\s*\d+\s*,\s*\d+\s*(?:,\s*[0-9.]+\s*)?\))\s*;",
        RegexOptions.Compiled);

    public static VisePalette Load()
    {
        var p = new VisePalette();
        // On other systems the defaults are returned unchanged.
        if (!OperatingSystem.IsLinux()) return p;
        var envDir = Environment.GetEnvironmentVariable("VISEOS_THEME_DIR");
        var paletteFile = envDir is { Length: > 0 } ? Path.Combine(envDir, "gtk-3.0", "palette.css") : DeskPalette;
        try
        {
            // Source changes only when the theme file exists, and that is what lets the gtk.css
            // step below run.
            if (File.Exists(paletteFile)) { p.ReadCss(File.ReadAllText(paletteFile), true); p.Source = paletteFile; }
            var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var gtk = Path.Combine(cfg is { Length: > 0 } ? cfg : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
                "gtk-3.0", "gtk.css");
            // The user's stylesheet is read after the theme file and only for accent tokens, so
            // its accents override the theme's. It is skipped when no theme file was read. When it
            // contributes, Source names both files joined by " + ".
            if (p.Source != "Standard" && File.Exists(gtk) &&
                p.ReadCss(File.ReadAllText(gtk), false))
                p.Source = p.Source + " + " + gtk;
        }
        catch (Exception) { /* stay on the standard palette */ }
        return p;
    }

    // Token block of a stylesheet. With `all` every known token is read;
    // otherwise only the accent trio. Returns whether any token was taken.
    public bool ReadCss(string css, bool all)
    {
        bool changed = false;
        foreach (Match m in DefineRe.Matches(css))
        {
            var name = m.Groups[1].Value;
            // Values that do not parse are dropped before the name filter is applied.
            if (!TryParse(m.Groups[2].Value, out var c)) continue;
            if (!all && name is not ("accent" or "accent_ink" or "accent_dim"))
                continue;
            // Definitions are applied in file order, so a token defined twice ends with its last
            // value.
            switch (name)
            {
                case "bg": Bg = c; break;
                case "surface": Surface = c; break;
                case "field": Field = c; break;
                case "surface2": Surface2 = c; break;
                case "surface3": Surface3 = c; break;
                case "accent": Accent = c; break;
                case "accent_dim": AccentDim = c; break;
                case "accent_ink": AccentInk = c; break;
                case "accent2": Accent2 = c; break;
                case "accent3": Accent3 = c; break;
                case "text": Text = c; break;
                case "text_dim": TextDim = c; break;
                case "line": Line = c; break;
                case "good": Good = c; break;
                case "warn": Warn = c; break;
                case "danger": Danger = c; break;
                case "danger_ink": DangerInk = c; break;
                // Here continue moves to the next match, so unknown names do not count as a
                // change.
                default: continue;
            }
            changed = true;
        }
        return changed;
    }

    // The standard palette — Vise's dark theme, the pre-reading defaults.
    public Color Bg = C("#110f19");
    public Color Surface = C("#1b1827");
    public Color Field = C("#14121d");
    public Color Surface2 = C("#252136");
    public Color Surface3 = C("#2e2942");
    public Color Accent = C("#5ce1e6");
    public Color AccentDim = C("#336e75");
    public Color AccentInk = C("#0e0c16");
    public Color Accent2 = C("#b9a2ff");
    public Color Accent3 = C("#f0a46c");
    public Color Text = C("#eeeaf6");
    public Color TextDim = C("#b3acc6");
    public Color Line = C("#3a3450");
    public Color Good = C("#9fd8a6");
    public Color Warn = C("#ebc46b");
    public Color Danger = C("#f2a3a3");
    public Color DangerInk = C("#2a1d24");

    /// <summary>
    /// Stays "Standard" until a theme palette file is actually read.
    /// </summary>
    public string Source { get; private set; } = "Standard";

    // Derived colours, each a two-stop mix of palette tokens.
    public Color TextMute => Mix(TextDim, Bg, 0.22);

    public Color Outline => Mix(Line, TextDim, 0.25);
    /// <summary>
    /// Built on the derived Outline, so it moves further toward TextDim.
    /// </summary>
    public Color OutlineHover => Mix(Outline, TextDim, 0.40);
    public Color LineSoft => Mix(Line, Surface, 0.45);
    public Color AccentFill => Mix(Surface2, Accent, 0.12);
    public Color AccentFillHover => Mix(Surface2, Accent, 0.20);
    public Color AccentHover => Mix(Accent, Text, 0.25);
    public Color AccentPress => Mix(Accent, Bg, 0.20);
    public Color DangerFill => Mix(Surface2, Danger, 0.12);
    public Color GoodFill => Mix(Surface, Good, 0.16);
    public Color WarnFill => Mix(Surface, Warn, 0.16);

    // Every brush the app draws with, keyed by the role it wears.
    public IEnumerable<(string role, Color c)> Brushes()
    {
        // Role names are resource keys and do not always match the field names: Void is Bg, Panel
        // is Surface, Ok is Good.
        yield return ("Void", Bg);
        yield return ("Panel", Surface);
        yield return ("Panel2", Surface2);
        yield return ("Surface3", Surface3);
        yield return ("Field", Field);
        yield return ("Line", Line);
        yield return ("LineSoft", LineSoft);
        yield return ("Outline", Outline);
        yield return ("OutlineHover", OutlineHover);
        yield return ("Accent", Accent);
        yield return ("AccentSoft", AccentFill);
        yield return ("AccentFill", AccentFill);
        yield return ("AccentFillHover", AccentFillHover);
        yield return ("AccentHover", AccentHover);
        yield return ("AccentPress", AccentPress);
        yield return ("AccentDim", AccentDim);
        yield return ("AccentInk", AccentInk);
        yield return ("Accent2", Accent2);
        yield return ("Accent3", Accent3);
        yield return ("Text", Text);
        yield return ("Dim", TextDim);
        yield return ("Mute", TextMute);
        yield return ("Danger", Danger);
        yield return ("DangerFill", DangerFill);
        yield return ("DangerInk", DangerInk);
        yield return ("Ok", Good);
        yield return ("OkFill", GoodFill);
        yield return ("Warn", Warn);
        yield return ("WarnFill", WarnFill);
        // Bg at alpha 0xCC, which is 204 out of 255 (about 80% opaque).
        yield return ("Scrim", WithAlpha(Bg, 0xCC));
    }

    // Recolours brushes already registered in place, registers the rest, and
    // maps the palette onto the fluent theme's dark palette.
    public void ApplyTo(Application app)
    {
        foreach (var (name, c) in Brushes())
        {
            // Changing an existing SolidColorBrush in place lets controls already holding that
            // brush instance repaint with the new colour. A missing key, or a resource of another
            // type, is replaced with a new brush.
            if (app.Resources.TryGetValue(name, out var cur) && cur is SolidColorBrush sb)
                sb.Color = c;
            else
                app.Resources[name] = new SolidColorBrush(c);
        }
        foreach (var style in app.Styles)
        {
            // Only FluentTheme styles are changed, and only their Dark palette entry; a Light
            // palette is left as it was.
            if (style is FluentTheme fluent && fluent.Palettes.TryGetValue(
                    Avalonia.Styling.ThemeVariant.Dark, out var pal))
            {
                pal.Accent = Accent;
                pal.AltHigh = Bg;
                pal.RegionColor = Bg;
                pal.ChromeLow = Surface;
                pal.ChromeMediumLow = Surface;
                pal.ChromeMedium = Surface2;
                pal.BaseHigh = Text;
            }
        }
    }

    /// <summary>
    /// The result is always opaque, and the inputs' alpha is ignored; for red channels 100 and 200
    /// with f = 0.25, the result is 125.
    /// </summary>
    public static Color Mix(Color a, Color b, double f) => Color.FromArgb(255,
        (byte)Math.Round(a.R * (1 - f) + b.R * f),
        (byte)Math.Round(a.G * (1 - f) + b.G * f),
        (byte)Math.Round(a.B * (1 - f) + b.B * f));

    public static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    // Hex or rgb()/rgba() — CSS gives alpha as 0..1.
    public static bool TryParse(string s, out Color c)
    {
        c = default;
        s = s.Trim();
        // Hex forms are handed to Avalonia's own parser.
        if (s.StartsWith('#')) return Color.TryParse(s, out c);
        var m = Regex.Match(s, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*([0-9.]+)\s*)?\)$");
        if (!m.Success) return false;
        // Channel values above 255 are clamped, not rejected.
        byte B(int i) => (byte)Math.Clamp(int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture), 0, 255);
        double a = m.Groups[4].Success ? double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : 1;
        // CSS alpha 0..1 is scaled to a byte: 0.5 gives 127.5, which Math.Round's
        // round-half-to-even makes 128; a missing alpha gives 255.
        c = Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), B(1), B(2), B(3));
        return true;
    }

    /// <summary>
    /// Color.Parse throws on bad input; it is used only for the built-in defaults above.
    /// </summary>
    private static Color C(string hex) => Color.Parse(hex);
}
