using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace CybeLor.Controls;

/// <summary>
/// Ring which shows that something is in progress.
/// </summary>
public class ProgressRing : Control
{
	/// <summary>
	/// Property of <see cref="IsIndeterminate"/>.
	/// </summary>
	public static readonly StyledProperty<bool> IsIndeterminateProperty = AvaloniaProperty.Register<ProgressRing, bool>(nameof(IsIndeterminate));


	// Fields.
	TimeSpan frameTime;


	static ProgressRing() => AffectsRender<ProgressRing>(IsIndeterminateProperty);


	/// <summary>
	/// Get or set whether the progress is unknown, which makes the arc spin.
	/// </summary>
	public bool IsIndeterminate
	{
		get => this.GetValue(IsIndeterminateProperty);
		set => this.SetValue(IsIndeterminateProperty, value);
	}


	/// <inheritdoc/>
	public override void Render(DrawingContext context)
	{
		// A quarter arc turning once a second; each drawing asks for the next frame while the ring
		// is indeterminate and visible, so the turning stops by itself otherwise.
		var size = Math.Min(this.Bounds.Width, this.Bounds.Height);
		if (size <= 4)
			return;
		var center = new Point(this.Bounds.Width / 2, this.Bounds.Height / 2);
		var radius = size / 2 - 2;
		var start = this.IsIndeterminate ? this.frameTime.TotalSeconds % 1 * 2 * Math.PI : 0;
		var geometry = new StreamGeometry();
		using (var geometryContext = geometry.Open())
		{
			geometryContext.BeginFigure(center + new Vector(Math.Cos(start), Math.Sin(start)) * radius, false);
			geometryContext.ArcTo(center + new Vector(Math.Cos(start + Math.PI * 1.5), Math.Sin(start + Math.PI * 1.5)) * radius, new Size(radius, radius), 0, true, SweepDirection.Clockwise);
		}
		IBrush brush = this.FindResource("SystemAccentColor") is Color color ? new SolidColorBrush(color) : Brushes.DodgerBlue;
		context.DrawGeometry(null, new Pen(brush, 3, lineCap: PenLineCap.Round), geometry);
		if (this.IsIndeterminate && this.IsEffectivelyVisible)
		{
			TopLevel.GetTopLevel(this)?.RequestAnimationFrame(time =>
			{
				this.frameTime = time;
				this.InvalidateVisual();
			});
		}
	}
}
