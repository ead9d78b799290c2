using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CybeLor.AppSuite;
using System;

namespace CybeLor.Example;

/// <summary>
/// Application of the example, which opens what the job given on the command line needs.
/// </summary>
public class ExampleApplication : ProprietaryAppSuiteApplication
{
	/// <summary>
	/// Build the Avalonia application.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<ExampleApplication>().UsePlatformDetect();


	/// <summary>
	/// Entry of the example.
	/// </summary>
	/// <param name="args">Job and its arguments.</param>
	/// <returns>Exit code.</returns>
	[STAThread]
	public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);


	/// <inheritdoc/>
	public override void OnFrameworkInitializationCompleted()
	{
		base.OnFrameworkInitializationCompleted();
		if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
		{
			var mainWindow = new MainWindow();
			desktopLifetime.MainWindow = mainWindow;
			var args = desktopLifetime.Args ?? [];
			if (args.Length > 0)
				mainWindow.Opened += (_, _) => this.RunJob(mainWindow, args[0], args[1..]);
		}
	}


	// Run the job.
	void RunJob(MainWindow mainWindow, string job, string[] args)
	{
		switch (job)
		{
			case "usage":
				UsageJob.Run(mainWindow, args);
				break;
			case "activate":
				ActivateJob.Run(mainWindow);
				break;
			case "scripts":
				ScriptsJob.Run(this);
				break;
			case "rangeslider":
				RangeSliderJob.Run(mainWindow);
				break;
			default:
				// Shutting down is posted, since the main window is still being shown.
				Console.Error.WriteLine($"Unknown job '{job}'.");
				Dispatcher.UIThread.Post(() => (this.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown(1));
				break;
		}
	}
}
