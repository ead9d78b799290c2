using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace CybeLor;

/// <summary>
/// Base object which belongs to an application.
/// </summary>
public abstract class BaseApplicationObject<TApp> where TApp : class, IApplication
{
	// Fields.
	ILogger? logger;


	/// <summary>
	/// Initialize new <see cref="BaseApplicationObject{TApp}"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	protected BaseApplicationObject(TApp app) => this.Application = app;


	/// <summary>
	/// Get application.
	/// </summary>
	public TApp Application { get; }


	/// <summary>
	/// Check whether current thread is the application thread or not.
	/// </summary>
	public bool CheckAccess() => this.Application.CheckAccess();


	/// <summary>
	/// Get logger of this object.
	/// </summary>
	protected ILogger Logger => this.logger ??= this.Application.LoggerFactory.CreateLogger(this.LoggerCategoryName ?? this.GetType().Name);


	/// <summary>
	/// Get category name of <see cref="Logger"/>.
	/// </summary>
	protected virtual string? LoggerCategoryName => null;


	/// <summary>
	/// Get settings of application.
	/// </summary>
	protected ISettings Settings => this.Application.Settings;


	/// <summary>
	/// Get <see cref="SynchronizationContext"/> of application thread.
	/// </summary>
	public SynchronizationContext SynchronizationContext => this.Application.SynchronizationContext;


	/// <summary>
	/// Throw <see cref="InvalidOperationException"/> if current thread is not the application thread.
	/// </summary>
	public void VerifyAccess()
	{
		if (!this.CheckAccess())
			throw new InvalidOperationException("Cannot access the object from other thread.");
	}
}
