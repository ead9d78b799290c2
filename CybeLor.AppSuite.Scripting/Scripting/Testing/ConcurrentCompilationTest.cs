using NUnit.Framework;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Test case checking that scripts with the same source compile at the same time.
/// </summary>
class ConcurrentCompilationTest : BaseScriptTest
{
	// Constants.
	const int ScriptCount = 8;


	// Fields.
	ScriptOptions options;


	// Constructor.
	public ConcurrentCompilationTest(IAppSuiteApplication app) : base(app, "Concurrent Compilation")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				Context.Logger.LogDebug("Test log");
				""",
			ScriptLanguage.JavaScript => """
				context.logger.logDebug("Test log");
				""",
			ScriptLanguage.Python => """
				log_debug("Test log")
				""",
			_ => throw new NotImplementedException($"Unsupported language: {language}."),
		};
		return ScriptManager.Default.CreateScript(language, source, this.options);
	}


	// Run script.
	protected override async Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken)
	{
		// Each script compiles by itself, so all of them compile at the same time.
		var scripts = new IScript[ScriptCount];
		scripts[0] = script;
		for (var i = 1; i < ScriptCount; ++i)
			scripts[i] = ScriptManager.Default.CreateScript(script.Language, script.Source, this.options);
		try
		{
			var results = await Task.WhenAll(scripts.Select(it => it.CompileAsync(cancellationToken)));
			Assert.That(results.All(it => it), "Compilation failed.");
		}
		finally
		{
			for (var i = 1; i < ScriptCount; ++i)
				scripts[i].Dispose();
		}
	}


	// Setup.
	protected override async Task OnSetupAsync()
	{
		await base.OnSetupAsync();
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IContext),
		};
	}
}
