/*
 * Abstract base for scripts. Each instance compiles at most once, lazily, and runs through two
 * levels of tasks. RunAsync checks the enable setting and the context type, then starts
 * CompileAsync if the script is not yet compiled. It then queues RunCoreEntry on
 * RunningTaskFactory. RunCoreEntry waits for compilation and runs RunCore on
 * CoreRunningTaskFactory. It then converts the untyped result to R and turns failures into
 * ScriptException after writing them to the context logger. Compilation state is guarded by
 * compilationLock, while CurrentId and Stopwatch are shared by all instances.
 */
using CybeLor.Collections;
using CybeLor.Logging;
using CybeLor.Threading;
using CybeLor.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Base implementation of <see cref="IScript"/>.
/// </summary>
[System.Reflection.Obfuscation(Exclude = false)]
abstract class BaseScript : BaseDisposable, IScript
{
	/// <summary>
	/// <see cref="TaskFactory"/> for compilation tasks.
	/// </summary>
	internal static readonly FixedThreadsTaskFactory CompilationTaskFactory = new("Script Compilation", 4, true);


	/// <summary>
	/// <see cref="TaskFactory"/> for core running tasks.
	/// </summary>
	internal static readonly FixedThreadsTaskFactory CoreRunningTaskFactory = new("Script Running Core", 16, true);


	/// <summary>
	/// <see cref="TaskFactory"/> for running tasks.
	/// </summary>
	internal static readonly FixedThreadsTaskFactory RunningTaskFactory = new("Script Running", 16, true);


	// Static fields.
	static long CurrentId;
	/// <summary>
	/// Created on the first run and never reset. Only differences between its readings are used, to
	/// time the short spin in RunCoreEntry.
	/// </summary>
	static Stopwatch? Stopwatch;


	// Fields.
	volatile bool isCompilationSucceeded;
	/// <summary>
	/// Set to true once a compilation attempt ends and never cleared, so isCompilationSucceeded
	/// only means something after it is true. Volatile lets the lock-free checks in CompileAsync
	/// and RunAsync see writes made on a compilation thread.
	/// </summary>
	volatile bool isCompiled;
	/// <summary>
	/// Filled lazily by Logger under this instance's lock and reused afterwards.
	/// </summary>
	volatile ILogger? logger;
	/// <summary>
	/// Serializes CompileCoreEntry so that CompileCore runs at most once per instance, even when
	/// several compile or run calls overlap.
	/// </summary>
	readonly object compilationLock = new();


	// Constructor.
	protected BaseScript(ScriptManagerImpl scriptManager, ScriptLanguage language, string source, bool isTemplate, ScriptOptions options)
	{
		this.Application = scriptManager.Application;
		this.CompilationResults = Array.Empty<ICompilationResult>();
		// Each instance, copies included, takes the next value of the shared counter. For example,
		// the third script created gets Id 3 and a logger named after its type name plus "-3".
		this.Id = Interlocked.Increment(ref CurrentId);
		this.IsTemplate = isTemplate;
		this.Language = language;
		this.Options = options;
		this.ScriptManager = scriptManager;
		this.Source = source;
	}
	/// <summary>
	/// A copy gets its own Id, lock and logger. Compilation results and error flags are copied as
	/// they stand at this moment.
	/// </summary>
	protected BaseScript(BaseScript script)
	{
		this.Application = script.Application;
		this.CompilationResults = script.CompilationResults;
		this.HasCompilationError = script.HasCompilationError;
		this.HasRuntimeError = script.HasRuntimeError;
		this.Id = Interlocked.Increment(ref CurrentId);
		this.IsTemplate = script.IsTemplate;
		this.Language = script.Language;
		this.Options = script.Options;
		this.ScriptManager = script.ScriptManager;
		this.Source = script.Source;
		// Compiled state is copied only when the source script has finished compiling; otherwise
		// the copy compiles again on its own first run.
		if (script.isCompiled)
		{
			this.isCompiled = true;
			this.isCompilationSucceeded = script.isCompilationSucceeded;
		}
	}


	/// <summary>
	/// Application.
	/// </summary>
	public IAppSuiteApplication Application { get; }


	/// <summary>
	/// Results of script compilation.
	/// </summary>
	public IList<ICompilationResult> CompilationResults { get; private set; }


	/// <summary>
	/// Compile script to executable format.
	/// </summary>
	/// <param name="cancellationToken"><see cref="CancellationToken"/> to cancel compilation.</param>
	/// <returns><see cref="Task"/> of compilation.</returns>
	public Task<bool> CompileAsync(CancellationToken cancellationToken)
	{
		// check state
		if (this.IsDisposed)
			throw new ObjectDisposedException(this.GetType().Name);
		
		// check cancellation token
		if (cancellationToken.IsCancellationRequested)
			throw new TaskCanceledException();
		
		// check compilation state
		if (this.isCompiled)
			return Task.FromResult(this.isCompilationSucceeded);
		
		// compile later in other thread
		var task = new Task<bool>(() => this.CompileCoreEntry(cancellationToken));
		// The task is created cold and then started on the compilation scheduler, so
		// CompileCoreEntry never runs on the caller's thread.
		task.Start(CompilationTaskFactory.Scheduler);
		return task;
	}


	// Entry of script compilation.
	bool CompileCoreEntry(CancellationToken cancellationToken)
	{
		// check state
		if (this.isCompiled)
			return this.isCompilationSucceeded;
		
		// acquire lock
		if (!Monitor.TryEnter(this.compilationLock))
		{
			if (this.Application.IsDebugMode)
				this.Logger.LogTrace("Start acquiring compilation resource");
			// If the lock is busy, it is polled every 500 ms so that cancellation can be noticed
			// while another call compiles. That cancellation leaves the compilation state
			// untouched.
			while (!Monitor.TryEnter(this.compilationLock, 500))
			{
				if (cancellationToken.IsCancellationRequested)
				{
					this.Logger.LogWarning("Compilation has been cancelled during acquiring compilation resource");
					throw new TaskCanceledException();
				}
			}
		}
		try
		{
			if (this.Application.IsDebugMode)
				this.Logger.LogTrace("Compilation resource acquired");
			
			// check compilation state
			if (!this.isCompiled)
			{
				// compile
				if (this.Application.IsDebugMode)
					this.Logger.LogTrace("Start compilation");
				try
				{
					// Results from CompileCore replace the empty array set in the constructor and
					// are kept for later error reporting.
					this.CompilationResults = this.CompileCore(cancellationToken);
					// Success means no result of type Error. For example, [Warning, Error] gives
					// false, and an empty list gives true.
					this.isCompilationSucceeded = this.CompilationResults.Let(it =>
						{
							for (var i = it.Count - 1; i >= 0; --i)
							{
								if (it[i].Type == CompilationResultType.Error)
									return false;
							}
							return true;
						});
					this.HasCompilationError = !this.isCompilationSucceeded;
					if (this.HasCompilationError)
					{
						this.Logger.LogError("Compilation failed");
						this.HasCompilationError = true;
					}
					else if (this.Application.IsDebugMode)
						this.Logger.LogTrace("Complete compilation");
				}
				catch (TaskCanceledException)
				{
					this.Logger.LogWarning("Compilation has been cancelled");
					throw;
				}
				catch (Exception ex)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						this.Logger.LogWarning("Compilation has been cancelled");
						throw new TaskCanceledException();
					}
					// Any other exception becomes a single Error result at position -1, -1.
					// isCompilationSucceeded keeps its false value, and the failure report uses
					// the message-only form.
					this.CompilationResults = new ICompilationResult[] { new CompilationResult(CompilationResultType.Error, $"Failed to compile script: [{ex.GetType().Name}] {ex.Message}", -1, -1) }.AsReadOnly();
				}
				finally
				{
					// A compilation that failed, threw or was cancelled inside CompileCore is
					// still marked compiled and counts as a compilation error. It is never
					// retried, and later calls return the stored isCompilationSucceeded.
					this.HasCompilationError = !this.isCompilationSucceeded;
					this.isCompiled = true;
				}
				// A cancellation noticed after CompileCore returned still throws, although the
				// stored result is reused by later calls.
				if (cancellationToken.IsCancellationRequested)
				{
					this.Logger.LogWarning("Compilation has been cancelled");
					throw new TaskCanceledException();
				}
			}
			else if (this.Application.IsDebugMode)
				this.Logger.LogTrace("Use existing compilation result");
		}
		finally
		{
			// Released on every path, including the cancellation throws above, so waiting callers
			// can go on and read the stored result.
			Monitor.Exit(this.compilationLock);
		}
		return this.isCompilationSucceeded;
	}


	/// <summary>
	/// Perform core script compilation.
	/// </summary>
	/// <param name="cancellationToken"><see cref="CancellationToken"/> to cancel compilation.</param>
	/// <returns>List of compilation results.</returns>
	protected abstract IList<ICompilationResult> CompileCore(CancellationToken cancellationToken);


	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{ }


	/// <inheritdoc/>
	public virtual bool Equals(IScript? script) =>
		script is not null
		&& this.IsDisposed == false
		&& script as BaseScript is not { IsDisposed: true }
		&& script.Language == this.Language
		&& script.Source == this.Source;
	

	/// <inheritdoc/>
	public override bool Equals(object? obj) =>
		obj is IScript script && this.Equals(script);


	/// <inheritdoc/>
	public override int GetHashCode() =>
		this.Source.GetHashCode();


	/// <summary>
	/// Check whether <see cref="CompilationResults"/> contains error or not.
	/// </summary>
	public bool HasCompilationError { get; private set; }


	/// <summary>
	/// Check whether any runtime error occurred during script execution or not.
	/// </summary>
	public bool HasRuntimeError { get; private set; }


	/// <summary>
	/// Get ID of this instance.
	/// </summary>
	protected long Id { get; }


	/// <inheritdoc/>
	public bool IsEmpty => false;


	// Check whether given type is number type or not.
	private static bool IsNumberType(Type type) =>
		type.IsValueType && !type.IsEnum && (type == typeof(int)
			|| type == typeof(double)
			|| type == typeof(float)
			|| type == typeof(long)
			|| type == typeof(uint)
			|| type == typeof(byte)
			|| type == typeof(short)
			|| type == typeof(ushort)
			|| type == typeof(sbyte)
			|| type == typeof(ulong));
	

	/// <summary>
	/// Check whether the script is template script or not.
	/// </summary>
	public bool IsTemplate { get; }


	/// <summary>
	/// Get <see cref="ScriptLanguage"/>.
	/// </summary>
	public ScriptLanguage Language { get; }


	/// <summary>
	/// Get <see cref="ILogger"/>.
	/// </summary>
	[ThreadSafe]
	protected ILogger Logger => this.logger ?? this.Lock(() => this.logger ?? this.Application.LoggerFactory.CreateLogger($"{this.GetType().Name}-{this.Id}").Also(it => this.logger = it));


	/// <summary>
	/// Get <see cref="ScriptOptions"/>.
	/// </summary>
	public ScriptOptions Options { get; }


	/// <inheritdoc/>
	public Task<R> RunAsync<R>(IContext context, CancellationToken cancellationToken)
	{
		// check state
		if (this.IsDisposed)
			throw new ObjectDisposedException(this.GetType().Name);
		// The setting is checked on every run, before the token and the context. The message goes
		// to both this script's logger and the caller's context logger.
		if (!this.Application.Settings.GetValueOrDefault(SettingKeys.EnableRunningScript))
		{
			this.Logger.LogError("Script running is not enabled yet");
			context.Logger.LogError("{message}", this.Application.GetString("BaseScript.Exception.ScriptRunningHasBeenDisabled"));
			throw new InvalidOperationException(this.Application.GetString("BaseScript.Exception.ScriptRunningHasBeenDisabled"));
		}

		// check parameters
		if (cancellationToken.IsCancellationRequested)
			throw new TaskCanceledException();
		// The context must be an instance of Options.ContextType, or of IContext when no type is
		// set.
		if (!(this.Options.ContextType ?? typeof(IContext)).IsInstanceOfType(context))
			throw new ArgumentException("Invalid context.");

		// check compilation state
		Task<bool>? compilationTask = null;
		// If another call is still compiling, this starts a second compilation task. That task
		// waits on compilationLock and then returns the stored result without compiling again.
		if (!this.isCompiled)
		{
			this.Logger.LogTrace("Compilation is needed before running");
			compilationTask = this.CompileAsync(cancellationToken);
		}

		// execute script
		var task = new Task<R>(() => this.RunCoreEntry<R>(compilationTask, context, cancellationToken));
		task.Start(RunningTaskFactory.Scheduler);
		return task;
	}


	// Entry of script running.
	R RunCoreEntry<R>(Task<bool>? compilationTask, IContext context, CancellationToken cancellationToken)
	{
		// select checking interval
		var checkingInterval = Math.Max(1000, this.Application.Configuration.GetValueOrDefault(ConfigurationKeys.ScriptCompletionCheckingInterval));
		
		// wait for compilation
		if (compilationTask != null)
		{
			// The checking interval is the configured value but at least 1000 ms; a configured 200
			// becomes 1000. Waits ignore the token, so cancellation is noticed only between waits,
			// up to one interval late.
			while (!compilationTask.IsCompleted && !cancellationToken.IsCancellationRequested)
			{
				if (compilationTask.Wait(checkingInterval, CancellationToken.None))
					break;
				if (cancellationToken.IsCancellationRequested)
					throw new TaskCanceledException();
			}
			// When the compile result is false and cancellation was requested, cancellation is
			// reported instead of a compilation failure.
			if (!Global.RunOrDefault(() => compilationTask.Result))
			{
				if (cancellationToken.IsCancellationRequested)
					throw new TaskCanceledException();
				this.Logger.LogError("Failed to compile before running");
				this.WriteCompilationFailureToContextLogger(context);
				throw new ScriptException(this.Application.GetStringNonNull("BaseScript.Exception.CompilationFailedBeforeRunning"));
			}
		}
		else if (this.HasCompilationError)
		{
			// Already compiled with errors: no new attempt is made, and the stored failure is
			// reported again.
			this.WriteCompilationFailureToContextLogger(context);
			throw new ScriptException(this.Application.GetStringNonNull("BaseScript.Exception.CompilationFailedBeforeRunning"));
		}

		// run script
		try
		{
			// RunCore runs on a separate scheduler while this task waits for it. Passing
			// CancellationToken.None means the task always starts and only RunCore sees the token.
			// The started and completed notifications are paired by the finally block.
			var task = CoreRunningTaskFactory.StartNew(() =>
			{
				ScriptManagerImpl.Instance?.OnScriptRunningStarted();
				try
				{
					return this.RunCore(context, cancellationToken);
				}
				finally
				{
					ScriptManagerImpl.Instance?.OnScriptRunningCompleted();
				}
			}, CancellationToken.None);
			// The Stopwatch is shared by all scripts and starts on first use.
			if (Stopwatch is null)
				Stopwatch = new Stopwatch().Also(it => it.Start());
			// Scripts that finish quickly are caught by yielding for up to 100 ms, before falling
			// back to blocking waits.
			var startTime = Stopwatch.ElapsedMilliseconds;
			do
			{
				if (task.IsCompleted)
					break;
				Thread.Yield();
			}
			while ((Stopwatch.ElapsedMilliseconds - startTime) < 100);
			// Cancellation requested by now throws even if RunCore already finished, and its
			// result is dropped.
			if (cancellationToken.IsCancellationRequested)
				throw new TaskCanceledException();
			if (!task.IsCompleted) 
			{
				// Each wait lasts at most checkingInterval so that cancellation can be checked
				// between waits. A cancelled run stops waiting but does not stop the inner task.
				while (!task.Wait(checkingInterval, CancellationToken.None))
				{
					if (task.IsCompleted)
						break;
					if (cancellationToken.IsCancellationRequested)
						throw new TaskCanceledException();
				}
				if (cancellationToken.IsCancellationRequested)
					throw new TaskCanceledException();
			}
			// If RunCore threw, Result throws an AggregateException, which is handled in the catch
			// block below.
			var result = task.Result;

			// cast result
			if (result is R r)
				return r;
			// Conversion order: null, then enum, then numeric, then string, then a plain cast as
			// the fallback.
			var type = typeof(R);
			if (result is null)
			{
				// A null result gives null for reference types. For Nullable R the cast also gives
				// null; for other value types the cast throws and is reported as a runtime error.
				if (!type.IsValueType)
					return default!;
				return (R)result!;
			}
			if (type.IsEnum)
			{
				// Strings are parsed as enum names, and numbers are converted to the underlying
				// type first. For an int-based enum, a result of 2L becomes boxed int 2, which
				// unboxes to the enum member with value 2.
				if (result is string str)
					return (R)Enum.Parse(type, str);
				if (result.GetType().Let(it => IsNumberType(it)))
				{
					var underlyingType = type.GetEnumUnderlyingType();
					return (R)BaseScript.ToNumber(result, underlyingType);
				}
			}
			else if (IsNumberType(type))
				return (R)BaseScript.ToNumber(result, type);
			else if (type == typeof(string))
				return (R)(object)result.ToString()!;
			// Any other mismatch throws InvalidCastException here, which the catch block reports
			// as a runtime error.
			return (R)result;
		}
		catch (Exception ex)
		{
			// Only a TaskCanceledException thrown directly in this method is treated as
			// cancellation and leaves HasRuntimeError unset. One raised inside RunCore arrives
			// wrapped in AggregateException and is handled as a runtime error.
			if (ex is TaskCanceledException)
			{
				this.Logger.LogWarning("Script running has been cancelled");
				throw;
			}
			this.Logger.LogError("Error occurred while running script");
			this.HasRuntimeError = true;
			// Only one level of wrapping is removed: the first inner exception.
			if (ex is AggregateException)
				ex = ex.InnerException ?? ex;
			// Script exceptions keep their line and column. Any other exception is wrapped with
			// position -1, -1, and the original exception is kept as the inner exception.
			if (ex is ScriptException scriptEx)
			{
				this.WriteRuntimeErrorToContextLogger(context, ex);
				throw new ScriptException(this.Application.GetFormattedString("BaseScript.Exception.RuntimeError.WithMessage", ex.Message), scriptEx.Line, scriptEx.Column, ex);
			}
			this.WriteRuntimeErrorToContextLogger(context, ex);
			throw new ScriptException(this.Application.GetFormattedString("BaseScript.Exception.RuntimeError.WithMessage", ex.Message), -1, -1, ex);
		}
	}


	/// <summary>
	/// Core method to run script.
	/// </summary>
	/// <param name="context">Script running context.</param>
	/// <param name="cancellationToken"><see cref="CancellationToken"/> to cancel script running.</param>
	/// <returns>Script result.</returns>
	protected abstract object? RunCore(IContext context, CancellationToken cancellationToken);


	/// <summary>
	/// <see cref="ScriptManagerImpl"/> which manage this script.
	/// </summary>
	protected ScriptManagerImpl ScriptManager { get; }


	// Share this instance.
	IScript IShareableDisposable<IScript>.Share() =>
		this.Share();
	
	
	/// <summary>
	/// Source code of the script.
	/// </summary>
	public string Source { get; }


	/// <summary>
	/// Create new instance of this script which can share the same internal data.
	/// </summary>
	/// <returns>Shared instance.</returns>
	public abstract BaseScript Share();


	// Convert object to number.
	static object ToNumber(object? value, Type type)
	{
		// Strings are parsed with the Parse method of the target type, so "42" for int gives 42,
		// and text that does not fit that type throws.
		if (value is string str)
		{
			if (type == typeof(int))
				return int.Parse(str);
			if (type == typeof(double))
				return double.Parse(str);
			if (type == typeof(float))
				return float.Parse(str);
			if (type == typeof(long))
				return long.Parse(str);
			if (type == typeof(uint))
				return uint.Parse(str);
			if (type == typeof(byte))
				return byte.Parse(str);
			if (type == typeof(short))
				return short.Parse(str);
			if (type == typeof(ushort))
				return ushort.Parse(str);
			if (type == typeof(sbyte))
				return sbyte.Parse(str);
			if (type == typeof(ulong))
				return ulong.Parse(str);
		}
		// Non-string values go through IConvertible. For example, 3.7 converted to int gives 4,
		// and true gives 1; out-of-range values throw OverflowException.
		if (value is not IConvertible convertible)
			throw new InvalidCastException();
		if (type == typeof(int))
			return convertible.ToInt32(null);
		if (type == typeof(double))
			return convertible.ToDouble(null);
		if (type == typeof(float))
			return convertible.ToSingle(null);
		if (type == typeof(long))
			return convertible.ToInt64(null);
		if (type == typeof(uint))
			return convertible.ToUInt32(null);
		if (type == typeof(byte))
			return convertible.ToByte(null);
		if (type == typeof(short))
			return convertible.ToInt16(null);
		if (type == typeof(ushort))
			return convertible.ToUInt16(null);
		if (type == typeof(sbyte))
			return convertible.ToSByte(null);
		if (type == typeof(ulong))
			return convertible.ToUInt64(null);
		// Reached for target types outside the numeric set that IsNumberType accepts.
		throw new InvalidCastException();
	}
	
	
	// Write compilation failure to logger of context.
	void WriteCompilationFailureToContextLogger(IContext context)
	{
		if (this.CompilationResults.FirstOrDefault(it => it.Type == CompilationResultType.Error) is { } result)
		{
			var resultMsg = result.Message;
			// The nested switch expressions choose among three localized formats by how much
			// position information the result has.
			var exMessage = result.StartLine switch
			{
				<= 0 => this.Application.GetFormattedString("BaseScript.Exception.CompilationFailedBeforeRunning.WithMessage", resultMsg),
				_ => result.StartColumn switch
				{
					< 0 => this.Application.GetFormattedString("BaseScript.Exception.CompilationFailedBeforeRunning.WithMessageLine", resultMsg, result.StartLine),
					_ => this.Application.GetFormattedString("BaseScript.Exception.CompilationFailedBeforeRunning.WithMessageLineColumn", resultMsg, result.StartLine, result.StartColumn),
				},
			};
			// The message is passed as a structured argument, so braces in compiler text are not
			// read as template placeholders.
			context.Logger.LogError("{message}", exMessage);
		}
		else
			context.Logger.LogError("{message}", this.Application.GetString("BaseScript.Exception.CompilationFailedBeforeRunning"));
	}


	// Write unhandled runtime error to logger of context.
	void WriteRuntimeErrorToContextLogger(IContext context, Exception ex)
	{
		var exMessage = ex.Message;
		var exString = ex is ScriptException scriptEx
			? (scriptEx.Line switch
			{
				<= 0 => this.Application.GetFormattedString("BaseScript.Exception.RuntimeError.WithMessage", exMessage),
				_ => scriptEx.Column switch
				{
					< 0 => this.Application.GetFormattedString("BaseScript.Exception.RuntimeError.WithMessageLine", exMessage, scriptEx.Line),
					_ => this.Application.GetFormattedString("BaseScript.Exception.RuntimeError.WithMessageLineColumn", exMessage, scriptEx.Line, scriptEx.Column),
				},
			})
			: this.Application.GetFormattedString("BaseScript.Exception.RuntimeError.WithMessage", exMessage);
		// The exception object is also passed so that the context logger receives its type and
		// stack trace along with the localized text.
		context.Logger.LogError(ex, "{message}", exString);
	}
}
