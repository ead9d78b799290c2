using Microsoft.Extensions.Logging;
using System;

namespace CybeLor.Logging;

/// <summary>
/// Extensions for <see cref="ILogger"/> to write messages with a fixed number of arguments.
/// </summary>
/// <remarks>
/// Taking fixed arguments rather than a params array, these are chosen over the methods of
/// <see cref="Microsoft.Extensions.Logging.LoggerExtensions"/> without ambiguity when both namespaces are imported.
/// </remarks>
public static class LoggerExtensions
{
	/// <summary>
	/// Write a debug log.
	/// </summary>
	public static void LogDebug(this ILogger logger, string message) =>
		logger.Log(LogLevel.Debug, message);


	/// <summary>
	/// Write an error log.
	/// </summary>
	public static void LogError(this ILogger logger, string message) =>
		logger.Log(LogLevel.Error, message);


	/// <summary>
	/// Write an error log with one argument.
	/// </summary>
	public static void LogError(this ILogger logger, string message, object? arg) =>
		logger.Log(LogLevel.Error, message, arg);


	/// <summary>
	/// Write an error log of an exception.
	/// </summary>
	public static void LogError(this ILogger logger, Exception? exception, string message) =>
		logger.Log(LogLevel.Error, exception, message);


	/// <summary>
	/// Write a trace log.
	/// </summary>
	public static void LogTrace(this ILogger logger, string message) =>
		logger.Log(LogLevel.Trace, message);


	/// <summary>
	/// Write a trace log with one argument.
	/// </summary>
	public static void LogTrace(this ILogger logger, string message, object? arg) =>
		logger.Log(LogLevel.Trace, message, arg);


	/// <summary>
	/// Write a trace log with three arguments.
	/// </summary>
	public static void LogTrace(this ILogger logger, string message, object? arg1, object? arg2, object? arg3) =>
		logger.Log(LogLevel.Trace, message, arg1, arg2, arg3);


	/// <summary>
	/// Write a warning log.
	/// </summary>
	public static void LogWarning(this ILogger logger, string message) =>
		logger.Log(LogLevel.Warning, message);


	/// <summary>
	/// Write a warning log of an exception.
	/// </summary>
	public static void LogWarning(this ILogger logger, Exception? exception, string message) =>
		logger.Log(LogLevel.Warning, exception, message);
}
