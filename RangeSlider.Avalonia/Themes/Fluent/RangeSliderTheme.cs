using CompiledAvaloniaXaml;

namespace RangeSlider.Avalonia.Themes.Fluent;

/// <summary>
/// Fluent theme of the range slider; add it to the styles after FluentTheme.
/// </summary>
public partial class RangeSliderTheme
{
    public RangeSliderTheme() => Resources.MergedDictionaries.Add(FluentRangeSliderTheme.Build());
}
