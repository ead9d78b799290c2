/*
 * Builds, in code, the element tree for the horizontal layout of the range slider's control
 * template: a DataValidationErrors root around a Border, a container Grid, and an inner three-row
 * Grid that holds two tick bars and a RangeTrack with two repeat buttons and two thumbs. Each
 * element gets BeginInit, is attached to its parent, and is pushed onto the shared context's
 * parent stack while its properties are set; it is then popped and gets EndInit, so these calls
 * must stay paired and nested. Local helper functions all use the one context: template bindings
 * tie element properties to the templated RangeSlider, dynamic resources pull theme values by key,
 * and static resources supply control themes. Named elements are registered in the context's name
 * scope, and the DataValidationErrors instance is returned as the root.
 */
#pragma warning disable 1591
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using RangeSliderControl = RangeSlider.Avalonia.Controls.RangeSlider;
using RangeSliderBase = RangeSlider.Avalonia.Controls.Primitives.RangeBase;
using RangeTrack = RangeSlider.Avalonia.Controls.Primitives.RangeTrack;

namespace CompiledAvaloniaXaml
{
    public partial class FluentRangeSliderTheme
    {
        private partial class ThemeScope
        {
            private partial class HorizontalTrackTemplate
            {
                /// <summary>
                /// Returns the root of a fresh tree on every call. A null serviceProvider is
                /// accepted, because the root-object lookup below uses a null-conditional call.
                /// </summary>
                public static object Build(IServiceProvider serviceProvider)
                {
                    // The context carries the root service holder and the resource URI. Every
                    // resource lookup, binding and name registration below goes through it.
                    var context = new XamlIlContext.Context<ResourceDictionary>(serviceProvider, new object[] {
                                RootServiceHolder.Singleton
                    }, "avares://RangeSlider.Avalonia/Themes/Fluent/Controls/RangeSlider.xaml");
                    // When a root object provider exists, its root is cast directly to
                    // ResourceDictionary, and this cast throws if the root has any other type.
                    // With no provider, RootObject is simply left unset.
                    if (serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootObjectProvider)
                    {
                        context.RootObject = (ResourceDictionary)rootObjectProvider.RootObject;
                    }

                    // Binds a property of the target to a property of the templated parent.
                    // Default mode leaves the direction to the property's metadata; only the
                    // track's two selected values pass TwoWay.
                    void BindTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source, BindingMode mode = BindingMode.Default)
                    {
                        var templateBinding = new TemplateBinding(source) { Mode = mode };
                        AvaloniaObjectExtensions.Bind(target, property, templateBinding.ProvideValue(), null);
                    }

                    void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
                    {
                        var resource = new DynamicResourceExtension(key);
                        // The target property is set just before ProvideValue so the extension
                        // knows what it is resolving for. It is cleared right after so a later
                        // lookup never sees a stale target. ProvideTheme and the thumb's text
                        // binding repeat this pattern.
                        context.ProvideTargetProperty = property;
                        var binding = resource.ProvideValue(context);
                        context.ProvideTargetProperty = null;
                        AvaloniaObjectExtensions.Bind(target, property, binding, null);
                    }

                    // The theme is resolved once as a static resource while the tree is built.
                    // Values from BindResource, by contrast, stay live and follow later resource
                    // changes.
                    object ProvideTheme(string key)
                    {
                        var resource = new StaticResourceExtension(key);
                        context.ProvideTargetProperty = StyledElement.ThemeProperty;
                        var theme = resource.ProvideValue(context);
                        context.ProvideTargetProperty = null;
                        return theme;
                    }

                    // Both tick bars get the same five bindings, so their ticks span the same
                    // Minimum..Maximum range and frequency as the track. Ticks, frequency and
                    // orientation come from the slider; Minimum and Maximum come from the range
                    // base.
                    void BindTickSettings(TickBar tickBar)
                    {
                        BindTemplate(tickBar, TickBar.TicksProperty, RangeSliderControl.TicksProperty);
                        BindTemplate(tickBar, TickBar.TickFrequencyProperty, RangeSliderControl.TickFrequencyProperty);
                        BindTemplate(tickBar, TickBar.OrientationProperty, RangeSliderControl.OrientationProperty);
                        BindTemplate(tickBar, TickBar.MinimumProperty, RangeSliderBase.MinimumProperty);
                        BindTemplate(tickBar, TickBar.MaximumProperty, RangeSliderBase.MaximumProperty);
                    }

                    // The button is placed into the track's slot before it is pushed as a parent,
                    // so ownership is settled before its properties are set. Its background
                    // follows whichever slider property is passed in: the background button uses
                    // Background and the foreground button uses Foreground. Focusable is false at
                    // Template priority, so neither button takes keyboard focus.
                    void AddRepeatButton(RangeTrack owner, StyledProperty<RepeatButton> slot, string name, AvaloniaProperty backgroundSource)
                    {
                        var button = new RepeatButton();
                        ((ISupportInitialize)button).BeginInit();
                        owner.SetValue(slot, button, BindingPriority.Template);
                        context.PushParent(button);
                        button.Name = name;
                        context.AvaloniaNameScope.Register(name, button);
                        DynamicSetters.SetTheme(button, BindingPriority.Template, ProvideTheme("FluentRangeSliderHorizontalRepeatButton"));
                        BindTemplate(button, TemplatedControl.BackgroundProperty, backgroundSource);
                        button.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                        context.PopParent();
                        ((ISupportInitialize)button).EndInit();
                    }

                    // Builds one thumb and places it in the given track slot. Its DataContext is
                    // bound to the matching selected value, and it gets the given style class so
                    // the lower and upper thumbs can be styled apart. It also gets an attached
                    // flyout that shows the value. The text path begins with #PART_Track, so it
                    // resolves against the element registered under that name; the track is
                    // registered before either thumb is added.
                    void AddThumb(RangeTrack owner, StyledProperty<Thumb> slot, string name, AvaloniaProperty selectedValueProperty, string styleClass, string valuePath)
                    {
                        var thumb = new Thumb();
                        ((ISupportInitialize)thumb).BeginInit();
                        owner.SetValue(slot, thumb, BindingPriority.Template);
                        context.PushParent(thumb);
                        thumb.Name = name;
                        context.AvaloniaNameScope.Register(name, thumb);
                        BindResource(thumb, Layoutable.WidthProperty, "SliderHorizontalThumbWidth");
                        BindResource(thumb, Layoutable.HeightProperty, "SliderHorizontalThumbHeight");
                        // Margin, padding and border thickness are forced to zero at Template
                        // priority, so the thumb's size comes only from the width and height
                        // resources.
                        thumb.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
                        thumb.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
                        BindResource(thumb, TemplatedControl.BackgroundProperty, "SliderThumbBackground");
                        thumb.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
                        DynamicSetters.SetTheme(thumb, BindingPriority.Template, ProvideTheme("FluentRangeSliderThumbTheme"));
                        DynamicSetters.SetDataContext(thumb, BindingPriority.Template, new TemplateBinding(selectedValueProperty).ProvideValue());
                        thumb.Classes.Add(styleClass);

                        // The flyout opens above the thumb and closes when the pointer moves away.
                        // Its presenter gets the ThumbFlyout class for styling.
                        var flyout = new Flyout();
                        context.PushParent(flyout);
                        flyout.FlyoutPresenterClasses.Add("ThumbFlyout");
                        flyout.SetValue(PopupFlyoutBase.PlacementProperty, global::Avalonia.Controls.PlacementMode.Top, BindingPriority.Template);
                        flyout.SetValue(PopupFlyoutBase.ShowModeProperty, global::Avalonia.Controls.FlyoutShowMode.TransientWithDismissOnPointerMoveAway, BindingPriority.Template);

                        var valueText = new TextBlock();
                        ((ISupportInitialize)valueText).BeginInit();
                        // The TextBlock becomes the flyout's content before it is pushed, which
                        // mirrors the attach-then-push order used for every other element.
                        flyout.Content = valueText;
                        context.PushParent(valueText);
                        var valueBinding = new ReflectionBindingExtension(valuePath);
                        // With the "0" custom format the value shows with no decimals. For
                        // example, 42.6 shows as "43" and 42.4 as "42".
                        valueBinding.StringFormat = "{0:0}";
                        context.ProvideTargetProperty = TextBlock.TextProperty;
                        IBinding providedBinding = valueBinding.ProvideValue(context);
                        context.ProvideTargetProperty = null;
                        AvaloniaObjectExtensions.Bind(valueText, TextBlock.TextProperty, providedBinding, null);
                        valueText.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                        valueText.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                        context.PopParent();
                        ((ISupportInitialize)valueText).EndInit();

                        // Pops the flyout, attaches it to the thumb, and then pops the thumb. Pops
                        // run in reverse of the pushes (thumb, flyout, text), so the parent stack
                        // is the track again once the helper returns.
                        context.PopParent();
                        thumb.SetValue(FlyoutBase.AttachedFlyoutProperty, flyout, BindingPriority.Template);
                        context.PopParent();
                        ((ISupportInitialize)thumb).EndInit();
                    }

                    // IntermediateRoot is set before any child is built, so lookups made during
                    // construction can reach the top of the tree.
                    var validationErrors = new DataValidationErrors();
                    context.IntermediateRoot = validationErrors;
                    ((ISupportInitialize)validationErrors).BeginInit();
                    context.PushParent(validationErrors);

                    var border = new Border();
                    ((ISupportInitialize)border).BeginInit();
                    validationErrors.Content = border;
                    context.PushParent(border);
                    // The border takes its brush, thickness and corner radius from the templated
                    // control, so setting these on the slider styles the outer frame.
                    BindTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                    BindTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                    BindTemplate(border, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);

                    var sliderContainer = new Grid();
                    ((ISupportInitialize)sliderContainer).BeginInit();
                    border.Child = sliderContainer;
                    context.PushParent(sliderContainer);
                    sliderContainer.Name = "SliderContainer";
                    context.AvaloniaNameScope.Register("SliderContainer", sliderContainer);
                    // The slider's Padding becomes the container's Margin, which insets all the
                    // content inside the border.
                    BindTemplate(sliderContainer, Layoutable.MarginProperty, TemplatedControl.PaddingProperty);
                    BindResource(sliderContainer, Panel.BackgroundProperty, "SliderContainerBackground");

                    // This style is scoped to the container and applies to every TickBar below it,
                    // which here means both tick bars. Each one's ReservedSpace is bound to
                    // TemplateSettings.ThumbBoundsRect on the nearest RangeSlider ancestor, found
                    // through a FindAncestor relative source. The binding is pushed while its
                    // relative source is provided, so that source is built with the binding as its
                    // parent.
                    var tickBarStyle = new Style();
                    context.PushParent(tickBarStyle);
                    tickBarStyle.Selector = Selectors.OfType(null, typeof(TickBar));
                    var reservedSpaceSetter = new Setter();
                    context.PushParent(reservedSpaceSetter);
                    reservedSpaceSetter.Property = TickBar.ReservedSpaceProperty;
                    var thumbBoundsBinding = new ReflectionBindingExtension();
                    context.PushParent(thumbBoundsBinding);
                    thumbBoundsBinding.Path = "TemplateSettings.ThumbBoundsRect";
                    var ancestorSource = new RelativeSourceExtension();
                    ancestorSource.Mode = RelativeSourceMode.FindAncestor;
                    ancestorSource.AncestorType = typeof(RangeSliderControl);
                    thumbBoundsBinding.RelativeSource = ancestorSource.ProvideValue(context);
                    context.PopParent();
                    reservedSpaceSetter.Value = thumbBoundsBinding.ProvideValue(context);
                    context.PopParent();
                    tickBarStyle.Add(reservedSpaceSetter);
                    context.PopParent();
                    sliderContainer.Styles.Add(tickBarStyle);

                    // The inner grid's minimum height comes from a resource, so the track row
                    // keeps at least that height even when the tick bars are hidden.
                    var horizontalTemplate = new Grid();
                    ((ISupportInitialize)horizontalTemplate).BeginInit();
                    sliderContainer.Children.Add(horizontalTemplate);
                    context.PushParent(horizontalTemplate);
                    horizontalTemplate.Name = "HorizontalTemplate";
                    context.AvaloniaNameScope.Register("HorizontalTemplate", horizontalTemplate);
                    BindResource(horizontalTemplate, Layoutable.MinHeightProperty, "SliderHorizontalHeight");

                    // Two auto columns are followed by one star column. Every child below spans
                    // all three, so for these children the column split does not change their
                    // width.
                    var columns = new ColumnDefinitions();
                    columns.Capacity = 3;
                    columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                    columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
                    columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                    horizontalTemplate.ColumnDefinitions = columns;

                    // The three rows are a pre-content margin from a resource, an auto-height
                    // track row, and a post-content margin from a resource. The top tick bar sets
                    // no row, so it sits in row 0; the track is in row 1 and the bottom tick bar
                    // in row 2.
                    var preContentRow = new RowDefinition();
                    context.PushParent(preContentRow);
                    BindResource(preContentRow, RowDefinition.HeightProperty, "SliderPreContentMargin");
                    context.PopParent();
                    horizontalTemplate.RowDefinitions.Add(preContentRow);
                    var trackRow = new RowDefinition();
                    trackRow.SetValue(RowDefinition.HeightProperty, new GridLength(0, GridUnitType.Auto), BindingPriority.Template);
                    horizontalTemplate.RowDefinitions.Add(trackRow);
                    var postContentRow = new RowDefinition();
                    context.PushParent(postContentRow);
                    BindResource(postContentRow, RowDefinition.HeightProperty, "SliderPostContentMargin");
                    context.PopParent();
                    horizontalTemplate.RowDefinitions.Add(postContentRow);

                    // The top tick bar is bottom-aligned in row 0 with a 4-unit gap below it,
                    // which keeps it against the track.
                    var topTickBar = new TickBar();
                    ((ISupportInitialize)topTickBar).BeginInit();
                    horizontalTemplate.Children.Add(topTickBar);
                    context.PushParent(topTickBar);
                    topTickBar.Name = "TopTickBar";
                    context.AvaloniaNameScope.Register("TopTickBar", topTickBar);
                    topTickBar.SetValue(Grid.ColumnSpanProperty, 3, BindingPriority.Template);
                    BindTickSettings(topTickBar);
                    BindResource(topTickBar, Layoutable.HeightProperty, "SliderOutsideTickBarThemeHeight");
                    topTickBar.SetValue(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4), BindingPriority.Template);
                    topTickBar.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Bottom, BindingPriority.Template);
                    topTickBar.SetValue(TickBar.PlacementProperty, TickBarPlacement.Top, BindingPriority.Template);
                    // The tick bar starts hidden at Template priority and stays hidden unless a
                    // higher-priority value makes it visible. The bottom tick bar follows the same
                    // rule.
                    topTickBar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
                    BindResource(topTickBar, TickBar.FillProperty, "SliderTickBarFill");
                    context.PopParent();
                    ((ISupportInitialize)topTickBar).EndInit();

                    // The bottom tick bar mirrors the top one: it sits in row 2, is top-aligned
                    // with a 4-unit gap above, and is placed at the bottom.
                    var bottomTickBar = new TickBar();
                    ((ISupportInitialize)bottomTickBar).BeginInit();
                    horizontalTemplate.Children.Add(bottomTickBar);
                    context.PushParent(bottomTickBar);
                    bottomTickBar.Name = "BottomTickBar";
                    context.AvaloniaNameScope.Register("BottomTickBar", bottomTickBar);
                    bottomTickBar.SetValue(Grid.RowProperty, 2, BindingPriority.Template);
                    bottomTickBar.SetValue(Grid.ColumnSpanProperty, 3, BindingPriority.Template);
                    BindTickSettings(bottomTickBar);
                    BindResource(bottomTickBar, Layoutable.HeightProperty, "SliderOutsideTickBarThemeHeight");
                    bottomTickBar.SetValue(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0), BindingPriority.Template);
                    bottomTickBar.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                    bottomTickBar.SetValue(TickBar.PlacementProperty, TickBarPlacement.Bottom, BindingPriority.Template);
                    bottomTickBar.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
                    BindResource(bottomTickBar, TickBar.FillProperty, "SliderTickBarFill");
                    context.PopParent();
                    ((ISupportInitialize)bottomTickBar).EndInit();

                    // The track sits in row 1 and spans all columns. Minimum, Maximum, direction
                    // and thumb overlap come from the slider through default-mode bindings.
                    // Orientation is fixed to Horizontal here instead of being bound.
                    var track = new RangeTrack();
                    ((ISupportInitialize)track).BeginInit();
                    horizontalTemplate.Children.Add(track);
                    context.PushParent(track);
                    track.Name = "PART_Track";
                    context.AvaloniaNameScope.Register("PART_Track", track);
                    track.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
                    track.SetValue(Grid.ColumnSpanProperty, 3, BindingPriority.Template);
                    BindTemplate(track, RangeTrack.MinimumProperty, RangeSliderBase.MinimumProperty);
                    BindTemplate(track, RangeTrack.MaximumProperty, RangeSliderBase.MaximumProperty);
                    // The lower and upper selected values are two-way, so when the track changes
                    // them, the new values are written back to the slider as well as read from it.
                    BindTemplate(track, RangeTrack.LowerSelectedValueProperty, RangeSliderBase.LowerSelectedValueProperty, BindingMode.TwoWay);
                    BindTemplate(track, RangeTrack.UpperSelectedValueProperty, RangeSliderBase.UpperSelectedValueProperty, BindingMode.TwoWay);
                    BindTemplate(track, RangeTrack.IsDirectionReversedProperty, RangeSliderControl.IsDirectionReversedProperty);
                    track.SetValue(RangeTrack.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                    BindTemplate(track, RangeTrack.IsThumbOverlapProperty, RangeSliderControl.IsThumbOverlapProperty);

                    // Each helper pushes and pops its own element, so the track is the current
                    // parent again before the next call. The two thumbs differ only in their slot,
                    // name, value property, style class and text path.
                    AddRepeatButton(track, RangeTrack.BackgroundButtonProperty, "PART_BackgroundButton", TemplatedControl.BackgroundProperty);
                    AddRepeatButton(track, RangeTrack.ForegroundButtonProperty, "PART_ForegroundButton", TemplatedControl.ForegroundProperty);
                    AddThumb(track, RangeTrack.LowerThumbProperty, "PART_LowerThumb", RangeSliderBase.LowerSelectedValueProperty, "LowerThumbStyle", "#PART_Track.LowerSelectedValue");
                    AddThumb(track, RangeTrack.UpperThumbProperty, "PART_UpperThumb", RangeSliderBase.UpperSelectedValueProperty, "UpperThumbStyle", "#PART_Track.UpperSelectedValue");

                    // The closing pops run in reverse order of creation: track, inner grid,
                    // container, border, and then the root. Each EndInit follows its element's
                    // pop, which matches the BeginInit order above.
                    context.PopParent();
                    ((ISupportInitialize)track).EndInit();
                    context.PopParent();
                    ((ISupportInitialize)horizontalTemplate).EndInit();
                    context.PopParent();
                    ((ISupportInitialize)sliderContainer).EndInit();
                    context.PopParent();
                    ((ISupportInitialize)border).EndInit();
                    context.PopParent();
                    ((ISupportInitialize)validationErrors).EndInit();
                    // The DataValidationErrors wrapper is the root returned to the caller, and
                    // every other element is nested inside its content.
                    return validationErrors;
                }
            }
        }
    }
}
