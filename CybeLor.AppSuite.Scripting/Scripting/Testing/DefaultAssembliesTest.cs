/*
 * Checks that a script can reach types from several assemblies without any imports set in the
 * options. The script may be C#, JavaScript or Python, and each source writes values from the
 * platform, theme, logging, process and thread APIs to the debug output. OnSetupAsync builds
 * options with IContext as the context type. OnCreateScript picks the source for the language and
 * creates the script with those options. OnRunScriptAsync runs the script against a new
 * MockContext and makes no assertions of its own.
 */
using CybeLor.AppSuite.Scripting;
using NUnit.Framework;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

class DefaultAssembliesTest : BaseScriptTest
{
	// Fields.
	ScriptOptions options;


	// Constructor.
	public DefaultAssembliesTest(IAppSuiteApplication app) : base(app, "Access Default Assemblies")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// Each source touches the same six targets in that language's own syntax. JavaScript binds
		// namespaces through importNamespace and uses camel-cased member names. Python pulls types
		// in with from-imports. Both C# variants share one source, and any other language value
		// throws NotImplementedException.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				// CybeLor.AppBase.Core
				System.Diagnostics.Debug.WriteLine(CybeLor.Platform.IsWindows);

				// CybeLor.AppSuite.Core
				System.Diagnostics.Debug.WriteLine(CybeLor.AppSuite.ThemeMode.System);

				// Microsoft.Extensions.Logging
				System.Diagnostics.Debug.WriteLine(typeof(Microsoft.Extensions.Logging.LoggerExtensions).Name);

				// Microsoft.Extensions.Logging.Abstraction
				System.Diagnostics.Debug.WriteLine(typeof(Microsoft.Extensions.Logging.ILogger).Name);

				// System.Diagnostics.Process
				System.Diagnostics.Debug.WriteLine(System.Diagnostics.Process.GetCurrentProcess().ProcessName);

				// System.Threading.Thread
				System.Diagnostics.Debug.WriteLine(System.Threading.Thread.CurrentThread.Name);
				""",
			ScriptLanguage.JavaScript => """
				var cs = importNamespace("CybeLor");
				var csAppSuite = importNamespace("CybeLor.AppSuite");
				var msLogging = importNamespace("Microsoft.Extensions.Logging");
				var sysDiagnostics = importNamespace("System.Diagnostics");
				var sysThreading = importNamespace("System.Threading");

				// CybeLor.AppBase.Core
				sysDiagnostics.Debug.writeLine(cs.Platform.isWindows);

				// CybeLor.AppSuite.Core
				sysDiagnostics.Debug.writeLine(csAppSuite.ThemeMode.system);

				// Microsoft.Extensions.Logging
				sysDiagnostics.Debug.writeLine(typeof msLogging.LoggerExtensions);

				// Microsoft.Extensions.Logging.Abstraction
				sysDiagnostics.Debug.writeLine(typeof msLogging.ILogger);

				// System.Diagnostics.Process
				sysDiagnostics.Debug.writeLine(sysDiagnostics.Process.getCurrentProcess().processName);

				// System.Threading.Thread
				sysDiagnostics.Debug.writeLine(sysThreading.Thread.currentThread.name);
				""",
			ScriptLanguage.Python=> """
				from CybeLor import Platform
				from CybeLor.AppSuite import ThemeMode
				from Microsoft.Extensions.Logging import LoggerFactory
				from System.Diagnostics import Debug
				from System.Diagnostics import Process
				from System.Threading import Thread

				# CybeLor.AppBase.Core
				Debug.WriteLine(Platform.IsWindows)

				# CybeLor.AppSuite.Core
				Debug.WriteLine(ThemeMode.System)

				# Microsoft.Extensions.Logging
				Debug.WriteLine(type(LoggerFactory()))

				# Microsoft.Extensions.Logging.Abstraction
				Debug.WriteLine(type(context.Logger))

				# System.Diagnostics.Process
				Debug.WriteLine(Process.GetCurrentProcess().ProcessName)

				# System.Threading.Thread
				Debug.WriteLine(Thread.CurrentThread.Name)
				""",
			_ => throw new NotImplementedException($"Unsupported language: {language}."),
		};
		// this.options stays null until OnSetupAsync has run, so creating the script relies on
		// setup having happened first.
		return ScriptManager.Default.CreateScript(language, source, this.options);
	}


	// Run script.
	protected override async Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken)
	{
		// A new MockContext is made for each run, so its Data and access flags start empty every
		// time.
		var context = new MockContext(this.Application);
		await script.RunAsync(context, cancellationToken);
	}


	// Setup.
	protected override async Task OnSetupAsync()
	{
		await base.OnSetupAsync();
		// Only ContextType is set here, so every name in the sources is fully qualified, imported
		// by the script itself or reached through the context.
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IContext),
		};
	}
}
