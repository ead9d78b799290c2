using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Manager of scripts.
/// </summary>
public interface IScriptManager : INotifyPropertyChanged
{
	/// <summary>
	/// Create script.
	/// </summary>
	/// <param name="language">Language.</param>
	/// <param name="source">Source code.</param>
	/// <param name="options">Options of script.</param>
	/// <returns>Created script, or an empty script if <paramref name="source"/> is empty.</returns>
	IScript CreateScript(ScriptLanguage language, string? source, ScriptOptions options);


	/// <summary>
	/// Create logger whose logs are shown in the script log window.
	/// </summary>
	/// <param name="name">Name of logger.</param>
	/// <returns>Logger.</returns>
	Microsoft.Extensions.Logging.ILogger CreateScriptLogger(string name);


	/// <summary>
	/// Create script from a file template.
	/// </summary>
	/// <param name="language">Language.</param>
	/// <param name="source">Source code.</param>
	/// <param name="options">Options of script.</param>
	/// <returns>Created script.</returns>
	IScript CreateTemplateScript(ScriptLanguage language, string source, ScriptOptions options);


	/// <summary>
	/// Initialize the manager.
	/// </summary>
	/// <returns>Task of initialization.</returns>
	Task InitializeAsync();


	/// <summary>
	/// Load script from JSON object written by <see cref="SaveScript"/>.
	/// </summary>
	/// <param name="json">JSON element.</param>
	/// <param name="options">Options of script.</param>
	/// <returns>Loaded script.</returns>
	IScript LoadScript(JsonElement json, ScriptOptions options);


	/// <summary>
	/// Open reader of script logs.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of opening reader.</returns>
	Task<TextReader> OpenLogReaderAsync(CancellationToken cancellationToken);


	/// <summary>
	/// Open the script log window, or bring it to the front.
	/// </summary>
	void OpenLogWindow();


	/// <summary>
	/// Get number of scripts running now.
	/// </summary>
	int RunningScriptCount { get; }


	/// <summary>
	/// Save script as JSON object.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="writer">JSON writer.</param>
	void SaveScript(IScript script, Utf8JsonWriter writer);


	/// <summary>
	/// Get loading of running scripts, from 0 to 1.
	/// </summary>
	double ScriptRunningLoading { get; }


	/// <summary>
	/// Wait for completion of IO tasks queued before.
	/// </summary>
	/// <returns>Task of waiting.</returns>
	Task WaitForIOTaskCompletion();
}


/// <summary>
/// Entry of script service.
/// </summary>
public static class ScriptManager
{
	/// <summary>
	/// Get default <see cref="IScriptManager"/>, which the proprietary application creates when it is first asked for.
	/// </summary>
	public static IScriptManager Default =>
		(IScriptManager?)ScriptManagerImpl.Instance
		?? (IAppSuiteApplication.CurrentOrNull as ProprietaryAppSuiteApplication)?.ScriptManager
		?? throw new InvalidOperationException("Script service is only available in proprietary application.");
}


/// <summary>
/// Extensions for <see cref="IScriptManager"/>.
/// </summary>
public static class ScriptManagerExtensions
{
	/// <summary>
	/// Create empty script.
	/// </summary>
	/// <param name="scriptManager"><see cref="IScriptManager"/>.</param>
	/// <param name="language">Language.</param>
	/// <returns>Empty script.</returns>
	public static IScript CreateEmptyScript(this IScriptManager scriptManager, ScriptLanguage language) =>
		new EmptyScript(language);
}
