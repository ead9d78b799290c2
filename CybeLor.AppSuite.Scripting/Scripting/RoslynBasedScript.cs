using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// <see cref="BaseScript"/> implementation of C# script based on Roslyn scripting.
/// </summary>
[Obfuscation(Exclude = false)]
class RoslynBasedScript : BaseScript
{
	// Namespaces imported by every script. Logging methods are extension methods, so their
	// namespace is imported as the Python script imports LoggerExtensions.
	static readonly string[] DefaultNamespaces = ["System", "Microsoft.Extensions.Logging"];


	// Fields.
	volatile Microsoft.CodeAnalysis.Scripting.Script<object>? script;


	// Constructor of cloning.
	RoslynBasedScript(RoslynBasedScript script) : base(script) =>
		this.script = script.script;


	/// <summary>
	/// Create new <see cref="RoslynBasedScript"/> instance.
	/// </summary>
	/// <param name="scriptManager"><see cref="ScriptManager"/>.</param>
	/// <param name="language"><see cref="ScriptLanguage.CSharpScript"/> or <see cref="ScriptLanguage.CSharpApplication"/>.</param>
	/// <param name="source">Source code.</param>
	/// <param name="isTemplate">True if <paramref name="source"/> is a file template.</param>
	/// <param name="options">Options to run script.</param>
	public RoslynBasedScript(ScriptManagerImpl scriptManager, ScriptLanguage language, string source, bool isTemplate, ScriptOptions options) : base(scriptManager, language, source, isTemplate, options)
	{ }


	// Compile source code.
	protected override IList<ICompilationResult> CompileCore(CancellationToken cancellationToken)
	{
		// Both C# languages compile as Roslyn scripts. Imported types get aliases before the
		// source, and "#line 1" keeps reported lines those of the user's source.
		var source = new StringBuilder();
		foreach (var type in ScriptImports.GetTypes(this.Options))
			source.AppendLine($"using {type.Name} = global::{type.FullName!.Replace('+', '.')};");
		source.AppendLine("#line 1");
		source.Append(this.Source);
		var contextType = this.Options.ContextType ?? typeof(IContext);
		var options = Microsoft.CodeAnalysis.Scripting.ScriptOptions.Default
			.AddReferences(ScriptImports.GetAssemblies(this.Options, this.Logger))
			.AddReferences(typeof(ScriptGlobals<>).Assembly, contextType.Assembly)
			.AddImports(DefaultNamespaces)
			.AddImports(this.Options.ImportedNamespaces ?? new HashSet<string>());
		var globalsType = typeof(ScriptGlobals<>).MakeGenericType(contextType);
		var script = CSharpScript.Create<object>(source.ToString(), options, globalsType);

		// convert diagnostics
		var results = new List<ICompilationResult>();
		foreach (var diagnostic in script.Compile(cancellationToken))
		{
			var type = diagnostic.Severity switch
			{
				DiagnosticSeverity.Error => CompilationResultType.Error,
				DiagnosticSeverity.Warning => CompilationResultType.Warning,
				DiagnosticSeverity.Info => CompilationResultType.Information,
				_ => (CompilationResultType?)null,
			};
			if (type is null)
				continue;
			// Lines are 1-based and columns 0-based, as the Python script reports them.
			var span = diagnostic.Location.GetMappedLineSpan();
			if (diagnostic.Location.IsInSource)
				results.Add(new CompilationResult(type.Value, diagnostic.GetMessage(), span.StartLinePosition.Line + 1, span.StartLinePosition.Character, span.EndLinePosition.Line + 1, span.EndLinePosition.Character));
			else
				results.Add(new CompilationResult(type.Value, diagnostic.GetMessage(), -1, -1));
		}
		this.script = script;
		return results;
	}


	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		this.script = null;
	}


	// Run script.
	protected override object? RunCore(IContext context, CancellationToken cancellationToken)
	{
		var script = this.script ?? throw new ScriptException("Script has not been compiled.");
		var globals = Activator.CreateInstance(script.GlobalsType!, new Application(this.Application), context)!;
		if (!this.ScriptManager.BeginScriptContext())
			throw new ScriptException("Unable to begin script context.", -1, -1);
		try
		{
			return script.RunAsync(globals, cancellationToken).GetAwaiter().GetResult().ReturnValue;
		}
		finally
		{
			this.ScriptManager.EndScriptContext();
		}
	}


	// Share for multi-threading.
	public override BaseScript Share()
	{
		this.VerifyDisposed();
		return new RoslynBasedScript(this);
	}
}


/// <summary>
/// Globals of C# scripts.
/// </summary>
/// <typeparam name="TContext">Type of context.</typeparam>
/// <param name="app">Application.</param>
/// <param name="context">Context.</param>
public class ScriptGlobals<TContext>(Application app, TContext context) where TContext : IContext
{
	/// <summary>
	/// Get application.
	/// </summary>
	public Application App { get; } = app;


	/// <summary>
	/// Get context.
	/// </summary>
	public TContext Context { get; } = context;
}
