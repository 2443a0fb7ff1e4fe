/*
 * Builds two control templates in code, a framed content host and a labelled toggle row, each
 * returned as an object root. Each builder creates a context from the service provider, makes its
 * root the intermediate root, and fills in each element between BeginInit and EndInit. Parts named
 * PART_… are registered in the context's name scope so the templated control can look them up by
 * name. TemplateBinding carries the templated control's own property values into the parts, so the
 * template itself holds no fixed content.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using JalriTec.Theme;

namespace JalriTec;

public partial class App : Application
{
    private static readonly IControlTemplate HudButtonTemplate =
        new FuncControlTemplate((_, scope) => (Control)TemplateBuilders.BuildHudButton(new TemplateContext(scope)));
    private static readonly IControlTemplate ToggleSwitchTemplate =
        new FuncControlTemplate((_, scope) => (Control)TemplateBuilders.BuildToggleSwitch(new TemplateContext(scope)));

    /// <summary>What a builder fills: its root and the template's name scope for the PART_ parts.</summary>
    private sealed class TemplateContext(INameScope scope) : IServiceProvider
    {
        public object? IntermediateRoot { get; set; }
        public INameScope AvaloniaNameScope { get; } = scope;
        public object? GetService(Type serviceType) => serviceType == typeof(INameScope) ? AvaloniaNameScope : null;
    }

    private partial class TemplateBuilders
    {
        private static TemplateContext CreateContext(IServiceProvider serviceProvider) => (TemplateContext)serviceProvider;

        /// <summary>
        /// The frame takes its background and border brush from the templated control, so setting
        /// them on the control restyles the frame.
        /// </summary>
        public static object BuildHudButton(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var frame = new ViseFrame();
            context.IntermediateRoot = frame;
            frame.BeginInit();
            frame.Name = "PART_Frame";
            // The string given to Register is the key used for lookup, so it must match the Name
            // set just above.
            context.AvaloniaNameScope.Register("PART_Frame", frame);
            frame.Bind(ViseFrame.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            frame.Bind(ViseFrame.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));

            var content = new ContentPresenter();
            content.BeginInit();
            frame.Child = content;
            content.Name = "PART_Content";
            context.AvaloniaNameScope.Register("PART_Content", content);
            // Content and ContentTemplate together decide what is shown, and Padding applies on
            // the presenter inside the frame, insetting the content from the frame's edge.
            content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            content.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            content.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            content.EndInit();

            frame.EndInit();
            return frame;
        }

        /// <summary>
        /// Column 0 takes whatever width is left and column 1 sizes to the stripe. For example, a
        /// 300-wide row with a 40-wide stripe gives the label column 260, of which 10 goes to the
        /// label's right margin.
        /// </summary>
        public static object BuildToggleSwitch(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var grid = new Grid();
            context.IntermediateRoot = grid;
            grid.BeginInit();
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };
            // A non-null background lets pointer input land on empty parts of the row, not only on
            // the label and the stripe.
            grid.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);

            var label = new ContentPresenter();
            label.BeginInit();
            grid.Children.Add(label);
            label.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            label.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            label.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            label.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0), BindingPriority.Template);
            // The label is hidden when Content is null, so a toggle without text shows only the
            // stripe, and its 10-unit margin takes no space either.
            label.Bind(Visual.IsVisibleProperty, new TemplateBinding(ContentControl.ContentProperty) { Converter = ObjectConverters.IsNotNull });
            label.EndInit();

            var stripe = new StripeSwitch();
            stripe.BeginInit();
            grid.Children.Add(stripe);
            stripe.Name = "PART_Stripe";
            context.AvaloniaNameScope.Register("PART_Stripe", stripe);
            stripe.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            stripe.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            stripe.EndInit();

            // This canvas shares column 1 with the stripe, but it is invisible and sized 0 by 0,
            // so it adds nothing to layout or drawing. It and its knob panel exist to be found by
            // name.
            var movingKnobs = new Canvas();
            movingKnobs.BeginInit();
            grid.Children.Add(movingKnobs);
            movingKnobs.Name = "PART_MovingKnobs";
            context.AvaloniaNameScope.Register("PART_MovingKnobs", movingKnobs);
            movingKnobs.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            movingKnobs.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            movingKnobs.SetValue(Layoutable.WidthProperty, 0d, BindingPriority.Template);
            movingKnobs.SetValue(Layoutable.HeightProperty, 0d, BindingPriority.Template);

            var switchKnob = new Panel();
            switchKnob.BeginInit();
            movingKnobs.Children.Add(switchKnob);
            switchKnob.Name = "PART_SwitchKnob";
            context.AvaloniaNameScope.Register("PART_SwitchKnob", switchKnob);
            switchKnob.EndInit();

            // Elements are closed innermost first, the canvas and then the grid, matching the
            // order in which they were begun.
            movingKnobs.EndInit();
            grid.EndInit();
            return grid;
        }
    }
}
