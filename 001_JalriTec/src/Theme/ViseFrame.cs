/*
 * Draws a decorator's beveled background and border, using ViseGeometry.BevelInside so the stroke
 * stays inside the bounds. Radius and Cut default to 8, and Stroke defaults to
 * ViseGeometry.Stroke. Whether the frame takes pointer hits depends only on Background.
 */
namespace JalriTec.Theme;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;

/// Beveled panel frame: background filled and border stroked along the
/// inset bevel path (butt cap, miter 10); no stroke without a border brush.
/// Hit test covers the whole bounds whenever a background is set.
public class ViseFrame : Decorator, ICustomHitTest
{
    /// <summary>
    /// AddOwner reuses Border's property objects instead of registering new ones.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        Border.BackgroundProperty.AddOwner<ViseFrame>();
    public static readonly StyledProperty<IBrush?> BorderBrushProperty =
        Border.BorderBrushProperty.AddOwner<ViseFrame>();
    public static readonly StyledProperty<double> StrokeProperty =
        AvaloniaProperty.Register<ViseFrame, double>(nameof(Stroke), ViseGeometry.Stroke);
    public static readonly StyledProperty<double> RadiusProperty =
        AvaloniaProperty.Register<ViseFrame, double>(nameof(Radius), 8);
    public static readonly StyledProperty<double> CutProperty =
        AvaloniaProperty.Register<ViseFrame, double>(nameof(Cut), 8);

    static ViseFrame()
    {
        AffectsRender<ViseFrame>(BackgroundProperty, BorderBrushProperty,
            StrokeProperty, RadiusProperty, CutProperty);
    }

    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
    public double Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double Radius { get => GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public double Cut { get => GetValue(CutProperty); set => SetValue(CutProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        if (s.Width <= 0 || s.Height <= 0) return;
        // With no border brush the stroke is treated as zero, so the path is not inset and the
        // fill reaches the edges.
        double stroke = BorderBrush is null ? 0 : Stroke;
        var path = ViseGeometry.BevelInside(s, Radius, Cut, stroke);
        ctx.DrawGeometry(Background, stroke > 0
            ? new Pen(BorderBrush, stroke, miterLimit: 10)
            : null, path);
    }

    /// <summary>
    /// Tests the full rectangle, not the beveled outline, so the cut corners also take hits; a null
    /// Background makes the frame take no hits at all.
    /// </summary>
    public bool HitTest(Point point) => Background is not null
        && new Rect(Bounds.Size).Contains(point);
}
