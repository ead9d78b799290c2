/*
 * Checks, for every script language, that a script can use a user interactive context: it logs,
 * prepares strings, reads a string and shows a message dialog, and the mock context records each
 * of these so the test can assert them after the run.
 */
using CybeLor.Collections;
using NUnit.Framework;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Test case checking that scripts reach the members of a user interactive context.
/// </summary>
class ContextAccessingTest : BaseScriptTest
{
	// Fields.
	ScriptOptions options;


	// Constructor.
	public ContextAccessingTest(IAppSuiteApplication app) : base(app, "Access Context")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// MockContext gives the default value of GetString, which the script stores in Data.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				Context.Logger.LogDebug("Test log");
				Context.PrepareStrings(strings => strings["Key"] = "Value");
				Context.Data["String"] = Context.GetString("Key", "Default");
				Context.ShowMessageDialog("Test", MessageDialogIcon.Information);
				""",
			ScriptLanguage.JavaScript => """
				context.logger.logDebug("Test log");
				context.prepareStrings(strings => strings["Key"] = "Value");
				context.data["String"] = context.getString("Key", "Default");
				context.showMessageDialog("Test", MessageDialogIcon.Information);
				""",
			ScriptLanguage.Python => """
				LoggerExtensions.LogDebug(context.Logger, "Test log")
				context.PrepareStrings(lambda strings: strings.Add("Key", "Value"))
				context.Data["String"] = context.GetString("Key", "Default")
				context.ShowMessageDialog("Test", MessageDialogIcon.Information)
				""",
			_ => throw new NotImplementedException($"Unsupported language: {language}."),
		};
		return ScriptManager.Default.CreateScript(language, source, this.options);
	}


	// Run script.
	protected override async Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken)
	{
		// MockUserInteractiveContext records whether Logger, PrepareStrings and ShowMessageDialog
		// were reached, and the asserts below read those flags.
		var context = new MockUserInteractiveContext(this.Application);
		// The run is awaited before any assert, so every recorded flag and the stored string are
		// final.
		await script.RunAsync(context, cancellationToken);
		Assert.That(context.IsLoggerAccessed, "Logger is not accessed.");
		Assert.That(context.IsPrepareStringsCalled, "PrepareStrings() is not called.");
		Assert.That(context.IsShowMessageDialogCalled, "ShowMessageDialog() is not called.");
		// The test expects "Default" even though the script's PrepareStrings callback assigned
		// "Value" to "Key".
		Assert.That(context.Data.TryGetValue("String", out string? str) && str == "Default", "Value of 'String' is incorrect.");
	}


	// Setup.
	protected override async Task OnSetupAsync()
	{
		await base.OnSetupAsync();
		// IUserInteractiveContext makes ScriptImports.GetTypes add MessageDialogButtons,
		// MessageDialogIcon and MessageDialogResult, so MessageDialogIcon resolves by name in the
		// C# and JavaScript sources.
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IUserInteractiveContext),
		};
	}
}
