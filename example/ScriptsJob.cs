using CybeLor.AppSuite;
using CybeLor.AppSuite.Scripting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace CybeLor.Example;

/// <summary>
/// Job "scripts": runs a Python script which logs a line and opens the script log window.
/// </summary>
static class ScriptsJob
{
	/// <summary>
	/// Run the job.
	/// </summary>
	/// <param name="app">Application.</param>
	public static async void Run(IAppSuiteApplication app)
	{
		// The script service is created when it is first asked for. Without the genuine native
		// library its integrity check ends the process here.
		var scriptManager = ScriptManager.Default;
		app.Settings.SetValue(SettingKeys.EnableRunningScript, true);
		using var script = scriptManager.CreateScript(ScriptLanguage.Python, "log_info('Hello from the scripts job')", default);
		scriptManager.OpenLogWindow();
		try
		{
			await script.RunAsync(new Context(scriptManager.CreateScriptLogger("Scripts job")));
			Console.WriteLine("Script completed.");
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Script failed: {ex.Message}");
			Environment.ExitCode = 1;
		}
	}


	// Context which the script runs with.
	class Context(ILogger logger) : IContext
	{
		public IDictionary<string, object> Data { get; } = new Dictionary<string, object>();
		public string? GetString(string key) => null;
		public string? GetString(string key, string? defaultValue) => defaultValue;
		public ILogger Logger => logger;
		public void PrepareStrings(Action<IDictionary<string, string>> preparation)
		{ }
		public void PrepareStrings(string? cultureName, Action<IDictionary<string, string>> preparation)
		{ }
	}
}
