using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Language of script.
/// </summary>
public enum ScriptLanguage
{
	/// <summary>
	/// C# script.
	/// </summary>
	CSharpScript,
	/// <summary>
	/// C# application.
	/// </summary>
	CSharpApplication,
	/// <summary>
	/// JavaScript.
	/// </summary>
	JavaScript,
	/// <summary>
	/// Python.
	/// </summary>
	Python,
}


/// <summary>
/// Script.
/// </summary>
public interface IScript : IShareableDisposable<IScript>, IEquatable<IScript>
{
	/// <summary>
	/// Get results of compilation.
	/// </summary>
	IList<ICompilationResult> CompilationResults { get; }


	/// <summary>
	/// Compile script.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of compilation, true if compilation succeeded.</returns>
	Task<bool> CompileAsync(CancellationToken cancellationToken);


	/// <summary>
	/// Check whether compilation results contain error or not.
	/// </summary>
	bool HasCompilationError { get; }


	/// <summary>
	/// Check whether any runtime error occurred or not.
	/// </summary>
	bool HasRuntimeError { get; }


	/// <summary>
	/// Check whether the script is empty or not.
	/// </summary>
	bool IsEmpty { get; }


	/// <summary>
	/// Check whether the script is a file template or not.
	/// </summary>
	bool IsTemplate { get; }


	/// <summary>
	/// Get language.
	/// </summary>
	ScriptLanguage Language { get; }


	/// <summary>
	/// Run script.
	/// </summary>
	/// <typeparam name="R">Type of result.</typeparam>
	/// <param name="context">Context.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of running script.</returns>
	Task<R> RunAsync<R>(IContext context, CancellationToken cancellationToken);


	/// <summary>
	/// Get source code.
	/// </summary>
	string Source { get; }
}


/// <summary>
/// Extensions for <see cref="IScript"/>.
/// </summary>
public static class ScriptExtensions
{
	/// <summary>
	/// Compile script.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <returns>Task of compilation, true if compilation succeeded.</returns>
	public static Task<bool> CompileAsync(this IScript script) =>
		script.CompileAsync(CancellationToken.None);


	/// <summary>
	/// Run script without taking its result.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="context">Context.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of running script.</returns>
	public static Task RunAsync(this IScript script, IContext context, CancellationToken cancellationToken = default) =>
		script.RunAsync<object?>(context, cancellationToken);
}


// Script without source, which compiles successfully and does nothing.
class EmptyScript(ScriptLanguage language) : IScript
{
	public IList<ICompilationResult> CompilationResults => Array.Empty<ICompilationResult>();
	public Task<bool> CompileAsync(CancellationToken cancellationToken) => Task.FromResult(true);
	public void Dispose()
	{ }
	public bool Equals(IScript? script) => script is not null && script.IsEmpty && script.Language == language;
	public bool HasCompilationError => false;
	public bool HasRuntimeError => false;
	public bool IsEmpty => true;
	public bool IsTemplate => false;
	public ScriptLanguage Language => language;
	public Task<R> RunAsync<R>(IContext context, CancellationToken cancellationToken) => Task.FromResult<R>(default!);
	public IScript Share() => this;
	public string Source => "";
}
