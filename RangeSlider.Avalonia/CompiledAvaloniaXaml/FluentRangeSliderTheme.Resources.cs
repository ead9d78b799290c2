using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using RangeSliderControl = RangeSlider.Avalonia.Controls.RangeSlider;

namespace CompiledAvaloniaXaml;

public partial class FluentRangeSliderTheme
{
    /// <summary>
    /// Builds the resource dictionary of the theme: the RangeSlider control theme, the thumb theme and
    /// the two track button themes.
    /// </summary>
    internal static ResourceDictionary Build()
    {
        var dictionary = new ResourceDictionary();
        // The dictionary stays on the parent stack, so the templates built later find the themes
        // which they take by static resource.
        var context = new XamlIlContext.Context<ResourceDictionary>(null, new object[] {
            RootServiceHolder.Singleton
        }, "avares://RangeSlider.Avalonia/Themes/Fluent/Controls/RangeSlider.xaml");
        context.RootObject = dictionary;
        context.PushParent(dictionary);
        dictionary.Add(typeof(RangeSliderControl), ThemeScope.Build(context));
        dictionary.Add("FluentRangeSliderThumbTheme", ThumbThemeBuilder.Build(context));
        dictionary.Add("FluentRangeSliderHorizontalRepeatButton", RepeatButtonTheme(Orientation.Horizontal));
        dictionary.Add("FluentRangeSliderVerticalRepeatButton", RepeatButtonTheme(Orientation.Vertical));
        return dictionary;
    }

    internal static object BuildHorizontalTemplate(IServiceProvider serviceProvider) => ThemeScope.BuildHorizontalTemplate(serviceProvider);

    internal static object BuildVerticalTemplate(IServiceProvider serviceProvider) => ThemeScope.BuildVerticalTemplate(serviceProvider);

    // A track button: a transparent area which takes the clicks, with the thin track line of the
    // button's Background across its middle.
    private static ControlTheme RepeatButtonTheme(Orientation orientation)
    {
        var theme = new ControlTheme(typeof(RepeatButton));
        theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((_, _) =>
        {
            var line = new Border();
            line.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
            line.Bind(orientation == Orientation.Horizontal ? Layoutable.HeightProperty : Layoutable.WidthProperty,
                new DynamicResourceExtension("SliderTrackThemeHeight"));
            line.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("ControlCornerRadius"));
            return new Panel { Background = Brushes.Transparent, Children = { line } };
        })));
        return theme;
    }

    private partial class ThemeScope
    {
        internal static object BuildHorizontalTemplate(IServiceProvider serviceProvider) => HorizontalTrackTemplate.Build(serviceProvider);

        internal static object BuildVerticalTemplate(IServiceProvider serviceProvider) => VerticalTrackTemplate.Build(serviceProvider);
    }
}
