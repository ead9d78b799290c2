/*
 * Checks, for every script language, that a script can reach the application: the script copies
 * the app's main thread synchronization context into its context's Data under "SyncContext", and
 * the test compares that value with the application's own.
 */
using NUnit.Framework;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Test case checking that scripts reach the application as app (App in C#).
/// </summary>
class ApplicationAccessingTest : BaseScriptTest
{
	// Fields.
	ScriptOptions options;


	// Constructor.
	public ApplicationAccessingTest(IAppSuiteApplication app) : base(app, "Access Application")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// The C# sources use the globals App and Context, while the JavaScript and Python sources
		// use the variables app and context, and the JavaScript source writes member names in
		// camel case.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				Context.Data["SyncContext"] = App.MainThreadSynchronizationContext;
				""",
			ScriptLanguage.JavaScript => """
				context.data["SyncContext"] = app.mainThreadSynchronizationContext;
				""",
			ScriptLanguage.Python => """
				context.Data["SyncContext"] = app.MainThreadSynchronizationContext
				""",
			_ => throw new NotImplementedException($"Unsupported language: {language}."),
		};
		return ScriptManager.Default.CreateScript(language, source, this.options);
	}


	// Run script.
	protected override async Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken)
	{
		var context = new MockContext(this.Application);
		await script.RunAsync(context, cancellationToken);
		Assert.That(context.Data.TryGetValue("SyncContext", out var syncContext), "Data with key 'SyncContext' is not found.");
		Assert.That(syncContext == this.Application.SynchronizationContext, "Script got another synchronization context.");
	}


	// Setup.
	protected override async Task OnSetupAsync()
	{
		await base.OnSetupAsync();
		// With ContextType set to IContext, GetTypes adds no message dialog types, and the C#
		// globals are ScriptGlobals<IContext>.
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IContext),
		};
	}
}
