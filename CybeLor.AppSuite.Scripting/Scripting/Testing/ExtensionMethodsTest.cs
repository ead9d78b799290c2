/*
 * Checks that scripts can call extension methods. The C# source posts an empty lambda through a
 * Post extension on the application's main-thread synchronization context, and it logs through the
 * LogDebug extension on the context logger. Setup, creation and running follow the same pattern as
 * the other script tests, using IContext options and a new MockContext per run.
 */
using NUnit.Framework;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Test case for extension methods for scripts.
/// </summary>
class ExtensionMethodsTest : BaseScriptTest
{
	// Fields.
	ScriptOptions options;


	// Constructor.
	public ExtensionMethodsTest(IAppSuiteApplication app) : base(app, "Extension Methods")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// Python has no extension-method syntax, so it calls SynchronizationContextExtensions.Post
		// as a static method and wraps the callback in System.Action. The JavaScript source only
		// logs.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				using CybeLor.Threading;

				App.MainThreadSynchronizationContext.Post(() => { });
				Context.Logger.LogDebug("Test log");
				""",
			ScriptLanguage.JavaScript => """
				context.logger.logDebug("Test log");
				""",
			ScriptLanguage.Python => """
				def main_thread_callback():
				    pass

				from CybeLor.Threading import SynchronizationContextExtensions
				import System

				SynchronizationContextExtensions.Post(app.MainThreadSynchronizationContext, System.Action(main_thread_callback))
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
	}


	// Setup.
	protected override async Task OnSetupAsync()
	{
		await base.OnSetupAsync();
		// No namespaces or types are imported, so the C# source brings in the Post extension with
		// its own using directive.
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IContext),
		};
	}
}
