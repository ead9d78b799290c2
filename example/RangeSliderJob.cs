using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using RangeSlider.Avalonia.Themes.Fluent;

namespace CybeLor.Example;

/// <summary>
/// Job "rangeslider": shows a horizontal and a vertical RangeSlider with ticks in the main window.
/// </summary>
static class RangeSliderJob
{
	/// <summary>
	/// Run the job.
	/// </summary>
	/// <param name="mainWindow">Main window.</param>
	public static void Run(MainWindow mainWindow)
	{
		// The theme is added before the sliders, so they find it when they join the window.
		mainWindow.Styles.Add(new RangeSliderTheme());
		var horizontal = CreateSlider(Orientation.Horizontal, 20, 70);
		var vertical = CreateSlider(Orientation.Vertical, 30, 90);
		mainWindow.Content = new StackPanel
		{
			Margin = new Thickness(20),
			Spacing = 20,
			Children =
			{
				horizontal,
				CreateValueText(horizontal),
				vertical,
				CreateValueText(vertical),
			},
		};
	}


	// Create slider.
	static RangeSlider.Avalonia.Controls.RangeSlider CreateSlider(Orientation orientation, double lower, double upper) => new()
	{
		HorizontalAlignment = HorizontalAlignment.Left,
		LowerSelectedValue = lower,
		Orientation = orientation,
		TickFrequency = 10,
		TickPlacement = TickPlacement.Outside,
		UpperSelectedValue = upper,
		[orientation == Orientation.Horizontal ? Layoutable.WidthProperty : Layoutable.HeightProperty] = 300,
	};


	// Create text which shows values of slider.
	static TextBlock CreateValueText(RangeSlider.Avalonia.Controls.RangeSlider slider) => new()
	{
		[!TextBlock.TextProperty] = new MultiBinding
		{
			Bindings =
			{
				new Binding(nameof(slider.LowerSelectedValue)) { Source = slider },
				new Binding(nameof(slider.UpperSelectedValue)) { Source = slider },
			},
			StringFormat = "{0:0} - {1:0}",
		},
	};
}
