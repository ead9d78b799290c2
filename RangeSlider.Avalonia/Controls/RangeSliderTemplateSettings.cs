using Avalonia;

namespace RangeSlider.Avalonia.Controls;

/// <summary>
/// Values which <see cref="RangeSlider"/> computes for its template.
/// </summary>
public class RangeSliderTemplateSettings : AvaloniaObject
{
    public static readonly DirectProperty<RangeSliderTemplateSettings, Rect> ThumbBoundsRectProperty =
        AvaloniaProperty.RegisterDirect<RangeSliderTemplateSettings, Rect>(nameof(ThumbBoundsRect), o => o.ThumbBoundsRect);

    private Rect thumbBoundsRect;

    /// <summary>
    /// The room the thumbs take, which the tick bars keep free.
    /// </summary>
    public Rect ThumbBoundsRect
    {
        get => thumbBoundsRect;
        internal set => SetAndRaise(ThumbBoundsRectProperty, ref thumbBoundsRect, value);
    }
}
