using System;
using CompiledAvaloniaXaml;

namespace RangeSlider.Avalonia.Themes.Fluent;

/// <summary>
/// Fluent theme of the range slider; add it to the styles after FluentTheme.
/// </summary>
public partial class RangeSliderTheme
{
    public RangeSliderTheme() => Resources.MergedDictionaries.Add(FluentRangeSliderTheme.Build());

    private partial class ThemeBuilder
    {
        // The template builders under the names which this copy of the theme builder uses.
        private static class HorizontalTickTemplateBuilder
        {
            public static object Build(IServiceProvider serviceProvider) => FluentRangeSliderTheme.BuildHorizontalTemplate(serviceProvider);
        }

        private static class VerticalTickTemplateBuilder
        {
            public static object Build(IServiceProvider serviceProvider) => FluentRangeSliderTheme.BuildVerticalTemplate(serviceProvider);
        }
    }
}
