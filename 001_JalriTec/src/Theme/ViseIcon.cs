/*
 * Draws stroked line icons from SVG-style path strings looked up by name. Each library entry pairs
 * a stroke path with an optional fill path, and many are built by the B, C and HX helpers. Get
 * parses an entry into geometries on first use and caches them. Render scales the 24-unit design
 * grid to fit the control, centres it, and draws the stroke with a 1.6-unit pen and the fill as a
 * solid shape, both in Foreground.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace JalriTec.Theme;

/// <summary>
/// Zeichnet Linien-Icons aus Vektorpfaden (Kontur und optionale Füllung) in einem 24er-Raster.
/// </summary>
public class ViseIcon : Control
{
    public static readonly StyledProperty<string?> IconProperty =
        AvaloniaProperty.Register<ViseIcon, string?>(nameof(Icon));
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TemplatedControl.ForegroundProperty.AddOwner<ViseIcon>();

    static ViseIcon()
    {
        // Changing the icon name or the brush invalidates the drawing; without a set size the
        // control is 20 by 20.
        AffectsRender<ViseIcon>(IconProperty, ForegroundProperty);
        WidthProperty.OverrideDefaultValue<ViseIcon>(20);
        HeightProperty.OverrideDefaultValue<ViseIcon>(20);
    }

    public string? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private const string Doc = "M7.5 3H14.5L19 7.5V18.5A2.5 2.5 0 0 1 16.5 21H7.5L5 18.5V5.5A2.5 2.5 0 0 1 7.5 3Z M14.5 3V7.5H19";
    private const string Handset = "M7 3.5H9.5L11 7.5L9 9C10 11.2 12.8 14 15 15L16.5 13L20.5 14.5V17A3 3 0 0 1 17.5 20C10.5 19.5 4.5 13.5 4 6.5A3 3 0 0 1 7 3.5Z";

    /// <summary>
    /// Keys are the names accepted by Icon; an empty Stroke or Fill string means that layer is not
    /// drawn.
    /// </summary>
    private static readonly Dictionary<string, (string? Stroke, string? Fill)> Lib = new()
    {
        ["phone"] = (B(7, 2.5, 10, 19, 2.5, 2.5) + " M10.8 18H13.2", ""),
        ["mirror"] = (B(7, 2.5, 10, 19, 2.5, 2.5) + " M10.8 18H13.2 " + B(9.8, 6, 4.4, 8.5, 1, 1), ""),
        ["sms"] = ("M5.5 4H18.5L21 6.5V14.5A2.5 2.5 0 0 1 18.5 17H11L7 20.5V17H5.5L3 14.5V6.5A2.5 2.5 0 0 1 5.5 4Z M7.5 9H16.5M7.5 12.5H13", ""),
        ["call"] = (Handset, ""),
        ["call-out"] = ("M7 17L17 7M9.5 7H17V14.5", ""),
        ["call-in"] = ("M17 7L7 17M7 9.5V17H14.5", ""),
        ["call-end"] = ("M3.5 14.5V12.5C8 8.5 16 8.5 20.5 12.5V14.5L17 15.5L16 12.8C13.5 11.8 10.5 11.8 8 12.8L7 15.5Z", ""),
        ["files"] = ("M7.5 3H14.5L19 7.5V18.5A2.5 2.5 0 0 1 16.5 21H7.5L5 18.5V5.5A2.5 2.5 0 0 1 7.5 3Z M14.5 3V7.5H19 M12 18V11.5M9.5 14L12 11.5L14.5 14", ""),
        ["link"] = ("M10 14L14 10 M10.5 6.5L12.5 4.5A3.9 3.9 0 0 1 19.5 11.5L17.5 13.5 M13.5 17.5L11.5 19.5A3.9 3.9 0 0 1 4.5 12.5L6.5 10.5", ""),
        ["hotspot"] = ("M8.5 15.5A5 5 0 0 1 8.5 8.5M15.5 8.5A5 5 0 0 1 15.5 15.5M5.6 18.4A9 9 0 0 1 5.6 5.6M18.4 5.6A9 9 0 0 1 18.4 18.4", C(12, 12, 1.6)),
        ["webcam"] = (C(12, 10, 6.5) + " " + C(12, 10, 2.5) + " M8 21H16M12 16.5V21", ""),
        ["display"] = (B(3, 4, 18, 12.5, 2.5, 2.5) + " M12 16.5V20 M8 20.5H16", ""),
        ["refresh"] = ("M19 12A7 7 0 1 1 16.95 7.05 M17.5 3.5V7.5H13.5", ""),
        ["add"] = ("M12 5V19M5 12H19", ""),
        ["close"] = ("M6 6L18 18M18 6L6 18", ""),
        ["back"] = ("M14.5 5.5L8 12L14.5 18.5", ""),
        ["next"] = ("M9.5 5.5L16 12L9.5 18.5", ""),
        ["home"] = (HX(12, 12, 18, 15.6), ""),
        ["apps"] = (B(4, 4, 7, 7, 1.5, 1.5) + " " + B(13, 4, 7, 7, 1.5, 1.5) + " " + B(4, 13, 7, 7, 1.5, 1.5) + " " + B(13, 13, 7, 7, 1.5, 1.5), ""),
        ["send"] = ("M12 19V5M6.5 10.5L12 5L17.5 10.5", ""),
        ["open"] = ("M13.5 4.5H19.5V10.5M19.5 4.5L11 13 M17.5 14V17.5A2.5 2.5 0 0 1 15 20H6.5L4 17.5V9A2.5 2.5 0 0 1 6.5 6.5H10", ""),
        ["mic-off"] = ("M9.5 6A2.5 2.5 0 0 1 14.5 6V11A2.5 2.5 0 0 1 9.5 11Z M6 10.5A6 6 0 0 0 18 10.5 M12 16.5V20.5 M9 20.5H15 M4 4L20 20", ""),
        ["pause"] = (B(6, 5, 4, 14, 1.2, 1.2) + " " + B(14, 5, 4, 14, 1.2, 1.2), ""),
        ["speaker"] = ("M3.5 9.5H7L11.5 5.5V18.5L7 14.5H3.5Z M14.6 13.6L15.6 10.4 M17.1 15.2L18.6 8.8", ""),
        ["shield"] = ("M12 3L19.5 5.8V11.5C19.5 16 16.3 19.6 12 21C7.7 19.6 4.5 16 4.5 11.5V5.8Z M8.8 12.2L11 14.4L15.4 9.8", ""),
        ["usb"] = ("M12 3.5V18 M9.5 6L12 3.5L14.5 6 M12 14L7.5 11.5V9 M12 12L16.5 9.5V7.5", C(12, 19.2, 1.6) + " " + C(7.5, 8.2, 1.2)),
        ["warning"] = ("M12 3.5L21 19.5H3Z M12 9.5V14", C(12, 16.8, 1.1)),
        ["ok"] = (HX(12, 12, 21, 18) + " M8 12.2L10.8 15L16 9.2", ""),
    };

    /// <summary>
    /// Builds a closed outline whose top-left and bottom-right corners are rounded with radius r
    /// and whose top-right and bottom-left corners are cut diagonally by c; B(7, 2.5, 10, 19, 2.5,
    /// 2.5) starts M9.5 2.5H14.5L17 5V19 and ends back at 9.5 2.5.
    /// </summary>
    private static string B(double x, double y, double w, double h, double r, double c) =>
        F($"M{x + r} {y}H{x + w - c}L{x + w} {y + c}V{y + h - r}A{r} {r} 0 0 1 {x + w - r} {y + h}H{x + c}L{x} {y + h - c}V{y + r}A{r} {r} 0 0 1 {x + r} {y}Z");

    /// <summary>
    /// A full circle drawn as two half arcs from the left point to the right and back; C(12, 12,
    /// 1.6) runs between 10.4 12 and 13.6 12.
    /// </summary>
    private static string C(double cx, double cy, double r) =>
        F($"M{cx - r} {cy}A{r} {r} 0 1 0 {cx + r} {cy}A{r} {r} 0 1 0 {cx - r} {cy}Z");

    /// <summary>
    /// Hexagon with a flat top and bottom half the width long and side points at the full width;
    /// HX(12, 12, 18, 15.6) has its top edge from x 7.5 to 16.5 at y 4.2 and its points at x 3 and
    /// 21.
    /// </summary>
    private static string HX(double cx, double cy, double w, double h) =>
        F($"M{cx - w / 4} {cy - h / 2}H{cx + w / 4}L{cx + w / 2} {cy}L{cx + w / 4} {cy + h / 2}H{cx - w / 4}L{cx - w / 2} {cy}Z");

    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator, so a culture that writes commas
    /// cannot turn 9.5 into path text like 9,5.
    /// </summary>
    private static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    public static IReadOnlyCollection<string> Names => Lib.Keys;

    private static readonly Dictionary<string, (Geometry?, Geometry?)> Cache = new();

    /// <summary>
    /// Unknown names return two nulls without being cached, so Render draws nothing for them.
    /// </summary>
    private static (Geometry?, Geometry?) Get(string name)
    {
        if (Cache.TryGetValue(name, out var g)) return g;
        if (!Lib.TryGetValue(name, out var s)) return (null, null);
        g = (s.Stroke!.Length > 0 ? Geometry.Parse(s.Stroke) : null,
             s.Fill!.Length > 0 ? Geometry.Parse(s.Fill) : null);
        Cache[name] = g;
        return g;
    }

    public override void Render(DrawingContext ctx)
    {
        if (Icon is not { } name || Foreground is not { } fg) return;
        var (geom, fill) = Get(name);
        var size = Bounds.Size;
        // Uniform scale from the 24-unit grid to the smaller side; a 40x20 control gives 20/24,
        // about 0.83, and a zero-size control returns before drawing.
        var scale = Math.Min(size.Width, size.Height) / 24;
        if (scale <= 0) return;
        // Scales first, then translates by half the unused space; for 40x20 the icon shifts 10
        // right and 0 down.
        using (ctx.PushTransform(Matrix.CreateScale(scale, scale)
                                 * Matrix.CreateTranslation((size.Width - 24 * scale) / 2, (size.Height - 24 * scale) / 2)))
        {
            // The pen width is in grid units, so it scales with the icon; the fill is drawn on top
            // of the stroke.
            if (geom != null) ctx.DrawGeometry(null, new Pen(fg, 1.6), geom);
            if (fill != null) ctx.DrawGeometry(fg, null, fill);
        }
    }
}
