using Avalonia.Controls;
using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Base window of application.
/// </summary>
public abstract class Window<TApp> : Avalonia.Controls.Window where TApp : class, IAppSuiteApplication
{
	// Fields.
	ILogger? logger;


	/// <summary>
	/// Initialize new <see cref="Window{TApp}"/> instance.
	/// </summary>
	protected Window()
	{
		this.Application = IAppSuiteApplication.CurrentOrNull as TApp ?? throw new InvalidOperationException("No application.");
		this.TransparencyLevelHint = [this.OnSelectTransparentLevelHint()];
	}


	/// <summary>
	/// Activate the window and bring it to the front.
	/// </summary>
	public void ActivateAndBringToFront()
	{
		if (this.WindowState == WindowState.Minimized)
			this.WindowState = WindowState.Normal;
		this.Activate();
	}


	/// <summary>
	/// Get application.
	/// </summary>
	public TApp Application { get; }


	/// <summary>
	/// Get logger of the window.
	/// </summary>
	protected ILogger Logger => this.logger ??= this.Application.LoggerFactory.CreateLogger(this.GetType().Name);


	/// <summary>
	/// Select transparency level of the window.
	/// </summary>
	/// <returns>Transparency level.</returns>
	protected virtual WindowTransparencyLevel OnSelectTransparentLevelHint() => WindowTransparencyLevel.None;


	/// <summary>
	/// Get settings of application.
	/// </summary>
	protected ISettings Settings => this.Application.Settings;


	/// <inheritdoc/>
	protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Window);


	/// <summary>
	/// Get <see cref="SynchronizationContext"/> of application thread.
	/// </summary>
	public SynchronizationContext SynchronizationContext => this.Application.SynchronizationContext;
}
