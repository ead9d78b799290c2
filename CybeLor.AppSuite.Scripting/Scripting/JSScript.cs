using Acornima;
using Jint;
using Jint.Runtime;
using Jint.Runtime.Interop;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// <see cref="BaseScript"/> implementation of JavaScript based on Jint.
/// </summary>
[Obfuscation(Exclude = false)]
class JSScript : BaseScript
{
	// Fields.
	volatile Assembly[]? assemblies;
	Prepared<Acornima.Ast.Script>? preparedScript;


	// Constructor of cloning.
	JSScript(JSScript script) : base(script)
	{
		this.assemblies = script.assemblies;
		this.preparedScript = script.preparedScript;
	}


	/// <summary>
	/// Create new <see cref="JSScript"/> instance.
	/// </summary>
	/// <param name="scriptManager"><see cref="ScriptManager"/>.</param>
	/// <param name="source">Source code.</param>
	/// <param name="isTemplate">True if <paramref name="source"/> is a file template.</param>
	/// <param name="options">Options to run script.</param>
	public JSScript(ScriptManagerImpl scriptManager, string source, bool isTemplate, ScriptOptions options) : base(scriptManager, ScriptLanguage.JavaScript, source, isTemplate, options)
	{ }


	// Compile source code.
	protected override IList<ICompilationResult> CompileCore(CancellationToken cancellationToken)
	{
		try
		{
			this.preparedScript = Engine.PrepareScript(this.Source);
		}
		catch (ScriptPreparationException ex) when (ex.InnerException is ParseErrorException parseEx)
		{
			// Lines are 1-based and columns 0-based.
			return [new CompilationResult(CompilationResultType.Error, parseEx.Description, parseEx.LineNumber, parseEx.Column)];
		}
		this.assemblies = [.. ScriptImports.GetAssemblies(this.Options, this.Logger)];
		return [];
	}


	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		this.preparedScript = null;
	}


	// Name of variable of imported namespace, as scripts name them: "System.IO" is sysIO,
	// "CybeLor.AppSuite" is csAppSuite.
	static string GetNamespaceVariableName(string ns)
	{
		var segments = ns.Split('.');
		var name = new StringBuilder(segments[0] switch
		{
			"CybeLor" => "cs",
			"Microsoft" => "ms",
			"System" => "sys",
			var it => char.ToLowerInvariant(it[0]) + it[1..],
		});
		for (var i = 1; i < segments.Length; ++i)
			name.Append(segments[i]);
		return name.ToString();
	}


	// Run script.
	protected override object? RunCore(IContext context, CancellationToken cancellationToken)
	{
		var preparedScript = this.preparedScript ?? throw new ScriptException("Script has not been compiled.");

		// create engine
		using var engine = new Engine(options => options
			.AllowClr(this.assemblies ?? [])
			.AddExtensionMethods(typeof(LoggerExtensions))
			.CancellationToken(cancellationToken));
		foreach (var ns in this.Options.ImportedNamespaces ?? new HashSet<string>())
			engine.SetValue(GetNamespaceVariableName(ns), new NamespaceReference(engine, ns));
		foreach (var type in ScriptImports.GetTypes(this.Options))
			engine.SetValue(type.Name, TypeReference.CreateTypeReference(engine, type));
		engine.SetValue("app", new Application(this.Application));
		engine.SetValue("context", context);

		// run
		if (!this.ScriptManager.BeginScriptContext())
			throw new ScriptException("Unable to begin script context.", -1, -1);
		try
		{
			return engine.Evaluate(preparedScript).ToObject();
		}
		catch (JavaScriptException ex)
		{
			throw new ScriptException(ex.Message, ex.Location.Start.Line, ex.Location.Start.Column, ex);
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
		return new JSScript(this);
	}
}
