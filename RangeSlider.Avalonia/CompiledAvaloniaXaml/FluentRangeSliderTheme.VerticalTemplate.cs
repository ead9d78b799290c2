/*
 * Builds, in code, the control tree for the vertical layout of a range slider theme. The tree is a
 * validation wrapper around a border, which holds a grid with two tick bars and a track; two
 * repeat buttons and two thumbs are wired into the track. Build creates the elements from the top
 * down and registers each named part in the name scope taken from the service provider. Small
 * helpers wrap template bindings and dynamic and static resource lookups. Most values are either
 * set at Template priority or bound to a property of the templated slider, so the slider's range,
 * ticks and selection drive the track and tick bars.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using RangeBase = RangeSlider.Avalonia.Controls.Primitives.RangeBase;
using RangeTrack = RangeSlider.Avalonia.Controls.Primitives.RangeTrack;
using RangeSliderControl = RangeSlider.Avalonia.Controls.RangeSlider;

namespace CompiledAvaloniaXaml;

public partial class FluentRangeSliderTheme
{
    private partial class ThemeScope
    {
        private partial class VerticalTrackTemplate
        {
            /// <summary>
            /// Builds the vertical template of the range slider.
            /// </summary>
            public static object Build(IServiceProvider serviceProvider)
            {
                // The name scope may be missing, in which case every Register call below is
                // skipped while the element's Name is still set.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                // The DataValidationErrors control is the returned root, and everything else hangs
                // below it through the border.
                var root = new DataValidationErrors();

                var border = new Border();
                root.Content = border;
                // The border's brush, thickness and corner radius follow the templated slider's
                // own values rather than fixed theme values.
                BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                BindToTemplate(border, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);

                var sliderContainer = new Grid();
                border.Child = sliderContainer;
                sliderContainer.Name = "SliderContainer";
                nameScope?.Register("SliderContainer", sliderContainer);
                sliderContainer.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
                sliderContainer.Bind(Panel.BackgroundProperty, DynamicResource(serviceProvider!, "SliderContainerBackground"));
                // The slider's Padding becomes this container's Margin, which insets the whole
                // track area.
                BindToTemplate(sliderContainer, Layoutable.MarginProperty, TemplatedControl.PaddingProperty);

                // Tick bars keep room for the thumbs of the owning slider.
                var tickBarStyle = new Style(x => x.OfType<TickBar>());
                // This binding resolves its path by reflection at run time, so a typo in the path
                // string is not caught at compile time. It reads from the nearest RangeSlider
                // found by walking up the tree.
                var reservedSpaceBinding = new ReflectionBindingExtension("TemplateSettings.ThumbBoundsRect")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(RangeSliderControl)
                    }
                }.ProvideValue(serviceProvider!);
                tickBarStyle.Setters.Add(new Setter(TickBar.ReservedSpaceProperty, reservedSpaceBinding));
                // Adding the style to the container's Styles scopes it to descendants, so both
                // tick bars created below receive the ReservedSpace setter.
                sliderContainer.Styles.Add(tickBarStyle);

                var verticalTemplate = new Grid();
                sliderContainer.Children.Add(verticalTemplate);
                verticalTemplate.Name = "VerticalTemplate";
                nameScope?.Register("VerticalTemplate", verticalTemplate);
                verticalTemplate.Bind(Layoutable.MinWidthProperty, DynamicResource(serviceProvider!, "SliderVerticalWidth"));
                // The rows are one star row followed by two Auto rows. The tick bars and the track
                // each span all three rows, so they take the full height.
                verticalTemplate.RowDefinitions = new RowDefinitions("*,Auto,Auto");

                // The columns are a left margin, an Auto content column for the track, and a right
                // margin. The two margin widths come from dynamic resources.
                var preContentColumn = new ColumnDefinition();
                preContentColumn.Bind(ColumnDefinition.WidthProperty, DynamicResource(serviceProvider!, "SliderPreContentMargin"));
                verticalTemplate.ColumnDefinitions.Add(preContentColumn);

                var contentColumn = new ColumnDefinition();
                contentColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto, BindingPriority.Template);
                verticalTemplate.ColumnDefinitions.Add(contentColumn);

                var postContentColumn = new ColumnDefinition();
                postContentColumn.Bind(ColumnDefinition.WidthProperty, DynamicResource(serviceProvider!, "SliderPostContentMargin"));
                verticalTemplate.ColumnDefinitions.Add(postContentColumn);

                var leftTickBar = new TickBar();
                verticalTemplate.Children.Add(leftTickBar);
                leftTickBar.Name = "LeftTickBar";
                nameScope?.Register("LeftTickBar", leftTickBar);
                // The left tick bar stays in column 0 by default. It is right-aligned with a
                // 4-pixel gap, so the ticks sit next to the track column.
                leftTickBar.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
                BindTickBarToTemplate(leftTickBar);
                leftTickBar.Bind(Layoutable.WidthProperty, DynamicResource(serviceProvider!, "SliderOutsideTickBarThemeHeight"));
                leftTickBar.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0), BindingPriority.Template);
                leftTickBar.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
                leftTickBar.SetValue(TickBar.PlacementProperty, TickBarPlacement.Left, BindingPriority.Template);
                // The tick bar starts hidden at Template priority; a value set at a higher
                // priority, such as a style or local value, is needed to show it.
                leftTickBar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
                leftTickBar.Bind(TickBar.FillProperty, DynamicResource(serviceProvider!, "SliderTickBarFill"));

                var rightTickBar = new TickBar();
                verticalTemplate.Children.Add(rightTickBar);
                rightTickBar.Name = "RightTickBar";
                nameScope?.Register("RightTickBar", rightTickBar);
                rightTickBar.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
                // This tick bar mirrors the left one: it uses column 2, aligns left and has its
                // 4-pixel gap on the left side.
                rightTickBar.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);
                BindTickBarToTemplate(rightTickBar);
                rightTickBar.Bind(Layoutable.WidthProperty, DynamicResource(serviceProvider!, "SliderOutsideTickBarThemeHeight"));
                rightTickBar.SetValue(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0), BindingPriority.Template);
                rightTickBar.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
                rightTickBar.SetValue(TickBar.PlacementProperty, TickBarPlacement.Right, BindingPriority.Template);
                rightTickBar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
                rightTickBar.Bind(TickBar.FillProperty, DynamicResource(serviceProvider!, "SliderTickBarFill"));

                var track = new RangeTrack();
                verticalTemplate.Children.Add(track);
                // The thumb flyouts bind through "#PART_Track.LowerSelectedValue" and
                // "#PART_Track.UpperSelectedValue", so renaming this part breaks those paths as
                // well as the registration.
                track.Name = "PART_Track";
                nameScope?.Register("PART_Track", track);
                track.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
                track.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
                track.SetValue(Grid.ColumnSpanProperty, 1, BindingPriority.Template);
                BindToTemplate(track, RangeTrack.MinimumProperty, RangeBase.MinimumProperty);
                BindToTemplate(track, RangeTrack.MaximumProperty, RangeBase.MaximumProperty);
                // Only the two selected values are TwoWay, so values changed by the track when a
                // thumb moves flow back to the slider. Minimum, Maximum and the flags flow from
                // the slider only.
                BindToTemplate(track, RangeTrack.LowerSelectedValueProperty, RangeBase.LowerSelectedValueProperty, BindingMode.TwoWay);
                BindToTemplate(track, RangeTrack.UpperSelectedValueProperty, RangeBase.UpperSelectedValueProperty, BindingMode.TwoWay);
                BindToTemplate(track, RangeTrack.IsDirectionReversedProperty, RangeSliderControl.IsDirectionReversedProperty);
                // Orientation is fixed to Vertical here rather than bound, since this builder is
                // the vertical layout.
                track.SetValue(RangeTrack.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
                BindToTemplate(track, RangeTrack.IsThumbOverlapProperty, RangeSliderControl.IsThumbOverlapProperty);

                var backgroundButton = new RepeatButton();
                // The button is handed to the track's BackgroundButton property instead of being
                // added to the grid, so placing it is left to the track.
                track.SetValue(RangeTrack.BackgroundButtonProperty, backgroundButton, BindingPriority.Template);
                backgroundButton.Name = "PART_BackgroundButton";
                nameScope?.Register("PART_BackgroundButton", backgroundButton);
                DynamicSetters.SetTheme(backgroundButton, BindingPriority.Template,
                    StaticResource(serviceProvider!, "FluentRangeSliderVerticalRepeatButton"));
                BindToTemplate(backgroundButton, TemplatedControl.BackgroundProperty, TemplatedControl.BackgroundProperty);
                // Both repeat buttons are non-focusable, so keyboard focus never lands on the
                // track's background areas.
                backgroundButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);

                var foregroundButton = new RepeatButton();
                track.SetValue(RangeTrack.ForegroundButtonProperty, foregroundButton, BindingPriority.Template);
                foregroundButton.Name = "PART_ForegroundButton";
                nameScope?.Register("PART_ForegroundButton", foregroundButton);
                // The foreground button is painted with the slider's Foreground brush, while the
                // background button uses the slider's Background.
                BindToTemplate(foregroundButton, TemplatedControl.BackgroundProperty, TemplatedControl.ForegroundProperty);
                DynamicSetters.SetTheme(foregroundButton, BindingPriority.Template,
                    StaticResource(serviceProvider!, "FluentRangeSliderVerticalRepeatButton"));
                foregroundButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);

                // Each thumb gets its own name, value property, style class and flyout path. For
                // example, the lower thumb gets the class LowerThumbStyle and its flyout shows
                // PART_Track.LowerSelectedValue.
                var lowerThumb = CreateThumb(serviceProvider!, nameScope, "PART_LowerThumb",
                    RangeBase.LowerSelectedValueProperty, "LowerThumbStyle", "#PART_Track.LowerSelectedValue");
                track.SetValue(RangeTrack.LowerThumbProperty, lowerThumb, BindingPriority.Template);

                var upperThumb = CreateThumb(serviceProvider!, nameScope, "PART_UpperThumb",
                    RangeBase.UpperSelectedValueProperty, "UpperThumbStyle", "#PART_Track.UpperSelectedValue");
                track.SetValue(RangeTrack.UpperThumbProperty, upperThumb, BindingPriority.Template);

                return root;
            }

            /// <summary>
            /// Creates one thumb with fixed zero margin, padding and border, and resource-driven
            /// size and background. It also attaches a flyout that shows the thumb's current value.
            /// </summary>
            private static Thumb CreateThumb(IServiceProvider serviceProvider, INameScope? nameScope, string name,
                AvaloniaProperty valueProperty, string styleClass, string valuePath)
            {
                var thumb = new Thumb();
                thumb.Name = name;
                nameScope?.Register(name, thumb);
                // Width and height are dynamic resources, so a resource change resizes the thumb
                // without rebuilding the template.
                thumb.Bind(Layoutable.WidthProperty, DynamicResource(serviceProvider, "SliderHorizontalThumbWidth"));
                thumb.Bind(Layoutable.HeightProperty, DynamicResource(serviceProvider, "SliderHorizontalThumbHeight"));
                thumb.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
                thumb.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
                thumb.Bind(TemplatedControl.BackgroundProperty, DynamicResource(serviceProvider, "SliderThumbBackground"));
                thumb.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
                DynamicSetters.SetTheme(thumb, BindingPriority.Template,
                    StaticResource(serviceProvider, "FluentRangeSliderThumbTheme"));
                // The thumb's DataContext is template-bound to the slider's lower or upper value,
                // so bindings inside the thumb's own theme can use that value directly.
                DynamicSetters.SetDataContext(thumb, BindingPriority.Template, new TemplateBinding(valueProperty));
                thumb.Classes.Add(styleClass);

                var flyout = new Flyout();
                // The ThumbFlyout class is added to the presenter, not to the flyout, so styles
                // must target FlyoutPresenter with that class.
                flyout.FlyoutPresenterClasses.Add("ThumbFlyout");
                flyout.SetValue(PopupFlyoutBase.PlacementProperty, PlacementMode.Top, BindingPriority.Template);
                // The flyout opens above the thumb and closes once the pointer moves away from it.
                flyout.SetValue(PopupFlyoutBase.ShowModeProperty, FlyoutShowMode.TransientWithDismissOnPointerMoveAway,
                    BindingPriority.Template);

                var valueText = new TextBlock();
                flyout.Content = valueText;
                // The "{0:0}" format drops all decimals by rounding. For example, a value of 42.6
                // shows as "43" and 7.2 shows as "7". The leading "#" makes the path start at the
                // element named after it.
                IBinding valueBinding = new ReflectionBindingExtension(valuePath) { StringFormat = "{0:0}" }
                    .ProvideValue(serviceProvider);
                valueText.Bind(TextBlock.TextProperty, valueBinding);
                valueText.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                valueText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                // The flyout is set as an attached flyout, so it opens only when something calls
                // FlyoutBase.ShowAttachedFlyout on the thumb.
                thumb.SetValue(FlyoutBase.AttachedFlyoutProperty, flyout, BindingPriority.Template);
                return thumb;
            }

            /// <summary>
            /// Both tick bars share these bindings, so their ticks, frequency, orientation and
            /// range always match the slider the track is scaled to.
            /// </summary>
            private static void BindTickBarToTemplate(TickBar tickBar)
            {
                BindToTemplate(tickBar, TickBar.TicksProperty, RangeSliderControl.TicksProperty);
                BindToTemplate(tickBar, TickBar.TickFrequencyProperty, RangeSliderControl.TickFrequencyProperty);
                BindToTemplate(tickBar, TickBar.OrientationProperty, RangeSliderControl.OrientationProperty);
                BindToTemplate(tickBar, TickBar.MinimumProperty, RangeBase.MinimumProperty);
                BindToTemplate(tickBar, TickBar.MaximumProperty, RangeBase.MaximumProperty);
            }

            /// <summary>
            /// This wraps a TemplateBinding to the templated parent. With BindingMode.Default, the
            /// target property's own default binding mode applies.
            /// </summary>
            private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty targetProperty,
                AvaloniaProperty sourceProperty, BindingMode mode = BindingMode.Default)
            {
                IBinding binding = new TemplateBinding(sourceProperty) { Mode = mode };
                target.Bind(targetProperty, binding);
            }

            /// <summary>
            /// A dynamic resource yields a binding that updates whenever the resource with this key
            /// changes or is replaced.
            /// </summary>
            private static IBinding DynamicResource(IServiceProvider serviceProvider, string key) =>
                new DynamicResourceExtension(key).ProvideValue(serviceProvider);

            /// <summary>
            /// A static resource is looked up once, when Build runs. Its result is passed straight
            /// to DynamicSetters.SetTheme.
            /// </summary>
            private static object? StaticResource(IServiceProvider serviceProvider, string key) =>
                new StaticResourceExtension(key).ProvideValue(serviceProvider);
        }
    }
}
