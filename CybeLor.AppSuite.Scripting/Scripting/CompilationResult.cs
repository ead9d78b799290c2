using System;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Type of <see cref="ICompilationResult"/>.
/// </summary>
public enum CompilationResultType
{
	/// <summary>
	/// Error.
	/// </summary>
	Error,
	/// <summary>
	/// Warning.
	/// </summary>
	Warning,
	/// <summary>
	/// Information.
	/// </summary>
	Information,
}


/// <summary>
/// Result of script compilation.
/// </summary>
public interface ICompilationResult
{
	/// <summary>
	/// Get 0-based column where the result ends, or -1 if unknown.
	/// </summary>
	int EndColumn { get; }


	/// <summary>
	/// Get 1-based line where the result ends, or -1 if unknown.
	/// </summary>
	int EndLine { get; }


	/// <summary>
	/// Get message.
	/// </summary>
	string Message { get; }


	/// <summary>
	/// Get 0-based column where the result starts, or -1 if unknown.
	/// </summary>
	int StartColumn { get; }


	/// <summary>
	/// Get 1-based line where the result starts, or -1 if unknown.
	/// </summary>
	int StartLine { get; }


	/// <summary>
	/// Get type.
	/// </summary>
	CompilationResultType Type { get; }
}


/// <summary>
/// Implementation of <see cref="ICompilationResult"/>.
/// </summary>
/// <param name="type">Type.</param>
/// <param name="message">Message.</param>
/// <param name="startLine">Start line.</param>
/// <param name="startColumn">Start column.</param>
/// <param name="endLine">End line.</param>
/// <param name="endColumn">End column.</param>
class CompilationResult(CompilationResultType type, string message, int startLine, int startColumn, int endLine, int endColumn) : ICompilationResult
{
	// Result at a single position.
	public CompilationResult(CompilationResultType type, string message, int line, int column) : this(type, message, line, column, line, column)
	{ }

	public int EndColumn => endColumn;
	public int EndLine => endLine;
	public string Message => message;
	public int StartColumn => startColumn;
	public int StartLine => startLine;
	public CompilationResultType Type => type;
}


/// <summary>
/// Exception of script compilation or running.
/// </summary>
public class ScriptException : Exception
{
	/// <summary>
	/// Initialize new <see cref="ScriptException"/> instance without position.
	/// </summary>
	/// <param name="message">Message.</param>
	public ScriptException(string? message) : this(message, -1, -1)
	{ }


	/// <summary>
	/// Initialize new <see cref="ScriptException"/> instance.
	/// </summary>
	/// <param name="message">Message.</param>
	/// <param name="line">1-based line, or -1 if unknown.</param>
	/// <param name="column">0-based column, or -1 if unknown.</param>
	/// <param name="innerException">Inner exception.</param>
	public ScriptException(string? message, int line, int column, Exception? innerException = null) : base(message, innerException)
	{
		this.Column = column;
		this.Line = line;
	}


	/// <summary>
	/// Get 0-based column in source code, or -1 if unknown.
	/// </summary>
	public int Column { get; }


	/// <summary>
	/// Get 1-based line in source code, or -1 if unknown.
	/// </summary>
	public int Line { get; }
}
