/*
 * Builds in code a ControlTheme for the range slider control. Base setters bind background, border
 * thickness, foreground and font size to dynamic resources. Nested styles keyed on the :horizontal
 * and :vertical pseudo-classes supply one of two control templates. Further styles show named tick
 * bars according to TickPlacement and swap brushes inside the template for :pointerover, :pressed,
 * :disabled and :error. Build is the only public entry point. The private helpers wrap the
 * repeated construction of setters, selectors and single-setter styles, and resource lookups go
 * through the service provider handed to Build.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using RangeSliderControl = RangeSlider.Avalonia.Controls.RangeSlider;

namespace RangeSlider.Avalonia.Themes.Fluent
{
    public partial class RangeSliderTheme : Styles, IResourceNode
    {
        private partial class ThemeBuilder
        {
            /// <summary>
            /// Assembles the whole theme in one pass and returns it as object. Styles are added in
            /// a fixed sequence: base setters, then orientation templates, then tick bars, then the
            /// state styles.
            /// </summary>
            public static object Build(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme();
                // Restricts the theme to the range slider type, so the nested selectors below
                // always start from that control.
                theme.TargetType = typeof(RangeSliderControl);

                // Dynamic resource setters keep these values tied to the current resource
                // dictionary, so a theme or resource change updates the control without rebuilding
                // the theme.
                theme.Add(ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackFill", serviceProvider));
                theme.Add(ResourceSetter(TemplatedControl.BorderThicknessProperty, "SliderBorderThemeThickness", serviceProvider));
                theme.Add(ResourceSetter(TemplatedControl.ForegroundProperty, "SliderTrackValueFill", serviceProvider));
                theme.Add(ResourceSetter(TemplatedControl.FontSizeProperty, "ControlContentThemeFontSize", serviceProvider));

                var horizontal = new Style();
                // Nesting(null) stands for the control the theme is applied to. Adding the
                // ":horizontal" class matches when that control carries the horizontal
                // pseudo-class, which selects the horizontal template.
                horizontal.Selector = Selectors.Class(Selectors.Nesting(null), ":horizontal");
                // The template builder is passed as a method group and only stored here; it is not
                // run until the template is applied.
                horizontal.Add(TemplateSetter(FluentRangeSliderTheme.BuildHorizontalTemplate, serviceProvider));
                theme.Add(horizontal);

                var vertical = new Style();
                vertical.Selector = Selectors.Class(Selectors.Nesting(null), ":vertical");
                vertical.Add(TemplateSetter(FluentRangeSliderTheme.BuildVerticalTemplate, serviceProvider));
                theme.Add(vertical);

                // Each named tick bar becomes visible when TickPlacement equals its side or equals
                // Outside. For example, TopLeft reveals LeftTickBar and TopTickBar, while Outside
                // reveals all four.
                theme.Add(TickBarVisibleStyle("LeftTickBar", TickPlacement.TopLeft));
                theme.Add(TickBarVisibleStyle("TopTickBar", TickPlacement.TopLeft));
                theme.Add(TickBarVisibleStyle("BottomTickBar", TickPlacement.BottomRight));
                theme.Add(TickBarVisibleStyle("RightTickBar", TickPlacement.BottomRight));

                var pointerOver = new Style();
                pointerOver.Selector = Selectors.Class(Selectors.Nesting(null), ":pointerover");
                // Targets the Grid named SliderContainer inside the applied template, not the
                // control itself.
                pointerOver.Add(NestedStyle(
                    TemplatePart(typeof(Grid), "SliderContainer"),
                    ResourceSetter(Panel.BackgroundProperty, "SliderContainerBackgroundPointerOver", serviceProvider)));
                pointerOver.Add(NestedStyle(
                    TemplatePart(typeof(RepeatButton), "PART_BackgroundButton"),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackFillPointerOver", serviceProvider)));
                pointerOver.Add(NestedStyle(
                    TemplatePart(typeof(RepeatButton), "PART_ForegroundButton"),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackValueFillPointerOver", serviceProvider)));
                theme.Add(pointerOver);

                var pressed = new Style();
                pressed.Selector = Selectors.Class(Selectors.Nesting(null), ":pressed");
                pressed.Add(NestedStyle(
                    TemplatePart(typeof(Grid), "SliderContainer"),
                    ResourceSetter(Panel.BackgroundProperty, "SliderContainerBackgroundPressed", serviceProvider)));
                pressed.Add(NestedStyle(
                    TemplatePart(typeof(RepeatButton), "PART_ForegroundButton"),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackValueFillPressed", serviceProvider)));
                pressed.Add(NestedStyle(
                    TemplatePart(typeof(RepeatButton), "PART_BackgroundButton"),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackFillPressed", serviceProvider)));
                theme.Add(pressed);

                var disabled = new Style();
                disabled.Selector = Selectors.Class(Selectors.Nesting(null), ":disabled");
                disabled.Add(NestedStyle(
                    TemplatePart(typeof(RepeatButton), "PART_ForegroundButton"),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackValueFillDisabled", serviceProvider)));
                disabled.Add(NestedStyle(
                    TemplatePart(typeof(RepeatButton), "PART_BackgroundButton"),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderTrackFillDisabled", serviceProvider)));
                // This selector has no name filter, so it matches every Thumb in the template
                // rather than one named part.
                disabled.Add(NestedStyle(
                    Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), typeof(Thumb)),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SliderThumbBackgroundDisabled", serviceProvider)));
                disabled.Add(NestedStyle(
                    Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), typeof(TickBar)),
                    ResourceSetter(TickBar.FillProperty, "SliderTickBarFillDisabled", serviceProvider)));
                theme.Add(disabled);

                var error = new Style();
                error.Selector = Selectors.Class(Selectors.Nesting(null), ":error");
                // The error state recolours both the control's own Foreground and every templated
                // Thumb with the same error brush resource.
                error.Add(ResourceSetter(TemplatedControl.ForegroundProperty, "SystemControlErrorTextForegroundBrush", serviceProvider));
                error.Add(NestedStyle(
                    Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), typeof(Thumb)),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "SystemControlErrorTextForegroundBrush", serviceProvider)));
                theme.Add(error);

                return theme;
            }

            /// <summary>
            /// Builds a setter whose value is the result of DynamicResourceExtension.ProvideValue
            /// with the given key, rather than a brush looked up once at build time.
            /// </summary>
            private static Setter ResourceSetter(AvaloniaProperty property, string resourceKey, IServiceProvider serviceProvider)
            {
                var setter = new Setter();
                setter.Property = property;
                setter.Value = new DynamicResourceExtension(resourceKey).ProvideValue(serviceProvider);
                return setter;
            }

            private static Setter TemplateSetter(Func<IServiceProvider, object> contentBuilder, IServiceProvider serviceProvider)
            {
                var template = new ControlTemplate();
                // Wraps the builder in a deferred factory, so the template's visual tree is
                // created each time the template is applied, using the same service provider.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(contentBuilder, serviceProvider);

                var setter = new Setter();
                setter.Property = TemplatedControl.TemplateProperty;
                setter.Value = template;
                return setter;
            }

            private static Selector TemplatePart(Type partType, string partName)
            {
                // Matches a template child of the given type and name, equivalent to "^ /template/
                // Type#Name".
                return Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Nesting(null)), partType), partName);
            }

            /// <summary>
            /// Wraps exactly one setter in a style with the given selector. The state styles rely
            /// on it to attach one brush per template part.
            /// </summary>
            private static Style NestedStyle(Selector selector, Setter setter)
            {
                var style = new Style();
                style.Selector = selector;
                style.Add(setter);
                return style;
            }

            private static Selector TickBarSelector(string tickBarName, TickPlacement placement)
            {
                // The PropertyEquals test runs on the control before descending into its template.
                // A tick bar therefore matches only when the control's TickPlacement equals
                // placement and the bar has the given name and is a TickBar.
                return Selectors.Name(
                    Selectors.OfType(
                        Selectors.Template(
                            Selectors.PropertyEquals(Selectors.Nesting(null), RangeSliderControl.TickPlacementProperty, placement)),
                        typeof(TickBar)),
                    tickBarName);
            }

            private static Style TickBarVisibleStyle(string tickBarName, TickPlacement placement)
            {
                var style = new Style();
                // An Or selector makes the style apply for either the bar's own placement or
                // Outside, so one style covers both cases.
                style.Selector = Selectors.Or(new List<Selector>
                {
                    TickBarSelector(tickBarName, placement),
                    TickBarSelector(tickBarName, TickPlacement.Outside)
                });

                var setter = new Setter();
                setter.Property = Visual.IsVisibleProperty;
                // The setter only ever sets IsVisible to true. Bars that no selector matches keep
                // whatever visibility the template gives them.
                setter.Value = true;
                style.Add(setter);
                return style;
            }
        }
    }
}
