/*
 * Draws a shield badge as a filled, optionally outlined hexagon or octagon sized to the control's
 * bounds. Fill, StrokeBrush and Shape are styled properties registered to trigger a re-render.
 * Render chooses the hexagon only when Shape is exactly "hex" and the octagon otherwise. It insets
 * the octagon by half the stroke width so the outline stays inside the bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace JalriTec.Theme;

/// <summary>八角/六角の盾。下地と縁取りと形を持たせる。</summary>
public class ViseBadge : Control
{
    public static readonly StyledProperty<IBrush> FillProperty =
        AvaloniaProperty.Register<ViseBadge, IBrush>(nameof(Fill));
    public static readonly StyledProperty<IBrush> StrokeBrushProperty =
        AvaloniaProperty.Register<ViseBadge, IBrush>(nameof(StrokeBrush));
    public static readonly StyledProperty<string> ShapeProperty =
        AvaloniaProperty.Register<ViseBadge, string>(nameof(Shape), "oct");

    static ViseBadge()
    {
        AffectsRender<ViseBadge>(FillProperty, StrokeBrushProperty, ShapeProperty);
    }

    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public IBrush? StrokeBrush { get => GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
    public string Shape { get => GetValue(ShapeProperty); set => SetValue(ShapeProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Without a stroke brush the width is 0, so no pen is made and the octagon fills the whole
        // bounds. With a brush, 1.6 gives an inset of 0.8 on every side.
        var sw = StrokeBrush is null ? 0.0 : 1.6;
        var off = sw / 2.0;
        var geo = Shape == "hex"
            ? ViseGeometry.Hexagon(size.Width / 2.0, size.Height / 2.0,
                                   size.Width - sw * 1.15, size.Height - sw)
            : ViseGeometry.Octagon(off, off, size.Width - off, size.Height - off, 0.3);
        ctx.DrawGeometry(Fill, sw > 0 ? new Pen(StrokeBrush!, sw) : null, geo);
    }
}
