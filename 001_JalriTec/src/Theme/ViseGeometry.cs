namespace JalriTec.Theme;

using System;
using Avalonia;
using Avalonia.Media;

public static class ViseGeometry
{
    /// <summary>
    /// Default stroke width, used by ViseFrame and StripeSwitch.
    /// </summary>
    public const double Stroke = 1.6;

    // Bevel: top-left and bottom-right corners rounded by r, top-right and
    // bottom-left cut at 45° by c; both clamped to half the shorter side.
    public static StreamGeometry Bevel(double x0, double y0, double x1, double y1,
        double r, double c)
    {
        // Math.Max keeps s at zero for an inverted rectangle. For example, 100x40 with r=30 gives
        // s=20, so r becomes 20.
        double s = Math.Max(0, Math.Min(x1 - x0, y1 - y0) / 2);
        r = Math.Clamp(r, 0, s);
        c = Math.Clamp(c, 0, s);
        var g = new StreamGeometry();
        using var d = g.Open();
        // The path runs clockwise from the end of the top-left rounding. With r=0 the arcs are
        // skipped because their ends coincide.
        d.BeginFigure(new Point(x0 + r, y0), true);
        d.LineTo(new Point(x1 - c, y0), true);
        d.LineTo(new Point(x1, y0 + c), true);
        d.LineTo(new Point(x1, y1 - r), true);
        if (r > 0) d.ArcTo(new Point(x1 - r, y1), new Size(r, r), 0, false, SweepDirection.Clockwise, true);
        d.LineTo(new Point(x0 + c, y1), true);
        d.LineTo(new Point(x0, y1 - c), true);
        d.LineTo(new Point(x0, y0 + r), true);
        if (r > 0) d.ArcTo(new Point(x0 + r, y0), new Size(r, r), 0, false, SweepDirection.Clockwise, true);
        d.EndFigure(true);
        return g;
    }

    // Bevel inset by half the stroke so a centred stroke stays inside the
    // bounds; the radius shrinks by w/2 and the cut by (√2−1)·w/2.
    public static StreamGeometry BevelInside(Size s, double r, double c, double stroke)
    {
        double inset = stroke / 2;
        // With stroke 1.6, radius 8 becomes 7.2 and cut 8 becomes about 7.67.
        return Bevel(inset, inset, s.Width - inset, s.Height - inset,
            Math.Max(r - inset, 0), Math.Max(c - inset * (Math.Sqrt(2) - 1), 0));
    }

    // Flat-top hexagon centred on (cx, cy); top and bottom edges span the middle half.
    public static StreamGeometry Hexagon(double cx, double cy, double w, double h)
    {
        var g = new StreamGeometry();
        using var d = g.Open();
        d.BeginFigure(new Point(cx - w / 4, cy - h / 2), true);
        d.LineTo(new Point(cx + w / 4, cy - h / 2), true);
        d.LineTo(new Point(cx + w / 2, cy), true);
        d.LineTo(new Point(cx + w / 4, cy + h / 2), true);
        d.LineTo(new Point(cx - w / 4, cy + h / 2), true);
        d.LineTo(new Point(cx - w / 2, cy), true);
        d.EndFigure(true);
        return g;
    }

    // Octagon: each corner cut by k of the width and k of the height.
    public static StreamGeometry Octagon(double x0, double y0, double x1, double y1, double k = 0.3)
    {
        double w = x1 - x0, h = y1 - y0;
        var g = new StreamGeometry();
        using var d = g.Open();
        d.BeginFigure(new Point(x0 + w * k, y0), true);
        d.LineTo(new Point(x1 - w * k, y0), true);
        d.LineTo(new Point(x1, y0 + h * k), true);
        d.LineTo(new Point(x1, y1 - h * k), true);
        d.LineTo(new Point(x1 - w * k, y1), true);
        d.LineTo(new Point(x0 + w * k, y1), true);
        d.LineTo(new Point(x0, y1 - h * k), true);
        d.LineTo(new Point(x0, y0 + h * k), true);
        d.EndFigure(true);
        return g;
    }
}
