using CybeLor.AppSuite.Testing;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Base of test cases which create and run a script in every language.
/// </summary>
abstract class BaseScriptTest : TestCase
{
	// Fields.
	bool isScriptRunningEnabled;


	// Constructor.
	protected BaseScriptTest(IAppSuiteApplication app, string name) : base(app, name)
	{ }


	/// <summary>
	/// Create script of given language.
	/// </summary>
	/// <param name="language">Language.</param>
	/// <returns>Script.</returns>
	protected abstract IScript OnCreateScript(ScriptLanguage language);


	// Run test.
	protected override async Task OnRunAsync(CancellationToken cancellationToken)
	{
		foreach (var language in Enum.GetValues<ScriptLanguage>())
		{
			using var script = this.OnCreateScript(language);
			await this.OnRunScriptAsync(script, cancellationToken);
		}
	}


	/// <summary>
	/// Run script and check its result.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of running.</returns>
	protected abstract Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken);


	// Setup. Scripts run only while running is enabled, so it is enabled during the test.
	protected override Task OnSetupAsync()
	{
		this.isScriptRunningEnabled = this.Application.Settings.GetValueOrDefault(SettingKeys.EnableRunningScript);
		this.Application.Settings.SetValue(SettingKeys.EnableRunningScript, true);
		return base.OnSetupAsync();
	}


	// Tear down.
	protected override Task OnTearDownAsync()
	{
		this.Application.Settings.SetValue(SettingKeys.EnableRunningScript, this.isScriptRunningEnabled);
		return base.OnTearDownAsync();
	}
}
