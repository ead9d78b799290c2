using CybeLor.Collections;
using NUnit.Framework;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Test case checking that shared instances of a script run at the same time, each with its own context.
/// </summary>
class ConcurrentExecutionTest : BaseScriptTest
{
	// Constants.
	const int ScriptCount = 8;


	// Fields.
	ScriptOptions options;


	// Constructor.
	public ConcurrentExecutionTest(IAppSuiteApplication app) : base(app, "Concurrent Execution")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// The script copies the input of its context to the output.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				Context.Data["Output"] = Context.Data["Input"];
				""",
			ScriptLanguage.JavaScript => """
				context.data["Output"] = context.data["Input"];
				""",
			ScriptLanguage.Python => """
				context.Data["Output"] = context.Data["Input"]
				""",
			_ => throw new NotImplementedException($"Unsupported language: {language}."),
		};
		return ScriptManager.Default.CreateScript(language, source, this.options);
	}


	// Run script.
	protected override async Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken)
	{
		var scripts = Enumerable.Range(0, ScriptCount).Select(_ => script.Share()).ToArray();
		var contexts = Enumerable.Range(0, ScriptCount).Select(i => new MockContext(this.Application).Also(it => it.Data["Input"] = $"Input {i}")).ToArray();
		try
		{
			await Task.WhenAll(scripts.Select((it, i) => it.RunAsync(contexts[i], cancellationToken)));
		}
		finally
		{
			foreach (var it in scripts)
				it.Dispose();
		}
		foreach (var context in contexts)
			Assert.That(context.Data.TryGetValue("Output", out string? output) && output == (string)context.Data["Input"], "Value of 'Output' is incorrect.");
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
