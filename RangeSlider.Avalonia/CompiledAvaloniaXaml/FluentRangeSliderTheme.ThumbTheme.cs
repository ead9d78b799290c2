/*
 * Builds the control theme for a Thumb. Its template is a Border whose background, border brush
 * and thickness follow the thumb's own properties, while the corner radius comes from a resource.
 * Nested styles for the :pointerover and :pressed states reach into that Border and swap its
 * background for a state-specific resource. The template function calls the inner builder each
 * time it is applied, so each thumb gets its own Border.
 */
#pragma warning disable CS1591
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class FluentRangeSliderTheme
    {
        private class ThumbThemeBuilder
        {
            public static object Build(IServiceProvider param)
            {
                ControlTheme theme = new ControlTheme(typeof(Thumb));

                // The lambda ignores its control and scope arguments and passes along the service
                // provider captured from Build.
                Setter templateSetter = new Setter(
                    TemplatedControl.TemplateProperty,
                    new FuncControlTemplate((control, scope) => (Control)ThumbBorderBuilder.Build(param)));
                theme.Add(templateSetter);

                Style pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover"));
                // Template() targets the Border inside the thumb's template, so this setter
                // replaces the Border's template-bound background rather than changing the thumb's
                // Background.
                Style pointerOverBorderStyle = new Style(x => x.Nesting().Template().OfType<Border>());
                pointerOverBorderStyle.Add(new Setter(
                    Border.BackgroundProperty,
                    new DynamicResourceExtension("SliderThumbBackgroundPointerOver")));
                pointerOverStyle.Add(pointerOverBorderStyle);
                theme.Add(pointerOverStyle);

                Style pressedStyle = new Style(x => x.Nesting().Class(":pressed"));
                Style pressedBorderStyle = new Style(x => x.Nesting().Template().OfType<Border>());
                pressedBorderStyle.Add(new Setter(
                    Border.BackgroundProperty,
                    new DynamicResourceExtension("SliderThumbBackgroundPressed")));
                pressedStyle.Add(pressedBorderStyle);
                theme.Add(pressedStyle);

                return theme;
            }

            private class ThumbBorderBuilder
            {
                public static object Build(IServiceProvider param)
                {
                    Border border = new Border();
                    // All bindings are attached between BeginInit and EndInit, so the Border
                    // completes initialization only once they are in place.
                    border.BeginInit();
                    border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                    border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                    border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());
                    // Corner radius is the only value not taken from the thumb, and it updates if
                    // the resource changes.
                    border.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("SliderThumbCornerRadius"));
                    border.EndInit();
                    return border;
                }
            }
        }
    }
}
#pragma warning restore CS1591
