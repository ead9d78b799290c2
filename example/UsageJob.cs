using Avalonia.Controls.ApplicationLifetimes;
using CybeLor.AppSuite;
using CybeLor.AppSuite.UsageData;
using CybeLor.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CybeLor.Example;

/// <summary>
/// Job "usage &lt;connection string&gt; [--not-allowed]": tracks one item of each kind and flushes them to the ingestion endpoint.
/// </summary>
static class UsageJob
{
	/// <summary>
	/// Run the job.
	/// </summary>
	/// <param name="mainWindow">Main window, closed when the job completes.</param>
	/// <param name="args">Connection string, and "--not-allowed" to disallow collecting usage data.</param>
	public static async void Run(MainWindow mainWindow, string[] args)
	{
		// The job continues from the main loop, since closing the main window while it is being
		// shown stops the application lifetime before its main loop starts.
		await Task.Yield();
		try
		{
			var app = (AppSuiteApplication)mainWindow.Application;
			var connectionString = args.FirstOrDefault(it => !it.StartsWith("--")) ?? throw new ArgumentException("Connection string is needed.");
			var usageManager = new ExampleUsageManager(app, connectionString);
			await usageManager.InitializeAsync();
			app.IsPrivacyPolicyAgreed = true;
			app.Settings.SetValue(SettingKeys.IsUsageDataCollectionAllowed, !args.Contains("--not-allowed"));
			Console.WriteLine($"Usage data collection enabled: {usageManager.IsEnabled}");
			usageManager.TrackEvent("UsageJob", new Dictionary<string, string> { ["Job"] = "usage" }, null);
			usageManager.TrackException(new InvalidOperationException("Exception tracked by usage job"), UsageSeverityLevel.Error, null);
			usageManager.TrackMetric("UsageJobMetric", 42, null);
			usageManager.TrackScreenView(nameof(MainWindow), TimeSpan.FromSeconds(1), null);
			await usageManager.FlushAsync();
			Console.WriteLine("Usage data flushed");
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine(ex.Message);
			(Avalonia.Application.Current?.ApplicationLifetime as IControlledApplicationLifetime)?.Shutdown(1);
			return;
		}
		mainWindow.Close();
	}
}
