using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RangeSlider.Avalonia.Controls.Primitives;
using RangeSlider.Avalonia.Themes.Fluent;
using System.Linq;
using Xunit;
using RangeSliderControl = RangeSlider.Avalonia.Controls.RangeSlider;

namespace CybeLor.Tests.RangeSlider;

/// <summary>
/// Tests of the range slider with the Fluent theme in a window.
/// </summary>
public class RangeSliderTests
{
	// Show the slider in a window whose styles hold the theme.
	static Window Show(RangeSliderControl slider)
	{
		// The implicit theme is looked up when the slider joins the window, so the styles come first.
		var window = new Window { Width = 300, Height = 200 };
		window.Styles.Add(new RangeSliderTheme());
		window.Content = slider;
		window.Show();
		Dispatcher.UIThread.RunJobs();
		return window;
	}


	// Find a named part of the slider's template.
	static T Part<T>(RangeSliderControl slider, string name) where T : Control =>
		slider.GetVisualDescendants().OfType<T>().Single(it => it.Name == name);


	// Centre of a control in window coordinates.
	static Point Centre(Control control, Window window) =>
		control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;


	// The template is applied with the values as set, the ticks keep room for both thumbs, dragging
	// the lower thumb moves the lower value and a click on the track moves the nearer value toward it.
	[AvaloniaFact]
	public void DragsThumbAndClicksTrack()
	{
		var slider = new RangeSliderControl { Width = 220, Minimum = 200, Maximum = 300, LowerSelectedValue = 220, UpperSelectedValue = 280, TickFrequency = 10, TickPlacement = TickPlacement.Outside };
		var window = Show(slider);
		var track = Part<RangeTrack>(slider, "PART_Track");
		var lowerThumb = Part<Thumb>(slider, "PART_LowerThumb");
		Assert.Same(lowerThumb, track.LowerThumb);
		Assert.Same(Part<Thumb>(slider, "PART_UpperThumb"), track.UpperThumb);
		Assert.Equal((220, 280), (slider.LowerSelectedValue, slider.UpperSelectedValue));
		Assert.Equal((220, 280), (track.LowerSelectedValue, track.UpperSelectedValue));
		var tickBar = Part<TickBar>(slider, "TopTickBar");
		Assert.True(tickBar.IsVisible);
		Assert.Equal(lowerThumb.Bounds.Width * 2, tickBar.ReservedSpace.Width);

		// 36 px of the 180 px that each thumb can move through is a fifth of the range.
		var start = Centre(lowerThumb, window);
		window.MouseDown(start, MouseButton.Left);
		window.MouseMove(start + new Point(20, 0));
		window.MouseMove(start + new Point(36, 0));
		Assert.Contains(":pressed", slider.Classes);
		window.MouseUp(start + new Point(36, 0), MouseButton.Left);
		Dispatcher.UIThread.RunJobs();
		Assert.Equal(240, slider.LowerSelectedValue, 6);
		Assert.DoesNotContain(":pressed", slider.Classes);

		// Right of the upper thumb: the upper value steps a tenth of the range toward the click.
		var end = track.TranslatePoint(new Point(track.Bounds.Width - 5, track.Bounds.Height / 2), window)!.Value;
		window.MouseDown(end, MouseButton.Left);
		window.MouseUp(end, MouseButton.Left);
		Dispatcher.UIThread.RunJobs();
		Assert.Equal(240, slider.LowerSelectedValue, 6);
		Assert.Equal(290, slider.UpperSelectedValue);
	}


	// Values out of range or crossing each other are kept within Minimum..Maximum and in order.
	[AvaloniaFact]
	public void KeepsValuesInRangeAndOrder()
	{
		var slider = new RangeSliderControl { Minimum = 10, Maximum = 50, LowerSelectedValue = 0, UpperSelectedValue = 80 };
		Assert.Equal((10, 50), (slider.LowerSelectedValue, slider.UpperSelectedValue));
		slider.UpperSelectedValue = 30;
		slider.LowerSelectedValue = 40;
		Assert.Equal((30, 30), (slider.LowerSelectedValue, slider.UpperSelectedValue));
		slider.Minimum = 60;
		Assert.Equal((60, 60, 60), (slider.Maximum, slider.LowerSelectedValue, slider.UpperSelectedValue));
	}


	// Switching the orientation switches the pseudo-class and the template.
	[AvaloniaFact]
	public void SwitchesTemplateWithOrientation()
	{
		var slider = new RangeSliderControl();
		Show(slider);
		Assert.Contains(":horizontal", slider.Classes);
		Assert.Single(slider.GetVisualDescendants().OfType<Grid>(), it => it.Name == "HorizontalTemplate");
		slider.Orientation = Orientation.Vertical;
		Dispatcher.UIThread.RunJobs();
		Assert.DoesNotContain(":horizontal", slider.Classes);
		Assert.Contains(":vertical", slider.Classes);
		Assert.DoesNotContain(slider.GetVisualDescendants().OfType<Grid>(), it => it.Name == "HorizontalTemplate");
		Assert.Equal(Orientation.Vertical, Part<RangeTrack>(slider, "PART_Track").Orientation);
		Assert.NotNull(Part<Grid>(slider, "VerticalTemplate"));
	}
}
