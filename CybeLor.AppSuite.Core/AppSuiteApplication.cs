/*
 * Sets up the suite's Avalonia application and serves its strings, theme state, logging and
 * application thread to the rest of the code. Initialize adds the Fluent theme, default styles and
 * resources, records the theme variant and the synchronization context, then merges the default
 * strings and raises LoadingStrings. Strings are resources under "String/" keys, read once through
 * GetString or followed through GetObservableString. Custom styles and resources are added with a
 * disposable token that removes them again. Lifetime events hooked after framework initialization
 * mark the start of shutdown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace CybeLor.AppSuite;

/// <summary>
/// Base implementation of <see cref="IAppSuiteApplication"/> on Avalonia.
/// </summary>
public abstract class AppSuiteApplication : Application, IAppSuiteApplication
{
	// Fields.
	bool isPrivacyPolicyAgreed;
	/// <summary>
	/// Created on the first read of LoggerFactory and reused afterwards.
	/// </summary>
	ILoggerFactory? loggerFactory;
	/// <summary>
	/// Stays null until Initialize runs, so the SynchronizationContext property throws before then.
	/// </summary>
	SynchronizationContext? synchronizationContext;
	/// <summary>
	/// GetString passes this copy to TryGetResource so that theme-specific string entries are
	/// chosen without reading ActualThemeVariant.
	/// </summary>
	ThemeVariant? themeVariant; // kept for reading strings from any thread


	/// <inheritdoc/>
	public IDisposable AddCustomResource(IResourceProvider resource)
	{
		this.Resources.MergedDictionaries.Add(resource);
		// The token removes the same instance that was added, and it runs the removal again on
		// each Dispose.
		return new Token(() => this.Resources.MergedDictionaries.Remove(resource));
	}


	/// <inheritdoc/>
	public IDisposable AddCustomStyle(IStyle style)
	{
		this.Styles.Add(style);
		return new Token(() => this.Styles.Remove(style));
	}


	/// <inheritdoc/>
	public Assembly Assembly => this.GetType().Assembly;


	/// <inheritdoc/>
	public ISettings Configuration { get; } = new Settings();


	/// <inheritdoc/>
	public CultureInfo CultureInfo => CultureInfo.CurrentUICulture;


	/// <inheritdoc/>
	public ThemeMode EffectiveThemeMode => this.ActualThemeVariant == ThemeVariant.Dark ? ThemeMode.Dark : ThemeMode.Light;


	/// <inheritdoc/>
	public IObservable<string?> GetObservableString(string key) =>
		new StringObservable(this.GetResourceObservable($"String/{key}"));


	/// <inheritdoc/>
	public string? GetString(string key, string? defaultValue = null) =>
		this.TryGetResource($"String/{key}", this.themeVariant, out var value) && value is string str ? str : defaultValue;


	/// <inheritdoc/>
	public override void Initialize()
	{
		// theme and resources
		this.Styles.Add(new FluentTheme());
		// The relative Source is resolved against this base URI, which points into the assembly's
		// embedded resources.
		this.Styles.Add(new StyleInclude(new Uri("avares://CybeLor.AppSuite.Core/"))
		{
			Source = new("/Styles/Default.axaml", UriKind.Relative),
		});
		this.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://CybeLor.AppSuite.Core/"))
		{
			Source = new("/Resources/Default.axaml", UriKind.Relative),
		});
		// Captured before the change handler is attached so that GetString has a variant even if
		// the theme never changes.
		this.themeVariant = this.ActualThemeVariant;
		this.ActualThemeVariantChanged += (_, _) =>
		{
			this.themeVariant = this.ActualThemeVariant;
			// EffectiveThemeMode is derived from ActualThemeVariant, so its listeners are told on
			// each variant change.
			this.OnPropertyChanged(nameof(EffectiveThemeMode));
		};

		// application thread
		AvaloniaSynchronizationContext.InstallIfNeeded();
		// InstallIfNeeded runs first so that Current on this thread is the Avalonia context rather
		// than null.
		this.synchronizationContext = SynchronizationContext.Current;

		// strings
		this.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://CybeLor.AppSuite.Core/"))
		{
			Source = new("/Strings/Default.axaml", UriKind.Relative),
		});
		// Raised only after the default strings are merged, with the current UI culture as its
		// argument.
		this.LoadingStrings?.Invoke(this, this.CultureInfo);
	}


	/// <inheritdoc/>
	public bool IsDebugMode { get; protected set; }


	/// <summary>
	/// Get or set whether user has agreed the privacy policy or not.
	/// </summary>
	public bool IsPrivacyPolicyAgreed
	{
		get => this.isPrivacyPolicyAgreed;
		set
		{
			// Setting an equal value returns early so that no PropertyChanged is raised.
			if (this.isPrivacyPolicyAgreed == value)
				return;
			this.isPrivacyPolicyAgreed = value;
			this.OnPropertyChanged(nameof(IsPrivacyPolicyAgreed));
		}
	}


	/// <inheritdoc/>
	public bool IsShutdownStarted { get; private set; }


	/// <inheritdoc/>
	public bool IsTestingMode { get; protected set; }


	/// <inheritdoc/>
	public event EventHandler<CultureInfo>? LoadingStrings;


	/// <inheritdoc/>
	public ILoggerFactory LoggerFactory => this.loggerFactory ??= Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
	{
		// Script loggers pass all levels so that every script log reaches the script log window.
		builder.AddConsole();
		// For example, a Debug entry in category "Script[main]" always passes, while a Debug entry
		// in category "Net" passes only when IsDebugMode is true. IsDebugMode is read at each
		// filter call, so changing it later also changes filtering.
		builder.AddFilter((category, level) => level >= (this.IsDebugMode || category?.StartsWith("Script[") == true ? LogLevel.Trace : LogLevel.Information));
	});


	// Name.
	string IAppSuiteApplication.Name => this.Assembly.GetName().Name ?? this.GetType().Name;


	/// <inheritdoc/>
	public override void OnFrameworkInitializationCompleted()
	{
		base.OnFrameworkInitializationCompleted();
		// A classic desktop lifetime is also a controlled lifetime, so both handlers can be
		// attached; whichever event fires first sets the flag, and nothing resets it.
		if (this.ApplicationLifetime is IControlledApplicationLifetime lifetime)
			lifetime.Exit += (_, _) => this.IsShutdownStarted = true;
		if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
			desktopLifetime.ShutdownRequested += (_, _) => this.IsShutdownStarted = true;
	}


	/// <summary>
	/// Raise <see cref="PropertyChanged"/>.
	/// </summary>
	/// <param name="propertyName">Name of changed property.</param>
	protected void OnPropertyChanged(string propertyName) =>
		this.PropertyChanged?.Invoke(this, new(propertyName));


	/// <inheritdoc/>
	public new event PropertyChangedEventHandler? PropertyChanged;


	/// <inheritdoc/>
	public virtual ApplicationReleasingType ReleasingType => ApplicationReleasingType.Development;


	/// <inheritdoc/>
	public virtual string RootPrivateDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ((IAppSuiteApplication)this).Name);


	/// <inheritdoc/>
	public ISettings Settings { get; } = new Settings();


	/// <inheritdoc/>
	public SynchronizationContext SynchronizationContext => this.synchronizationContext ?? throw new InvalidOperationException("Application has not been initialized.");


	// Observable string from observable resource.
	class StringObservable(IObservable<object?> source) : IObservable<string?>
	{
		/// <summary>
		/// Any resource value that is not a string reaches the observer as null.
		/// </summary>
		public IDisposable Subscribe(IObserver<string?> observer) =>
			source.Subscribe(value => observer.OnNext(value as string));
	}


	// Token to undo an action.
	class Token(Action action) : IDisposable
	{
		public void Dispose() => action();
	}
}
