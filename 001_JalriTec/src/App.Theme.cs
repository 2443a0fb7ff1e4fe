/*
 * Builds the application's whole visual theme in code. BuildTheme forces the dark variant,
 * overrides two Fluent resource keys, and installs FluentTheme with a custom dark palette. It then
 * appends a long run of selector-based styles through AddStyle, each taking values from Resource.
 * Because Avalonia lets a later style win over an earlier one when both set the same property, the
 * order of the AddStyle calls decides which look applies when a hover, pressed, checked or
 * disabled style overlaps a base style. Brush and font resources are looked up once, while each
 * style is built, so those keys must already be resolvable when BuildTheme runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using System.Linq;
using JalriTec.Theme;

namespace JalriTec;

public partial class App : Application
{
    /// <summary>
    /// Called once to populate Styles and Resources. The Fluent theme goes in first and the custom
    /// styles follow, so the custom setters override Fluent's for the same property.
    /// </summary>
    private void BuildTheme()
    {
        Name = "JalriTec";
        // Only a Dark palette is supplied below, so forcing Dark here means the custom palette is
        // the one Fluent uses.
        RequestedThemeVariant = ThemeVariant.Dark;

        // Both the normal and focused border widths get the same 1.6 thickness, so a text field's
        // border does not change width when it gains focus. The same 1.6 value is reused for the
        // selected list item border further down.
        Resources.Add("TextControlBorderThemeThickness", new Thickness(1.6, 1.6, 1.6, 1.6));
        Resources.Add("TextControlBorderThemeThicknessFocused", new Thickness(1.6, 1.6, 1.6, 1.6));

        var fluent = new FluentTheme();
        // The palette is registered only under ThemeVariant.Dark, so a Light variant would fall
        // back to Fluent's stock colors.
        fluent.Palettes.Add(ThemeVariant.Dark, new ColorPaletteResources
        {
            Accent = Color.FromUInt32(0xFF5CE1E6),
            AltHigh = Color.FromUInt32(0xFF110F19),
            RegionColor = Color.FromUInt32(0xFF110F19),
            ChromeMediumLow = Color.FromUInt32(0xFF1B1827),
            ChromeMedium = Color.FromUInt32(0xFF252136),
            ChromeLow = Color.FromUInt32(0xFF1B1827),
            BaseHigh = Color.FromUInt32(0xFFEEEAF6),
        });
        Styles.Add(fluent);

        // Each later AddStyle call appends to Styles, so for overlapping selectors the one written
        // lower in this method wins.
        AddStyle(x => x.OfType<Window>(),
            (TemplatedControl.BackgroundProperty, Resource("Void")),
            (TemplatedControl.ForegroundProperty, Resource("Text")),
            (TemplatedControl.FontSizeProperty, 14d));

        AddStyle(x => x.OfType<TextBlock>().Class("title"),
            (TextBlock.FontFamilyProperty, Resource("Display")),
            (TextBlock.FontSizeProperty, 28d),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.ForegroundProperty, Resource("Text")));

        AddStyle(x => x.OfType<TextBlock>().Class("heading"),
            (TextBlock.FontFamilyProperty, Resource("Display")),
            (TextBlock.FontSizeProperty, 19d),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold));

        AddStyle(x => x.OfType<TextBlock>().Class("label"),
            (TextBlock.ForegroundProperty, Resource("Dim")),
            (TextBlock.FontFamilyProperty, Resource("Mono")),
            (TextBlock.FontSizeProperty, 11d),
            (TextBlock.FontWeightProperty, FontWeight.Medium),
            (TextBlock.LetterSpacingProperty, 1.2));

        // Chaining Class twice requires both classes, so this matches only a TextBlock carrying
        // label and accent, and it overrides the Dim foreground from the plain label style above.
        AddStyle(x => x.OfType<TextBlock>().Class("label").Class("accent"),
            (TextBlock.ForegroundProperty, Resource("Accent")));

        AddStyle(x => x.OfType<TextBlock>().Class("dim"),
            (TextBlock.ForegroundProperty, Resource("Dim")),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap));

        AddStyle(x => x.OfType<TextBlock>().Class("mute"),
            (TextBlock.ForegroundProperty, Resource("Mute")));

        AddStyle(x => x.OfType<TextBlock>().Class("mono"),
            (TextBlock.FontFamilyProperty, Resource("Mono")));

        AddStyle(x => x.OfType<TextBlock>().Class("row-title"),
            (TextBlock.FontSizeProperty, 14d),
            (TextBlock.FontWeightProperty, FontWeight.Medium));

        // Radius and Cut are always set to the same value in every ViseFrame style here. Thickness
        // arguments run left, top, right, bottom, giving uniform 16 padding.
        AddStyle(x => x.OfType<ViseFrame>().Class("card"),
            (ViseFrame.BackgroundProperty, Resource("Panel")),
            (ViseFrame.BorderBrushProperty, Resource("Line")),
            (ViseFrame.RadiusProperty, 14d),
            (ViseFrame.CutProperty, 14d),
            (Decorator.PaddingProperty, new Thickness(16d, 16d, 16d, 16d)));

        AddStyle(x => x.OfType<ViseFrame>().Class("card").Class("accent"),
            (ViseFrame.BorderBrushProperty, Resource("Accent")));

        // The inset, accent and warn variants only replace the brushes they name. Padding, Radius
        // and Cut still come from the base card style.
        AddStyle(x => x.OfType<ViseFrame>().Class("card").Class("inset"),
            (ViseFrame.BackgroundProperty, Resource("Panel2")));

        AddStyle(x => x.OfType<ViseFrame>().Class("card").Class("warn"),
            (ViseFrame.BackgroundProperty, Resource("WarnFill")),
            (ViseFrame.BorderBrushProperty, Resource("Warn")));

        AddStyle(x => x.OfType<ViseFrame>().Class("hint"),
            (ViseFrame.BorderBrushProperty, Resource("Line")),
            (ViseFrame.RadiusProperty, 10d),
            (ViseFrame.CutProperty, 10d),
            (Decorator.PaddingProperty, new Thickness(12d, 10d, 12d, 10d)));

        // A fixed height of 1 with only a background turns a Border carrying sep into a horizontal
        // rule.
        AddStyle(x => x.OfType<Border>().Class("sep"),
            (Layoutable.HeightProperty, 1d),
            (Border.BackgroundProperty, Resource("LineSoft")));

        // Selectors.Or applies one set of setters to both Button and ToggleButton with the hud
        // class. The template swap happens here, so every hud button renders through
        // HudButtonTemplate. Padding 14,8,14,8 means 14 on each side and 8 above and below.
        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("hud"),
                x.OfType<ToggleButton>().Class("hud")),
            (TemplatedControl.TemplateProperty, HudButtonTemplate),
            (TemplatedControl.BackgroundProperty, Resource("Panel2")),
            (TemplatedControl.BorderBrushProperty, Resource("Outline")),
            (TemplatedControl.ForegroundProperty, Resource("Text")),
            (TemplatedControl.FontSizeProperty, 13d),
            (TemplatedControl.FontWeightProperty, FontWeight.Medium),
            (TemplatedControl.PaddingProperty, new Thickness(14d, 8d, 14d, 8d)),
            (Layoutable.MinHeightProperty, 34d),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));

        // Pseudo-classes are written through Class with a leading colon. This style sits after the
        // base hud style so its hover brushes replace the base ones.
        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("hud").Class(":pointerover"),
                x.OfType<ToggleButton>().Class("hud").Class(":pointerover")),
            (TemplatedControl.BackgroundProperty, Resource("Surface3")),
            (TemplatedControl.BorderBrushProperty, Resource("OutlineHover")));

        // One style covers three states, so a checked hud ToggleButton looks the same as a pressed
        // one.
        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("hud").Class(":pressed"),
                x.OfType<ToggleButton>().Class("hud").Class(":pressed"),
                x.OfType<ToggleButton>().Class("hud").Class(":checked")),
            (TemplatedControl.BackgroundProperty, Resource("AccentFill")),
            (TemplatedControl.BorderBrushProperty, Resource("Accent")),
            (TemplatedControl.ForegroundProperty, Resource("Accent")));

        // Listed after both the hover style and the checked style, so a checked toggle under the
        // pointer takes this brighter fill instead of either of them.
        AddStyle(x => x.OfType<ToggleButton>().Class("hud").Class(":checked").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, Resource("AccentFillHover")));

        AddStyle(x => x.OfType<Button>().Class("accent"),
            (TemplatedControl.BackgroundProperty, Resource("AccentFill")),
            (TemplatedControl.BorderBrushProperty, Resource("Accent")),
            (TemplatedControl.ForegroundProperty, Resource("Accent")),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold));

        AddStyle(x => x.OfType<Button>().Class("accent").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, Resource("AccentFillHover")),
            (TemplatedControl.BorderBrushProperty, Resource("Accent")));

        AddStyle(x => x.OfType<Button>().Class("filled"),
            (TemplatedControl.BackgroundProperty, Resource("Accent")),
            (TemplatedControl.BorderBrushProperty, Resource("Accent")),
            (TemplatedControl.ForegroundProperty, Resource("AccentInk")),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold));

        AddStyle(x => x.OfType<Button>().Class("filled").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, Resource("AccentHover")),
            (TemplatedControl.BorderBrushProperty, Resource("AccentHover")));

        AddStyle(x => x.OfType<Button>().Class("filled").Class(":pressed"),
            (TemplatedControl.BackgroundProperty, Resource("AccentPress")),
            (TemplatedControl.BorderBrushProperty, Resource("AccentPress")),
            (TemplatedControl.ForegroundProperty, Resource("AccentInk")));

        AddStyle(x => x.OfType<Button>().Class("danger"),
            (TemplatedControl.BackgroundProperty, Resource("DangerFill")),
            (TemplatedControl.BorderBrushProperty, Resource("Danger")),
            (TemplatedControl.ForegroundProperty, Resource("Danger")),
            (TemplatedControl.FontWeightProperty, FontWeight.SemiBold));

        // Hover and pressed share one style, so a danger button gives no separate pressed feedback
        // beyond its hover fill.
        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("danger").Class(":pointerover"),
                x.OfType<Button>().Class("danger").Class(":pressed")),
            (TemplatedControl.BackgroundProperty, Resource("Danger")),
            (TemplatedControl.BorderBrushProperty, Resource("Danger")),
            (TemplatedControl.ForegroundProperty, Resource("DangerInk")));

        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("small"),
                x.OfType<ToggleButton>().Class("small")),
            (TemplatedControl.FontSizeProperty, 12d),
            (TemplatedControl.PaddingProperty, new Thickness(10d, 4d, 10d, 4d)),
            (Layoutable.MinHeightProperty, 28d));

        // Template() reaches into each control's template and restyles the ViseFrame elements
        // found there. The small variant gets tighter corners, 6 against the 12 used for tiles.
        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("small").Template().OfType<ViseFrame>(),
                x.OfType<ToggleButton>().Class("small").Template().OfType<ViseFrame>()),
            (ViseFrame.RadiusProperty, 6d),
            (ViseFrame.CutProperty, 6d));

        // Stretch alignment makes a tile fill its layout cell. The 4 margin leaves a gap between
        // neighbouring tiles.
        AddStyle(x => x.OfType<Button>().Class("tile"),
            (TemplatedControl.PaddingProperty, new Thickness(4d, 12d, 4d, 12d)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
            (Layoutable.MarginProperty, new Thickness(4d, 4d, 4d, 4d)),
            (TemplatedControl.BorderBrushProperty, Resource("Line")));

        AddStyle(x => x.OfType<Button>().Class("tile").Template().OfType<ViseFrame>(),
            (ViseFrame.RadiusProperty, 12d),
            (ViseFrame.CutProperty, 12d));

        AddStyle(x => x.OfType<Button>().Class("tile").Class(":pointerover"),
            (TemplatedControl.BorderBrushProperty, Resource("Accent")),
            (TemplatedControl.ForegroundProperty, Resource("Accent")));

        // Placed after the tile hover style, so a tile with the on class keeps its accent fill and
        // border while hovered.
        AddStyle(x => x.OfType<Button>().Class("tile").Class("on"),
            (TemplatedControl.BackgroundProperty, Resource("AccentFill")),
            (TemplatedControl.BorderBrushProperty, Resource("Accent")),
            (TemplatedControl.ForegroundProperty, Resource("Accent")));

        // Descendant matches any TextBlock nested inside a tile button, not only direct children.
        // Text that does not fit is cut with an ellipsis.
        AddStyle(x => x.OfType<Button>().Class("tile").Descendant().OfType<TextBlock>(),
            (TextBlock.FontSizeProperty, 12d),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            (TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));

        AddStyle(x => x.OfType<Button>().Class("tile").Descendant().OfType<ViseIcon>(),
            (Layoutable.WidthProperty, 22d),
            (Layoutable.HeightProperty, 22d),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));

        // Added after the hover, pressed and checked hud styles, so the muted disabled brushes
        // override all of them for the properties set here.
        AddStyle(x => Selectors.Or(
                x.OfType<Button>().Class("hud").Class(":disabled"),
                x.OfType<ToggleButton>().Class("hud").Class(":disabled")),
            (TemplatedControl.BackgroundProperty, Resource("Panel")),
            (TemplatedControl.BorderBrushProperty, Resource("Line")),
            (TemplatedControl.ForegroundProperty, Resource("Mute")));

        // Replaces the stock ToggleSwitch look with ToggleSwitchTemplate. The styles below then
        // color the StripeSwitch found inside that template.
        AddStyle(x => x.OfType<ToggleSwitch>(),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (TemplatedControl.TemplateProperty, ToggleSwitchTemplate));

        AddStyle(x => x.OfType<ToggleSwitch>().Template().OfType<StripeSwitch>(),
            (StripeSwitch.TrackFillProperty, Resource("Panel")),
            (StripeSwitch.TrackStrokeProperty, Resource("Outline")),
            (StripeSwitch.StripeBrushProperty, Resource("Mute")),
            (StripeSwitch.KnobBrushProperty, Resource("Mute")));

        AddStyle(x => x.OfType<ToggleSwitch>().Class(":pointerover").Template().OfType<StripeSwitch>(),
            (StripeSwitch.TrackStrokeProperty, Resource("OutlineHover")),
            (StripeSwitch.StripeBrushProperty, Resource("Dim")),
            (StripeSwitch.KnobBrushProperty, Resource("Dim")));

        // The checked state reaches StripeSwitch only through this setter. The base style never
        // sets IsOn, so the unchecked look relies on whatever value StripeSwitch otherwise holds.
        AddStyle(x => x.OfType<ToggleSwitch>().Class(":checked").Template().OfType<StripeSwitch>(),
            (StripeSwitch.IsOnProperty, true),
            (StripeSwitch.TrackFillProperty, Resource("AccentFill")),
            (StripeSwitch.TrackStrokeProperty, Resource("Accent")),
            (StripeSwitch.StripeBrushProperty, Resource("Accent")),
            (StripeSwitch.KnobBrushProperty, Resource("Accent")));

        // Must follow the plain checked style so the hover fill replaces AccentFill only when the
        // switch is both checked and hovered.
        AddStyle(x => x.OfType<ToggleSwitch>().Class(":checked").Class(":pointerover").Template().OfType<StripeSwitch>(),
            (StripeSwitch.TrackFillProperty, Resource("AccentFillHover")));

        // Disabled switches keep their current colors and fade to 0.45 opacity rather than
        // switching brushes.
        AddStyle(x => x.OfType<ToggleSwitch>().Class(":disabled").Template().OfType<StripeSwitch>(),
            (Visual.OpacityProperty, 0.45));

        // CornerRadius arguments run top-left, top-right, bottom-right, bottom-left. With 8,2,8,2
        // two opposite corners are rounded and the other two are nearly square. TextBox, ComboBox,
        // ToolTip and ListBoxItem all share this shape.
        AddStyle(x => x.OfType<TextBox>(),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 2d, 8d, 2d)),
            (Layoutable.MinHeightProperty, 36d),
            (TemplatedControl.PaddingProperty, new Thickness(10d, 7d, 10d, 7d)),
            (TextBox.CaretBrushProperty, Resource("Accent")),
            (TextBox.SelectionBrushProperty, Resource("AccentDim")));

        AddStyle(x => x.OfType<ComboBox>(),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 2d, 8d, 2d)));

        AddStyle(x => x.OfType<CheckBox>(),
            (TemplatedControl.ForegroundProperty, Resource("Text")));

        // Targets the template part named NormalRectangle inside CheckBox. If a template has no
        // Border with that name, nothing matches and the box keeps its Fluent corners.
        AddStyle(x => x.OfType<CheckBox>().Template().OfType<Border>().Name("NormalRectangle"),
            (Border.CornerRadiusProperty, new CornerRadius(5d, 1d, 5d, 1d)));

        AddStyle(x => x.OfType<ToolTip>(),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 2d, 8d, 2d)));

        AddStyle(x => x.OfType<ListBoxItem>(),
            (TemplatedControl.CornerRadiusProperty, new CornerRadius(8d, 2d, 8d, 2d)),
            (Layoutable.MarginProperty, new Thickness(6d, 1d, 6d, 1d)));

        // Item backgrounds are set on the template's PART_ContentPresenter rather than on the
        // ListBoxItem itself.
        AddStyle(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Resource("Surface3")));

        // Follows the hover style, so a selected item under the pointer shows the selected fill.
        // The last style below then gives it the hover variant of that fill.
        AddStyle(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Resource("AccentFill")),
            (ContentPresenter.BorderBrushProperty, Resource("Accent")),
            (ContentPresenter.BorderThicknessProperty, new Thickness(1.6, 1.6, 1.6, 1.6)));

        AddStyle(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            (ContentPresenter.BackgroundProperty, Resource("AccentFillHover")));
    }

    /// <summary>
    /// Looks the key up in this application's resources for the variant active at the time of the
    /// call, or returns null if the key is missing. The result is stored directly in a Setter, so
    /// it is a one-time value: a later change of theme variant or resource will not flow into
    /// styles already built. A missing key yields a setter whose value is null.
    /// </summary>
    private object? Resource(string key) =>
        TryGetResource(key, ActualThemeVariant, out var value) ? value : null;

    /// <summary>
    /// Wraps the selector function in a Style, adds one Setter per tuple in argument order, and
    /// appends the style to the application's Styles. A call with no setters still adds an empty
    /// style. Since Styles is appended to, the call order fixes which style wins when selectors
    /// overlap.
    /// </summary>
    private Style AddStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
        {
            style.Setters.Add(new Setter(property, value));
        }
        Styles.Add(style);
        return style;
    }
}
