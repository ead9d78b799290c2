/*
 * Checks that namespaces listed in ScriptOptions.ImportedNamespaces are usable in a script without
 * an import in the source. Setup adds System.Diagnostics. Each source combines two path parts with
 * Path.Combine and writes a line with Debug.WriteLine. Scripts are created with these options and
 * run against a new MockContext.
 */
using CybeLor.AppSuite.Scripting;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

class ImportNamespacesTest : BaseScriptTest
{
	// Fields.
	ScriptOptions options;


	// Constructor.
	public ImportNamespacesTest(IAppSuiteApplication app) : base(app, "Import CLR Namespaces")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// The C# source imports System.IO itself but names Debug unqualified, so it compiles only
		// because setup imports System.Diagnostics. The Python source imports both types
		// explicitly.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				using System.IO;

				var path = Path.Combine("Path1", "Path2");
				Debug.WriteLine("Test");
				""",
			ScriptLanguage.JavaScript => """
				var systemIO = importNamespace("System.IO");

				var path = systemIO.Path.combine("Path1", "Path2");
				sysDiagnostics.Debug.writeLine("Test");
				""",
			ScriptLanguage.Python => """
				from System.Diagnostics import Debug
				from System.IO import Path

				path = Path.Combine("Path1", "Path2")
				Debug.WriteLine("Test")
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
		// Namespaces added to this set are available to every script created with these options.
		// The context type stays IContext, as in the other tests.
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IContext),
			ImportedNamespaces = new HashSet<string>
			{
				"System.Diagnostics",
			},
		};
	}
}
