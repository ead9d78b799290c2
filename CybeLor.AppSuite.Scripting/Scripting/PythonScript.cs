/*
 * Runs Python source through IronPython. Compiling wraps the user's lines in a main() function and
 * a trailing try block that stores main's return value or exception in scope variables. It reports
 * syntax diagnostics mapped back to the user's lines, and collects the assemblies and types the
 * script may reference. Running compiles the wrapped text again on a separate shared engine and
 * caches the code with a scope that has those references imported. Each run then executes in a
 * fresh copy of that scope, with logging, cancellation and context variables added. RunCore reads
 * the wrapped text and the collected names that CompileCore leaves in fields, so compiling comes
 * first.
 */
using CybeLor.AppSuite.Controls;
using CybeLor.Collections;
using CybeLor.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// <see cref="BaseScript"/> implementation of Python script based on IronPython.
/// </summary>
[Obfuscation(Exclude = false)]
class PythonScript : BaseScript
{
	/// <summary>
	/// <see cref="IApplication"/> for current script which is running in different thread.
	/// </summary>
	[ThreadStatic]
	static Application? ApplicationForScript;


	// Default assemblies.
	static readonly List<Assembly> DefaultAssemblies = new();
	/// <summary>
	/// These names are loaded once per process into DefaultAssemblies, and each successful
	/// compilation adds them to the script's reference list.
	/// </summary>
	internal static readonly ISet<string> DefaultAssemblyNames = new HashSet<string>()
	{
		"CybeLor.AppBase.Core",
		"CybeLor.AppSuite.Core",
		"Microsoft.Extensions.Logging",
		"Microsoft.Extensions.Logging.Abstractions",
		"System.Diagnostics.Process",
		"System.Threading.Thread",
	};


	// Static fields.
	static volatile ScriptEngine? ScriptCompilationEngine;
	/// <summary>
	/// Both engines are created lazily, once per process, and are shared by all instances;
	/// compiling and running never use the same engine.
	/// </summary>
	static volatile ScriptEngine? ScriptRunningEngine;


	/// <summary>
	/// Filled by CompileCore and read by RunCore, which turns them into clr.AddReference and import
	/// statements in the cached scope.
	/// </summary>
	readonly HashSet<string> assemblyNames = [];
	readonly List<Type> importedTypes = [];


	// Fields.
	volatile CompiledCode? compiledCode;
	/// <summary>
	/// Count of generated lines placed before the user's first line (the "def main():" header),
	/// subtracted from traceback line numbers.
	/// </summary>
	volatile int preGenerateSourceLineCount;
	volatile int sourceLineCount;
	/// <summary>
	/// Non-null means wrapping has already been done, so the wrapped text is built once per
	/// instance.
	/// </summary>
	volatile string? sourceToRun;


	// Constructor of cloning.
	PythonScript(PythonScript script) : base(script)
	{
		// The clone keeps the wrapped text, so its compilation skips rewrapping; compiledCode
		// stays null, so the clone's first run builds its own cached code and scope.
		this.preGenerateSourceLineCount = script.preGenerateSourceLineCount;
		this.sourceLineCount = script.sourceLineCount;
		this.sourceToRun = script.sourceToRun;
	}


	/// <summary>
	/// Create new <see cref="PythonScript"/> instance.
	/// </summary>
	/// <param name="scriptManager"><see cref="ScriptManager"/>.</param>
	/// <param name="source">Source code.</param>
	/// <param name="isTemplate">True if <paramref name="source"/> is a file template.</param>
	/// <param name="options">Options to run script.</param>
	public PythonScript(ScriptManagerImpl scriptManager, string source, bool isTemplate, ScriptOptions options) : base(scriptManager, ScriptLanguage.Python, source, isTemplate, options)
	{ }


	// Compile source code.
	protected override IList<ICompilationResult> CompileCore(CancellationToken cancellationToken)
	{
		// wrap with "def" to make it compilable if needed
		var codeBuilder = new StringBuilder();
		var lineCount = 0;
		if (this.sourceToRun == null)
		{
			using var source = new StringReader(this.Source!);
			var line = source.ReadLine();
			// Example: the source "x = 1" becomes "def main():", "    x = 1", "    return" and
			// then the try block; the extra "return" keeps the body valid when the source has no
			// lines.
			codeBuilder.AppendLine("def main():");
			while (line != null)
			{
				++lineCount;
				codeBuilder.Append("    ");
				codeBuilder.AppendLine(line);
				line = source.ReadLine();
			}
			codeBuilder.AppendLine("    return");
			// Catching Exception stores any Python exception derived from it in
			// __unhandled_exception__ instead of letting it escape, and RunCore reads it back
			// after execution.
			codeBuilder.Append("try:\r\n" +
							   "    __script_result__ = main()\r\n" +
							   "except Exception as ex:\r\n" +
							   "    __unhandled_exception__ = ex");
			this.preGenerateSourceLineCount = 1;
			this.sourceLineCount = lineCount;
			this.sourceToRun = codeBuilder.ToString();
		}

		// compile
		try
		{
			// create engine for compilation
			var engine = ScriptCompilationEngine;
			// Double-checked lazy creation: the volatile field is read without locking, and ??=
			// inside the lock makes sure racing threads create only one engine.
			if (engine == null)
			{
				lock (typeof(PythonScript))
				{
					ScriptCompilationEngine ??= IronPython.Hosting.Python.CreateEngine();
				}
				engine = ScriptCompilationEngine;
			}

			// compile
			var scriptSource = engine.CreateScriptSourceFromString(this.sourceToRun);
			// The listener gets the user's line count so it can discard diagnostics that fall on
			// generated lines.
			var listener = new ErrorListenerImpl(this.sourceLineCount);
			var code = scriptSource.Compile(listener);
			// Cancellation is checked only after Compile returns; compilation itself is not
			// interrupted.
			if (cancellationToken.IsCancellationRequested)
				throw new TaskCanceledException();

			// check result
			if (code == null)
			{
				// When compilation fails but every diagnostic was discarded as belonging to
				// generated lines, a generic error with position -1 is returned.
				if (listener.Results.IsNotEmpty())
					return listener.Results;
				return new List<ICompilationResult>
				{
					new CompilationResult(CompilationResultType.Error, this.Application.GetStringNonNull("BaseScript.Exception.CompilationFailed.Unknown"), -1, -1)
				};
			}
			else
			{
				// References and imports are collected only when no error was reported; warnings
				// alone do not stop them.
				if (listener.Results.FirstOrDefault(it => it.Type == CompilationResultType.Error) == null)
				{
					// collect referenced assemblies
					this.Options.ReferencedAssemblies?.Let(it =>
					{
						foreach (var assembly in it)
						{
							var name = assembly.GetName().Name;
							if (!string.IsNullOrEmpty(name))
								this.assemblyNames.Add(name);
						}
					});

					// add default assemblies
					var appDomain = AppDomain.CurrentDomain;
					// The lock lets only one thread fill the shared list; if every load fails, the
					// list stays empty and the next compilation tries again.
					lock (DefaultAssemblies)
					{
						if (DefaultAssemblies.IsEmpty())
						{
							foreach (var assemblyName in DefaultAssemblyNames)
							{
								try
								{
									DefaultAssemblies.Add(appDomain.Load(assemblyName));
									this.Logger.LogTrace("Default assembly '{name}' loaded", assemblyName);
								}
								catch (Exception ex)
								{
									// A failed load is logged and skipped, so the remaining names
									// still load.
									this.Logger.LogError(ex, "Unable to load default assembly '{name}'", assemblyName);
								}
							}
						}
					}
					foreach (var assembly in DefaultAssemblies)
					{
						var name = assembly.GetName().Name;
						if (!string.IsNullOrEmpty(name))
							this.assemblyNames.Add(name);
					}

					// allow using imported types
					this.Options.ImportedTypes?.Let(it =>
					{
						// Each imported type's assembly is referenced too, so the import statement
						// in RunCore can resolve it.
						this.importedTypes.AddAll(it);
						foreach (var type in it)
						{
							type.Assembly.GetName().Name?.Let(n => this.assemblyNames.Add(n));
						}
					});

					// import interaction types
					if (typeof(IUserInteractiveContext).IsAssignableFrom(this.Options.ContextType) && this.assemblyNames.Contains("CybeLor.AppSuite.Core"))
					{
						this.importedTypes.Add(typeof(MessageDialogButtons));
						this.importedTypes.Add(typeof(MessageDialogIcon));
						this.importedTypes.Add(typeof(MessageDialogResult));
					}

					// import logging methods
					if (this.assemblyNames.Contains("Microsoft.Extensions.Logging.Abstractions"))
						this.importedTypes.Add(typeof(LoggerExtensions));
				}

				// complete
				return listener.Results;
			}
		}
		catch (Exception ex)
		{
			// Cancellation propagates; any other failure becomes a single generic error result.
			if (ex is TaskCanceledException)
				throw;
			this.Logger.LogError(ex, "Error occurred while compiling");
			return new List<ICompilationResult>
			{
				new CompilationResult(CompilationResultType.Error, this.Application.GetStringNonNull("BaseScript.Exception.CompilationFailed.Unknown"), -1, -1)
			};
		}
	}


	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		this.compiledCode = null;
		this.sourceToRun = null;
	}


	// Run script.
	protected override object? RunCore(IContext context, CancellationToken cancellationToken)
	{
		try
		{
			// create engine
			var engine = ScriptRunningEngine;
			// Same lazy-creation pattern as compiling, but on the running engine.
			if (engine == null)
			{
				lock (typeof(PythonScript))
				{
					ScriptRunningEngine ??= IronPython.Hosting.Python.CreateEngine();
				}
				engine = ScriptRunningEngine;
			}

			// compile
			var compiledCode = this.compiledCode;
			// The first run compiles without a listener, so syntax problems throw; they are logged
			// here and then wrapped into ScriptException by the outer catch.
			if (compiledCode == null)
			{
				// compile
				var scriptSource = engine.CreateScriptSourceFromString(this.sourceToRun);
				try
				{
					compiledCode = scriptSource.Compile();
				}
				catch (Exception ex)
				{
					this.Logger.LogError(ex, "Failed to compile source");
					throw;
				}

				// prepare scope
				var scope = compiledCode.DefaultScope;
				// "import clr" must run before the AddReference calls, and those references must
				// exist before the "from namespace import Type" statements can resolve.
				if (this.assemblyNames.IsNotEmpty())
				{
					engine.Execute("import clr", scope);
					foreach (var assemblyName in this.assemblyNames)
					{
						engine.Execute($"clr.AddReference(\"{assemblyName}\")", scope);
					}
				}
				if (this.importedTypes.IsNotEmpty())
				{
					foreach (var type in this.importedTypes)
					{
						if (!string.IsNullOrEmpty(type.Namespace))
							engine.Execute($"from {type.Namespace} import {type.Name}", scope);
						else
							engine.Execute($"import {type.Name}", scope);
					}
				}
				// ApplicationForScript is thread-static, so each thread gets one wrapper, created
				// the first time a script is prepared on that thread and stored as "app" in the
				// cached scope.
				ApplicationForScript ??= new Application(this.Application);
				scope.SetVariable("app", ApplicationForScript);
				this.compiledCode = compiledCode;
			}
			// Each run gets a fresh scope copied from the cached default scope, so globals,
			// results and exceptions from one run never carry into the next.
			var scriptScope = engine.CreateScope().Also(it =>
			{
				foreach (var variable in compiledCode.DefaultScope.GetItems())
					it.SetVariable(variable.Key, variable.Value);
			});
			// Scripts observe cancellation only by polling this callable.
			scriptScope.SetVariable("is_cancellation_requested", () => cancellationToken.IsCancellationRequested);
			// The log helpers forward an object's ToString() to the context's logger, so None is
			// logged as a null message.
			scriptScope.SetVariable("log_error", (object? o) => context.Logger.LogError("{message}", o?.ToString()));
			scriptScope.SetVariable("log_debug", (object? o) => context.Logger.LogDebug("{message}", o?.ToString()));
			scriptScope.SetVariable("log_info", (object? o) => context.Logger.LogInformation("{message}", o?.ToString()));
			scriptScope.SetVariable("log_trace", (object? o) => context.Logger.LogTrace("{message}", o?.ToString()));
			scriptScope.SetVariable("log_warning", (object? o) => context.Logger.LogWarning("{message}", o?.ToString()));
			// Redefines print in this scope so that output goes to the trace log. Each argument,
			// separator and end is a separate entry: print("a", "b", sep=",") logs "a", ",", "b".
			engine.Execute("def print(*s, sep = \"\", end = \"\", file = None, flush = True):\r\n" +
			                "    is_first = True\r\n" +
			                "    for str in s:\r\n" +
			                "        if not is_first and sep:\r\n" +
			                "            log_trace(sep)\r\n" +
			                "        is_first = False\r\n" +
			                "        log_trace(str)\r\n" +
			                "    if end:\r\n" +
			                "        log_trace(end)", scriptScope);

			// run
			if (!this.ScriptManager.BeginScriptContext())
				throw new ScriptException("Unable to begin script context.", -1, -1);
			// EndScriptContext sits in finally, so the context ends even when execution throws.
			try
			{
				scriptScope.SetVariable("cancellation_token", cancellationToken);
				scriptScope.SetVariable("context", context);
				// Both are preset to None so the GetVariable calls below still work when main
				// raised (no result assigned) or returned normally (no exception assigned).
				scriptScope.SetVariable("__script_result__", null);
				scriptScope.SetVariable("__unhandled_exception__", null);
				compiledCode.Execute(scriptScope);
			}
			finally
			{
				this.ScriptManager.EndScriptContext();
			}

			// check exception
			var unhandledException = scriptScope.GetVariable("__unhandled_exception__");
			if (unhandledException != null)
			{
				var traceback = unhandledException.__traceback__;
				if (traceback == null)
					throw new ScriptException(unhandledException.ToString(), -1, -1);
				while (true)
				{
					var nextTraceback = traceback.tb_next;
					if (nextTraceback == null)
						throw new ScriptException(unhandledException.ToString(), traceback.tb_lineno - this.preGenerateSourceLineCount, -1);
					traceback = nextTraceback;
				}
			}

			// complete
			return scriptScope.GetVariable("__script_result__");
		}
		catch (Exception ex)
		{
			// ScriptException passes through unchanged; any other exception is wrapped with
			// position -1.
			if (ex is ScriptException)
				throw;
			throw new ScriptException(ex.Message, -1, -1, ex);
		}
	}


	// Share for multi-threading.
	public override BaseScript Share()
	{
		// A disposed script cannot be shared.
		this.VerifyDisposed();
		return new PythonScript(this);
	}


	// Listener for source code errors.
	class ErrorListenerImpl : ErrorListener
	{
		// Fields.
		int sourceLineCount;
		/// <summary>
		/// The last reported message and span let consecutive identical reports be dropped.
		/// </summary>
		string? lastMessage;
		SourceSpan lastSourceSpan;


		// Constructor.
		public ErrorListenerImpl(int sourceLineCount)
		{
			this.sourceLineCount = sourceLineCount;
			this.Results = new List<ICompilationResult>();
		}


		// Implementations.
		public override void ErrorReported(ScriptSource source, string message, SourceSpan span, int errorCode, Severity severity)
		{
			// prevent duplicate messages
			if (message == this.lastMessage && span.Equals(this.lastSourceSpan))
				return;

			// convert to internal result
			var startLine = span.Start.Line - 1;
			var endLine = span.End.Line - 1;
			if (startLine <= 0 || endLine > this.sourceLineCount)
				return;
			switch (severity)
			{
				case Severity.FatalError:
				case Severity.Error:
					// An "invalid syntax" error on one line, with both columns past that line's
					// end, is skipped via break but still recorded as the last message.
					if (message == "invalid syntax" && startLine == endLine)
					{
						var codeLine = source.GetCodeLine(span.Start.Line);
						if (span.Start.Column > codeLine.Length && span.End.Column > codeLine.Length)
							break;
					}
					// Subtracting 5 removes the four indentation spaces and converts the 1-based
					// column to 0-based: wrapped column 5 becomes 0, and the result is clamped to
					// 0.
					this.Results.Add(new CompilationResult(CompilationResultType.Error,
						message,
						startLine,
						Math.Max(0, span.Start.Column - 5),
						endLine,
						Math.Max(0, span.End.Column - 5)));
					break;
				case Severity.Warning:
					this.Results.Add(new CompilationResult(CompilationResultType.Warning,
						message,
						startLine,
						Math.Max(0, span.Start.Column - 5),
						endLine,
						Math.Max(0, span.End.Column - 5)));
					break;
				// Other severities are ignored and not recorded for duplicate checks.
				default:
					return;
			}

			// complete
			this.lastMessage = message;
			this.lastSourceSpan = span;
		}


		// Results.
		public readonly List<ICompilationResult> Results;
	}
}
