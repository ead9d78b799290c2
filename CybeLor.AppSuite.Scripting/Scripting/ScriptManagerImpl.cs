/*
 * Creates, loads and saves scripts in several languages, and keeps a bounded in-memory list of
 * script log lines that any number of readers can follow. ScriptLogger sends each enabled entry to
 * the application logger and, through AddScriptLog, to a singly linked list of ScriptLog nodes
 * capped at ScriptLogBufferCapacity. ScriptLogReader walks that list and blocks in
 * TryMoveToNextScriptLog until AddScriptLog pulses scriptLogSyncLock. Each node carries a
 * reference count, so the oldest node is reused only when no reader holds it; otherwise it is
 * marked dropped and its reader restarts from the head. Counts of running scripts are reported
 * through a scheduled action that raises PropertyChanged, and localized strings and theme styles
 * are swapped when the culture or theme changes.
 */
using Avalonia.Controls;
using CybeLor.AppSuite.Controls;
using CybeLor.AppSuite.Diagnostics;
using CybeLor.AppSuite.Scripting.Testing;
using CybeLor.AppSuite.Testing;
using CybeLor.Collections;
using CybeLor.Configuration;
using CybeLor.Input;
using CybeLor.Reflection;
using CybeLor.Threading;
using CybeLor.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using Avalonia.Markup.Xaml.Styling;
using CybeLor.Windows.Input;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Implementation of <see cref="IScriptManager"/>.
/// </summary>
public class ScriptManagerImpl : BaseApplicationObject<IAppSuiteApplication>, IScriptManager
{
	/// <summary>
	/// Capacity of script log buffer.
	/// </summary>
	[Obfuscation(Exclude = false)]
	const int ScriptLogBufferCapacity = 64;


	/// <summary>
	/// Class for data of script logging.
	/// </summary>
	[Obfuscation(Exclude = false)]
	class ScriptLog
	{
		/// <summary>
		/// Get or set whether script log has been dropped or not.
		/// </summary>
		public volatile bool IsDropped;

		/// <summary>
		/// Get log string.
		/// </summary>
		public volatile string? Log;

		/// <summary>
		/// Get next script log.
		/// </summary>
		public volatile ScriptLog? Next;

		/// <summary>
		/// Get reference count.
		/// </summary>
		public volatile int ReferenceCount;
	}
	
	
	/// <summary>
	/// <see cref="Microsoft.Extensions.Logging.ILogger"/> for scripts.
	/// </summary>
	[Obfuscation(Exclude = false)]
	class ScriptLogger : Microsoft.Extensions.Logging.ILogger
	{
		// Fields.
		private readonly Microsoft.Extensions.Logging.ILogger baseLogger;
		/// <summary>
		/// Used both in the base logger category and in every buffered line.
		/// </summary>
		string? name;
		ScriptManagerImpl scriptManager;


		// Constructor.
		public ScriptLogger(ScriptManagerImpl scriptManager, string? name)
        {
			this.scriptManager = scriptManager;
			this.name = name;
			// The category embeds the name, so which levels are enabled follows that category's
			// logging configuration.
			baseLogger = scriptManager.Application.LoggerFactory.CreateLogger($"Script[{this.name}]");
		}


		// Write log.
		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
		{
			// Checked first so that disabled levels are neither formatted nor added to the shared
			// buffer.
			if (!baseLogger.IsEnabled(logLevel))
				return;
			// Buffered lines hold a local timestamp to the millisecond, the level in brackets, the
			// logger name and then the formatted message.
			scriptManager.AddScriptLog($"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff} [{logLevel}] {this.name}: {formatter(state, exception)}");
			baseLogger.Log(logLevel, eventId, state, exception, formatter);
		}


		// Check whether specific log level is enabled.
		public bool IsEnabled(LogLevel logLevel) => baseLogger.IsEnabled(logLevel);


		// Begin logging scope.
		public IDisposable BeginScope<TState>(TState state) => baseLogger.BeginScope(state);
	}


	/// <summary>
	/// Reader to read script logs.
	/// </summary>
	[Obfuscation(Exclude = false)]
	class ScriptLogReader : TextReader
	{
		// Fields.
		ScriptLog? currentLog;
		/// <summary>
		/// Text of the node that Read is consuming; null means the next Read must fetch a new line.
		/// </summary>
		string? currentLogLine;
		/// <summary>
		/// Index of the next character of currentLogLine to return.
		/// </summary>
		int currentLogLineStart;
		volatile bool isClosed;
		/// <summary>
		/// True until the first ReadLine, which returns the constructor's node itself instead of
		/// moving on to its successor.
		/// </summary>
		volatile bool isFirstReadLine;
		/// <summary>
		/// Tokens of ReadLine calls that are blocked waiting for a log; Close cancels them so that
		/// those waits return.
		/// </summary>
		readonly List<CancellationTokenSource> readingCancellationTokenSources;
		ScriptManagerImpl scriptManager;


		/// <summary>
		/// Initialize new <see cref="ScriptLogReader"/> instance.
		/// </summary>
		/// <param name="scriptManager"><see cref="ScriptManagerImpl"/> instance.</param>
		/// <param name="currentLog">Head script log.</param>
		public ScriptLogReader(ScriptManagerImpl scriptManager, ScriptLog? currentLog)
		{
			this.scriptManager = scriptManager;
			// The node arrives already referenced by OpenLogReaderAsync; that reference is
			// released on Close or when the reader moves on.
			this.currentLog = currentLog;
			isFirstReadLine = true;
			readingCancellationTokenSources = new(1);
		}


		/// <inheritdoc/>
		public override void Close()
		{
			// The reader lock makes a second Close return early, so the pinned node's reference is
			// released only once.
			lock (this)
			{
				if (isClosed)
					return;
				isClosed = true;
				// Cancelling each pending token makes a blocked TryMoveToNextScriptLog return
				// false, after which ReadLine sees isClosed and throws ObjectDisposedException.
				for (var i = readingCancellationTokenSources.Count - 1; i >= 0; --i)
					readingCancellationTokenSources[i].Cancel();
				readingCancellationTokenSources.Clear();
				this.scriptManager.ReleaseScriptLog(this.currentLog);
			}
			// Decrements the manager's count of open readers; this takes scriptLogSyncLock and
			// runs after the reader lock is released.
			this.scriptManager.OnScriptLogReaderClosed();
			base.Close();
		}


		/// <inheritdoc/>
		public override int Read()
		{
			// Returns the current line one character at a time and then '\n'; when no line is
			// buffered it loads one through ReadLine and loops. For example, the line "ab" yields
			// 'a', 'b' and then '\n'.
			while (true)
			{
				lock (this)
				{
					// check state
					if (this.isClosed)
						throw new ObjectDisposedException("The reader has been closed.");

					// read character
					if (this.currentLogLine != null)
					{
						if (this.currentLogLineStart < this.currentLogLine.Length)
							return this.currentLogLine[this.currentLogLineStart++];
						this.currentLogLine = null;
						this.currentLogLineStart = 0;
						return '\n';
					}
				}
				// The return value is ignored because ReadLine leaves the new line in
				// currentLogLine for the loop to consume.
				this.ReadLine();
			}
		}


		/// <inheritdoc/>
		public override string? ReadLine()
		{
			// check state and cancellation token
			CancellationTokenSource cts;
			lock (this)
			{
				// check state
				if (this.isClosed)
					throw new ObjectDisposedException("The reader has been closed.");
				// If Read has already consumed part of a line, only the remainder is returned and
				// the buffer is cleared, e.g. "abc" with start 1 gives "bc".
				if (this.currentLogLineStart > 0 && this.currentLogLine != null)
				{
					var line = this.currentLogLine[this.currentLogLineStart..];
					this.currentLogLine = null;
					this.currentLogLineStart = 0;
					return line;
				}

				// create cancellation token
				cts = new CancellationTokenSource();
				// Registered so that Close can cancel this wait.
				this.readingCancellationTokenSources.Add(cts);
			}

			// wait for separated log
			while (true)
			{
				// check first log
				if (this.isFirstReadLine)
				{
					// When the constructor's node was null, nothing is returned here and the loop
					// falls through to wait for a head node.
					this.isFirstReadLine = false;
					lock (this)
					{
						if (this.currentLog != null)
						{
							this.currentLogLine = this.currentLog.Log;
							this.currentLogLineStart = 0;
							this.readingCancellationTokenSources.Remove(cts);
							return this.currentLogLine;
						}
					}
				}

				// move to next log
				if (this.scriptManager.TryMoveToNextScriptLog(this.currentLog, cts.Token, out var log))
				{
					// TryMoveToNextScriptLog has already referenced the new node, so the old one
					// is released only after the reader holds a replacement.
					this.scriptManager.ReleaseScriptLog(this.currentLog);
					lock (this)
					{
						this.currentLog = log;
						this.currentLogLine = log.Log;
						this.currentLogLineStart = 0;
						this.readingCancellationTokenSources.Remove(cts);
					}
					return this.currentLogLine;
				}

				// check state
				lock (this)
				{
					// TryMoveToNextScriptLog returns false when the token is cancelled, which
					// Close does; the closed state then turns into ObjectDisposedException.
					if (this.isClosed)
						throw new ObjectDisposedException("The reader has been closed.");
				}
			}
		}
	}


	// Fields.
	[Obfuscation(Exclude = false)]
	[ThreadStatic]
	static int scriptContextCounter;
	/// <summary>
	/// Holds 0 or 1 and is swapped with Interlocked, so only the first start or completion since
	/// the last report reschedules the report action.
	/// </summary>
	[Obfuscation(Exclude = false)]
	volatile int hasImmediateScriptRunningInfoReporting;
	[Obfuscation(Exclude = false)]
	ScriptLogWindowImpl? logWindow;
	/// <summary>
	/// Number of open ScriptLogReader instances; it is only used for the message logged when all of
	/// them close.
	/// </summary>
	[Obfuscation(Exclude = false)]
	volatile int openedScriptLogReaderCount;
	/// <summary>
	/// Guards the log list and the node reference counts, and serves as the monitor that
	/// AddScriptLog pulses and readers wait on.
	/// </summary>
	[Obfuscation(Exclude = false)]
	readonly object scriptLogSyncLock = new();
	[Obfuscation(Exclude = false)]
	readonly ScheduledAction reportScriptRunningInfoAction;
	[Obfuscation(Exclude = false)]
	volatile int runningScriptCount;
	/// <summary>
	/// Number of nodes in the list; it grows up to ScriptLogBufferCapacity and then stays there
	/// while head nodes are recycled.
	/// </summary>
	[Obfuscation(Exclude = false)]
	volatile int scriptLogCount;
	/// <summary>
	/// Oldest buffered node; new readers start here.
	/// </summary>
	[Obfuscation(Exclude = false)]
	volatile ScriptLog? scriptLogHead;
	/// <summary>
	/// Newest node; AddScriptLog links new lines after it.
	/// </summary>
	[Obfuscation(Exclude = false)]
	volatile ScriptLog? scriptLogTail;
	/// <summary>
	/// Name of the strings resource loaded last, used to skip reloading the same one.
	/// </summary>
	[Obfuscation(Exclude = false)]
	string? stringsResourceCultureName;
	[Obfuscation(Exclude = false)]
	IDisposable? stringsResourceToken;
	[Obfuscation(Exclude = false)]
	IDisposable? themeStylesToken;


	/// <summary>
	/// Initialize new <see cref="ScriptManagerImpl"/> instance.
	/// </summary>
	/// <param name="app"><see cref="IAppSuiteApplication"/>.</param>
	[RequiresUnreferencedCode("Load Avalonia resources dynamically.")]
	public ScriptManagerImpl(IAppSuiteApplication app) : base(app)
	{
		// check state
		Guard.VerifyInternalCall();

		// call from application thread
		Instance = this;

		// implant validation code
		AspHelper.Prepare();

		// keep Avalonia XAML
		KeepCompiledAvaloniaXaml();

		// create actions
		this.reportScriptRunningInfoAction = new(() =>
        {
			// clear flag
			Interlocked.Exchange(ref this.hasImmediateScriptRunningInfoReporting, 0);

			// update property
			var runningScriptCount = this.runningScriptCount;
			// Loading is busy threads divided by the maximum concurrency, e.g. 3 busy of 4 gives
			// 0.75.
			var scriptRunningLoading = (double)BaseScript.RunningTaskFactory.BusyThreadCount / BaseScript.RunningTaskFactory.MaximumConcurrencyLevel;
			// PropertyChanged is raised only when a value actually changes; loading uses a 0.01
			// tolerance to suppress events for tiny changes.
			if (this.RunningScriptCount != runningScriptCount)
			{
				this.RunningScriptCount = runningScriptCount;
				this.PropertyChanged?.Invoke(this, new(nameof(RunningScriptCount)));
			}
			// While scripts are running or loading is at least 0.01, the action reschedules itself
			// every 1000 ms, so the values keep refreshing after start and completion events stop.
			if (Math.Abs(this.ScriptRunningLoading - scriptRunningLoading) >= 0.01)
			{
				this.ScriptRunningLoading = scriptRunningLoading;
				this.PropertyChanged?.Invoke(this, new(nameof(ScriptRunningLoading)));
			}

			// schedule next update
			if (runningScriptCount > 0 || scriptRunningLoading >= 0.01)
				this.reportScriptRunningInfoAction.Schedule(1000);
		});
	}


	/// <summary>
	/// Add script log.
	/// </summary>
	/// <param name="log">Script log.</param>
	[Obfuscation(Exclude = false)]
	void AddScriptLog(string log)
    {
		// The list change and the PulseAll that wakes waiting readers both happen under the same
		// lock.
		lock (this.scriptLogSyncLock)
		{
			// create new node or dropping head
			ScriptLog newScriptLog;
			// At capacity the head node leaves the list. It is reused in place when no reader
			// references it; otherwise it is marked dropped so its reader restarts from the head,
			// and a fresh node is created. Either way the count stays at capacity.
			if (this.scriptLogCount >= ScriptLogBufferCapacity && this.scriptLogHead is not null)
			{
				newScriptLog = this.scriptLogHead.Let((it) =>
				{
					var next = it.Next;
					this.scriptLogHead = next;
					// A reused node becomes the new tail, so its Next must be null; readers
					// holding a dropped node check IsDropped before Next.
					it.Next = null;
					if (it.ReferenceCount == 0)
					{
						it.Log = log;
						return it;
					}
					it.IsDropped = true;
					return new ScriptLog() { Log = log };
				});
			}
			else
			{
				// The count grows only on this path, while under capacity.
				newScriptLog = new ScriptLog() { Log = log }.Also((_) =>
				{
					Interlocked.Increment(ref this.scriptLogCount);
				});
			}

			// add to tail
			if (this.scriptLogTail is not null)
				this.scriptLogTail.Next = newScriptLog;
			// On an empty list the new node becomes both head and tail.
			this.scriptLogTail = newScriptLog;
			if (this.scriptLogHead is null)
				this.scriptLogHead = newScriptLog;

			// notify readers
			Monitor.PulseAll(this.scriptLogSyncLock);
        }
    }


	// Begin script context.
	internal bool BeginScriptContext()
	{
		// The counter is per thread, so EndScriptContext must run on the same thread that began
		// the context.
		if (AspHelper.TryBeginScriptContext())
            {
			++ScriptManagerImpl.scriptContextCounter;
			return true;
        }
		return false;
	}


	/// <inheritdoc/>
	public IScript CreateScript(ScriptLanguage language, string? source, ScriptOptions options) =>
		this.CreateScript(language, source, false, options);
	/// <summary>
	/// Create script.
	/// </summary>
	/// <param name="language">Language.</param>
	/// <param name="source">Source code.</param>
	/// <param name="isTemplate">True to create template script.</param>
	/// <param name="options">Setup action.</param>
	/// <returns>Created script.</returns>
	[Obfuscation(Exclude = false)]
	IScript CreateScript(ScriptLanguage language, string? source, bool isTemplate, ScriptOptions options)
	{
		// check source
		if (string.IsNullOrWhiteSpace(source))
			return this.CreateEmptyScript(language);
		
		// create script
		return language switch
		{
			ScriptLanguage.CSharpScript or
			ScriptLanguage.CSharpApplication => new RoslynBasedScript(this, language, source, isTemplate, options),
			ScriptLanguage.JavaScript => new JSScript(this, source, isTemplate, options),
			ScriptLanguage.Python => new PythonScript(this, source, isTemplate, options),
			_ => throw new ArgumentException($"Unsupported language: {language}."),
		};
	}


	/// <inheritdoc/>
	public Microsoft.Extensions.Logging.ILogger CreateScriptLogger(string name) => new ScriptLogger(this, name);


	/// <inheritdoc/>
	public IScript CreateTemplateScript(ScriptLanguage language, string source, ScriptOptions options) =>
		this.CreateScript(language, source, true, options);


	// End script context.
	internal bool EndScriptContext()
	{
		// Ending without a matching begin on this thread, or a failed
		// AspHelper.TryEndScriptContext, leads to NotifyTamperingDetected, which ends the process.
		if (ScriptManagerImpl.scriptContextCounter > 0)
		{
			--ScriptManagerImpl.scriptContextCounter;
			if (AspHelper.TryEndScriptContext())
				return true;
		}
		NotifyTamperingDetected();
        return false;
	}


	/// <inheritdoc/>
	[RequiresUnreferencedCode("Load Avalonia resources dynamically.")]
	public Task InitializeAsync()
	{
		// attach to application
		this.Application.LoadingStrings += (_, cultureInfo) => this.UpdateStrings(cultureInfo);
		// Theme styles are rebuilt each time EffectiveThemeMode changes.
		this.Application.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(IAppSuiteApplication.EffectiveThemeMode))
				this.UpdateTheme();
		};

		// update theme
        this.Application.AddCustomResource(new ResourceInclude(new Uri("avares://CybeLor.AppSuite.Scripting/"))
		{
			Source = new("/Resources/Icons.axaml", UriKind.Relative),
		});
		// The first theme and strings are loaded right after the handlers are attached, so later
		// changes are picked up.
		this.UpdateTheme();

		// update strings
		this.UpdateStrings(this.Application.CultureInfo);

		// enable testing
		if (this.Application.IsTestingMode)
		{
			// Test cases are registered only in testing mode.
			TestManager.Default.Let(it =>
			{
				it.AddTestCase(typeof(ApplicationAccessingTest));
				it.AddTestCase(typeof(ConcurrentCompilationTest));
				it.AddTestCase(typeof(ConcurrentExecutionTest));
				it.AddTestCase(typeof(ContextAccessingTest));
				it.AddTestCase(typeof(DefaultAssembliesTest));
				it.AddTestCase(typeof(ExtensionMethodsTest));
				it.AddTestCase(typeof(ImportNamespacesTest));
				it.AddTestCase(typeof(ImportTypesTest));
			});
		}

		// warm-up Roslyn environment to reduce time cost for script running after launching
		if (this.Application.Configuration.GetValueOrDefault(ConfigurationKeys.WarmUpRoslynEnvWhenLaunching))
		{
			// Runs in the background without being awaited; InitializeAsync returns at once, and a
			// failure is logged rather than thrown.
			_ = Task.Run(async () =>
			{
				this.Logger.LogWarning("Start warming up Roslyn environment");
				try
				{
					// The cast holds because CSharpScript with non-blank source goes to
					// RoslynBasedScript in CreateScript.
					using var script = (RoslynBasedScript)this.CreateScript(ScriptLanguage.CSharpScript, "Console.WriteLine(\"Test\");", default);
					await script.CompileAsync();
				}
				catch (Exception ex)
				{
					this.Logger.LogError(ex, "Error occurred while warming up Roslyn environment");
				}
				this.Logger.LogWarning("Complete warming up Roslyn environment");
			});
		}

		// complete
		return Task.CompletedTask;
	}


	/// <summary>
	/// Get main instance of <see cref="ScriptManagerImpl"/>.
	/// </summary>
	internal static ScriptManagerImpl? Instance { get; private set; }


	/// <summary>
	/// Make sure that compiled Avalonia XAML are not trimmed.
	/// </summary>
	[RequiresUnreferencedCode("Load Avalonia resources dynamically.")]
	[Obfuscation(Exclude = false)]
	static void KeepCompiledAvaloniaXaml()
	{
		// Resolves two generated types by name; a missing one throws
		// InternalStateCorruptedException out of the constructor.
		var assembly = Assembly.GetCallingAssembly();
		Assert(assembly, "CompiledAvaloniaXaml.!AvaloniaResources");
		Assert(assembly, "CompiledAvaloniaXaml.!XamlLoader");
		static void Assert(Assembly assembly, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] string typeName)
        {
			if (assembly.GetType(typeName) is null)
				throw new InternalStateCorruptedException("Compiled Avalonia XAML not found.");
		}
	}


    /// <inheritdoc/>
    public IScript LoadScript(JsonElement json, ScriptOptions options)
	{
		// check element
		if (json.ValueKind != JsonValueKind.Object)
			throw new JsonException("Element must be an object.");
		
		// get language
		var language = json.TryGetProperty("Language", out var propertyElement)
			&& propertyElement.ValueKind == JsonValueKind.String
			? propertyElement.GetString()!.Let((it) =>
			{
				// "CSharp" maps to CSharpApplication to match SaveScript; other names go through
				// Enum.Parse, which throws for unknown ones. A missing or non-string Language
				// means CSharpScript.
				return it switch
				{
					"CSharp" => ScriptLanguage.CSharpApplication,
					"JavaScript" => ScriptLanguage.JavaScript,
					"Python" => ScriptLanguage.Python,
					_ => Enum.Parse<ScriptLanguage>(it),
				};
			})
			: ScriptLanguage.CSharpScript;
		
		// get sources
		var source = json.TryGetProperty("Source", out propertyElement) && propertyElement.ValueKind == JsonValueKind.String
			? Encoding.UTF8.GetString(Convert.FromBase64String(propertyElement.GetString()!))
			: null;
		// Source is UTF-8 text stored as Base64; invalid Base64 throws, and blank or missing
		// source returns an empty script without reading IsTemplate.
		if (string.IsNullOrWhiteSpace(source))
			return this.CreateEmptyScript(language);

		// get template flag
		var isTemplate = json.TryGetProperty("IsTemplate", out propertyElement) && propertyElement.ValueKind == JsonValueKind.True;

		// create script
		return this.CreateScript(language, source, isTemplate, options);
	}
	

	/// <inheritdoc/>
	protected override string? LoggerCategoryName => "ScriptManagerImpl";


	/// <summary>
	/// Notify trampering detected.
	/// </summary>
	[Obfuscation(Exclude = false)]
	static void NotifyTamperingDetected()
	{
		// When the application has a synchronization context, FailFast is posted to it instead of
		// running on the current thread.
		var syncContext = IAppSuiteApplication.CurrentOrNull?.SynchronizationContext;
		if (syncContext is not null)
			syncContext.Post(() => Environment.FailFast("Tampering detected."));
		else
			Environment.FailFast("Tampering detected.");
	}


	/// <summary>
	/// Called when <see cref="ScriptLogReader"/> closed.
	/// </summary>
	[Obfuscation(Exclude = false)]
	void OnScriptLogReaderClosed()
	{
		// Decremented under the log lock so the "all closed" check sees a consistent count.
		lock (this.scriptLogSyncLock)
		{
			Interlocked.Decrement(ref this.openedScriptLogReaderCount);
			if (this.openedScriptLogReaderCount <= 0)
				this.Logger.LogInformation("All log readers were closed");
		}	
	}


	// Called when the running process of script completed.
	internal void OnScriptRunningCompleted()
	{
		// The counter changes at once, but only the call that flips the flag from 0 reschedules a
		// report for 300 ms later, so a burst of completions produces one report.
		Interlocked.Decrement(ref this.runningScriptCount);
		if (Interlocked.Exchange(ref this.hasImmediateScriptRunningInfoReporting, 1) == 0)
			this.reportScriptRunningInfoAction.Reschedule(300);
	}


	// Called when running process of script started.
	internal void OnScriptRunningStarted()
	{
		// Mirrors OnScriptRunningCompleted, with an increment instead.
		Interlocked.Increment(ref this.runningScriptCount);
		if (Interlocked.Exchange(ref this.hasImmediateScriptRunningInfoReporting, 1) == 0)
			this.reportScriptRunningInfoAction.Reschedule(300);
	}
	

	/// <inheritdoc/>
	public Task<TextReader> OpenLogReaderAsync(CancellationToken cancellationToken)
	{
		// The head is referenced before the reader is created, so AddScriptLog cannot reuse it;
		// each new reader starts at the oldest buffered line.
		lock (this.scriptLogSyncLock)
		{
			// add reader
			Interlocked.Increment(ref this.openedScriptLogReaderCount);
			this.Logger.LogInformation("Open reader to read script logs");

			// selected log
			if (this.scriptLogHead is not null)
                Interlocked.Increment(ref this.scriptLogHead.ReferenceCount);

			// open reader
			return Task.FromResult<TextReader>(new ScriptLogReader(this, this.scriptLogHead));
		}
	}


	/// <inheritdoc/>
	public void OpenLogWindow()
	{
		// Must run on the application thread. A second call only brings the window to the front,
		// and Closed clears the field so that the next call creates a new window.
		this.VerifyAccess();
		if (this.logWindow is null)
		{
			this.logWindow = new ScriptLogWindowImpl().Also((it) =>
			{
				it.Closed += (_, _) => this.logWindow = null;
				it.ShowInTaskbar = true;
				it.Topmost = true;
			});
			this.logWindow.Show();
		}
        else
			this.logWindow.ActivateAndBringToFront();
	}


	// Release script log.
	[Obfuscation(Exclude = false)]
	void ReleaseScriptLog(ScriptLog? log)
	{
		// Null is accepted because a reader may hold no node.
		if (log is not null)
		{
			lock (this.scriptLogSyncLock)
				Interlocked.Decrement(ref log.ReferenceCount);
		}
	}
	

	/// <summary>
	/// Raised when property value changed.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;


	/// <summary>
	/// Get number of scripts running now.
	/// </summary>
	public int RunningScriptCount { get; private set; }


	/// <summary>
	/// Get loading of running scripts.
	/// </summary>
	public double ScriptRunningLoading { get; private set; }


	/// <inheritdoc/>
	public void SaveScript(IScript script, Utf8JsonWriter writer)
	{
		// Writes the object that LoadScript reads: the language name, Base64 UTF-8 Source only
		// when the script is not empty, and IsTemplate only when true. CSharpScript falls to
		// ToString, and Enum.Parse reads that name back.
		writer.WriteStartObject();
		writer.WriteString("Language", script.Language switch
		{
			ScriptLanguage.CSharpApplication => "CSharp",
			ScriptLanguage.JavaScript => "JavaScript",
			ScriptLanguage.Python => "Python",
			var it => it.ToString(),
		});
		if (!script.IsEmpty)
			writer.WriteString("Source", Convert.ToBase64String(Encoding.UTF8.GetBytes(script.Source)));
		if (script.IsTemplate)
			writer.WriteBoolean("IsTemplate", true);
		writer.WriteEndObject();
	}
	

	// Read script log.
	[Obfuscation(Exclude = false)]
	bool TryMoveToNextScriptLog(ScriptLog? current, CancellationToken cancellationToken, [NotNullWhen(true)] out ScriptLog? next)
    {
		// cancel already
		next = null;
		// A null or dropped current means the reader has no place in the list, so the branch below
		// returns the current head.
		if (cancellationToken.IsCancellationRequested)
			return false;
		
		// wait for next log
		lock (this.scriptLogSyncLock)
		{
			// move current to head
			if (current == null || current.IsDropped)
            {
				// get head log
				next = this.scriptLogHead;

				// got head
				if (next is not null)
				{
					// Each returned node gets a reference here; the caller releases the previous
					// one.
					Interlocked.Increment(ref next.ReferenceCount);
					return true;
				}

				// cancellation preparation
				// The pulse runs on another task: the registration is disposed under the lock, and
				// disposing waits for a running callback, which must not wait for that lock.
				using var cancellationTokenRegistration = cancellationToken.Register(() => Task.Run(() =>
				{
					lock (this.scriptLogSyncLock)
						Monitor.PulseAll(this.scriptLogSyncLock);
				}));

				// cancelled already
				if (cancellationToken.IsCancellationRequested)
					return false;

				// wait for head
				while (true)
				{
					// Wait gives up the lock until AddScriptLog or the cancel callback pulses; the
					// loop rechecks because either one may have woken it.
					Monitor.Wait(this.scriptLogSyncLock);
					if (cancellationToken.IsCancellationRequested)
						return false;
					next = this.scriptLogHead;
					if (next is not null)
						break;
				}
				Interlocked.Increment(ref next.ReferenceCount);
				return true;
			}

			// get next node
			next = current.Next;
			// Otherwise the reader follows Next of the node it still references.
			if (next is not null)
			{
				Interlocked.Increment(ref next.ReferenceCount);
				return true;
			}

			// cancellation preparation
			using var cancellationTokenRegistration2 = cancellationToken.Register(() => Task.Run(() =>
			{
				lock (this.scriptLogSyncLock)
					Monitor.PulseAll(this.scriptLogSyncLock);
			}));

			// cancelled already
			if (cancellationToken.IsCancellationRequested)
				return false;

			// wait for next node
			while (true)
			{
				// Same wait as above, but for a successor of current.
				Monitor.Wait(this.scriptLogSyncLock);
				if (cancellationToken.IsCancellationRequested)
					return false;
				next = current.Next;
				if (next is not null)
					break;
			}
			Interlocked.Increment(ref next.ReferenceCount);
			return true;
		}
	}


	// Update localized strings.
	[RequiresUnreferencedCode("Load Avalonia resources dynamically.")]
	[Obfuscation(Exclude = false)]
	void UpdateStrings(CultureInfo cultureInfo)
	{
		// select strings
		var targetUriName = cultureInfo.Name switch
		{
			"zh-CN" or "zh-TW" => cultureInfo.Name,
			_ => "Default",
		};
		// Only zh-CN and zh-TW have their own resources; any other culture maps to Default, e.g.
		// en-US loads "/Strings/Default.axaml". An unchanged target returns early.
		if (this.stringsResourceCultureName == targetUriName)
			return;
		
		// remove current strings
		this.stringsResourceToken?.Dispose();

		// load new strings
		var stringsResource = new ResourceInclude(new Uri("avares://CybeLor.AppSuite.Scripting/"))
		{
			Source = new($"/Strings/{targetUriName}.axaml", UriKind.Relative),
		};
		// The token is kept so that the next change can remove this resource.
		this.stringsResourceToken = this.Application.AddCustomResource(stringsResource);
		this.stringsResourceCultureName = targetUriName;
	}


	// Update theme.
	[RequiresUnreferencedCode("Load Avalonia resources dynamically.")]
	[Obfuscation(Exclude = false)]
	void UpdateTheme()
	{
		// The previous styles are removed before new ones are added; Light uses Light.axaml and
		// every other mode uses Dark.axaml.
		this.themeStylesToken?.Dispose();
		this.themeStylesToken = this.Application.AddCustomStyle(new StyleInclude(new Uri("avares://CybeLor.AppSuite.Scripting/"))
		{
			Source = new(this.Application.EffectiveThemeMode switch
			{
				ThemeMode.Light => "avares://CybeLor.AppSuite.Scripting/Themes/Light.axaml",
				_ => "avares://CybeLor.AppSuite.Scripting/Themes/Dark.axaml",
			})
		});
	}


    /// <inheritdoc/>
    public Task WaitForIOTaskCompletion()
    {
		// IOTaskFactory is created with one thread, so this empty task finishes once the IO tasks
		// queued ahead of it on that thread have run.
		return this.IOTaskFactory.StartNew(() => { });
    }


	/// <summary>
	/// Get <see cref="TaskFactory"/> to perform IO tasks.
	/// </summary>
	public TaskFactory IOTaskFactory { get; } = new FixedThreadsTaskFactory(1, isBackground: true);
}
