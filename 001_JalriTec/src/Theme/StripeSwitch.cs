/*
 * Draws a two-state switch from a fixed 66x34 design, scaled uniformly and centred in whatever
 * bounds the control gets. Render draws in order: the beveled track from ViseGeometry.BevelInside,
 * then the stripe mark, then the knob, so the knob paints over anything beneath it. IsOn only
 * picks the x positions: the knob sits at one end and the stripes at the other. Each brush is
 * optional, and a null brush skips its part. Any change to IsOn or a brush triggers a redraw.
 */
namespace JalriTec.Theme;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// Striped toggle switch drawn on a 66x34 design scaled to fit: track
/// beveled radius 17 / cut 8 with inset border and fill; striped mark —
/// 3 skewed parallelograms (2x12, skew 24, gap 5) at x 38 (off) and 12 (on),
/// cy=17; knob 22x22 r=6 skew 8 at cx 17 (off) and 49 (on).
public class StripeSwitch : Control
{
    /// <summary>
    /// Only moves the drawn parts; no input handling here changes it, so the owner must set it.
    /// </summary>
    public static readonly StyledProperty<bool> IsOnProperty =
        AvaloniaProperty.Register<StripeSwitch, bool>(nameof(IsOn));
    public static readonly StyledProperty<IBrush?> TrackFillProperty =
        AvaloniaProperty.Register<StripeSwitch, IBrush?>(nameof(TrackFill));
    public static readonly StyledProperty<IBrush?> TrackStrokeProperty =
        AvaloniaProperty.Register<StripeSwitch, IBrush?>(nameof(TrackStroke));
    public static readonly StyledProperty<IBrush?> StripeBrushProperty =
        AvaloniaProperty.Register<StripeSwitch, IBrush?>(nameof(StripeBrush));
    public static readonly StyledProperty<IBrush?> KnobBrushProperty =
        AvaloniaProperty.Register<StripeSwitch, IBrush?>(nameof(KnobBrush));

    /// <summary>
    /// Design-space size; every coordinate below is in these units before scaling.
    /// </summary>
    private const double W = 66, H = 34;

    static StripeSwitch()
    {
        // Without this, changing IsOn or a brush would not repaint the control.
        AffectsRender<StripeSwitch>(IsOnProperty, TrackFillProperty, TrackStrokeProperty,
            StripeBrushProperty, KnobBrushProperty);
        // The default height 52 × 34 / 66 ≈ 26.8 keeps the design's aspect ratio, so the default
        // scale is the same on both axes (≈ 0.788).
        WidthProperty.OverrideDefaultValue<StripeSwitch>(52);
        HeightProperty.OverrideDefaultValue<StripeSwitch>(52 * H / W);
    }

    public bool IsOn { get => GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public IBrush? TrackFill { get => GetValue(TrackFillProperty); set => SetValue(TrackFillProperty, value); }
    public IBrush? TrackStroke { get => GetValue(TrackStrokeProperty); set => SetValue(TrackStrokeProperty, value); }
    public IBrush? StripeBrush { get => GetValue(StripeBrushProperty); set => SetValue(StripeBrushProperty, value); }
    public IBrush? KnobBrush { get => GetValue(KnobBrushProperty); set => SetValue(KnobBrushProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        // Zero or negative bounds would make the scale factor zero.
        if (s.Width <= 0 || s.Height <= 0) return;
        // The scale comes from the tighter axis, and the leftover space is split evenly: for
        // bounds 100x34, f = min(1.52, 1) = 1 and the design is shifted 17 right and 0 down.
        double f = Math.Min(s.Width / W, s.Height / H);
        using var _ = ctx.PushTransform(Matrix.CreateScale(f, f)
            * Matrix.CreateTranslation((s.Width - W * f) / 2, (s.Height - H * f) / 2));
        // Dividing by f undoes the scale so the pen is always ViseGeometry.Stroke device pixels
        // wide: at f = 0.5 it is 3.2 design units, drawn as 1.6 pixels.
        double stroke = ViseGeometry.Stroke / f;
        // Bevel clamps the radius to half the shorter side, so radius 17 on a height of 34 makes
        // the short ends fully round.
        var track = ViseGeometry.BevelInside(new Size(W, H), 17, 8, stroke);
        ctx.DrawGeometry(TrackFill, TrackStroke is null ? null
            : new Pen(TrackStroke, stroke, miterLimit: 10), track);
        if (StripeBrush is { } sb)
            ctx.DrawGeometry(sb, null, Stripes(IsOn ? 12 : 38, 17));
        if (KnobBrush is { } kb)
            ctx.DrawGeometry(kb, null, Knob(IsOn ? 49 : 17, 17));
    }

    // n parallelograms sw x sh, skewed by `skew` degrees, gap apart
    private static StreamGeometry Stripes(double x, double cy, int n = 3,
        double gap = 5, double sw = 2, double sh = 12, double skew = 24)
    {
        // Half the horizontal lean: tan(24°) × 12 / 2 ≈ 2.67, so each stripe's top edge is shifted
        // right and its bottom edge left by that much.
        double shift = Math.Tan(skew * Math.PI / 180) * sh / 2;
        var g = new StreamGeometry();
        using var d = g.Open();
        for (int i = 0; i < n; i++)
        {
            // Stripes advance by width plus gap (7); starting at 38, they begin at 38, 45 and 52.
            double x0 = x + i * (sw + gap);
            d.BeginFigure(new Point(x0 + shift, cy - sh / 2), true);
            d.LineTo(new Point(x0 + sw + shift, cy - sh / 2), true);
            d.LineTo(new Point(x0 + sw - shift, cy + sh / 2), true);
            d.LineTo(new Point(x0 - shift, cy + sh / 2), true);
            d.EndFigure(true);
        }
        return g;
    }

    // rounded rect r=6 skewed 8deg about the center
    private static StreamGeometry Knob(double cx, double cy, double s = 22,
        double r = 6, double skew = 8)
    {
        double shift = Math.Tan(skew * Math.PI / 180);
        // Shears about the row cy: points above the centre move right, points below move left, by
        // (cy − y) × tan(8°); the top and bottom edges, 11 away, move about 1.55.
        Point P(double x, double y) => new(x - (y - cy) * shift, y);
        double l = cx - s / 2, t = cy - s / 2, rr = cx + s / 2, b = cy + s / 2;
        var g = new StreamGeometry();
        using var d = g.Open();
        d.BeginFigure(P(l + r, t), true);
        d.LineTo(P(rr - r, t), true);
        // Each corner is a quadratic curve whose control point is the square corner, which gives a
        // rounded corner of radius r.
        d.QuadraticBezierTo(P(rr, t), P(rr, t + r), true);
        d.LineTo(P(rr, b - r), true);
        d.QuadraticBezierTo(P(rr, b), P(rr - r, b), true);
        d.LineTo(P(l + r, b), true);
        d.QuadraticBezierTo(P(l, b), P(l, b - r), true);
        d.LineTo(P(l, t + r), true);
        d.QuadraticBezierTo(P(l, t), P(l + r, t), true);
        d.EndFigure(true);
        return g;
    }
}
