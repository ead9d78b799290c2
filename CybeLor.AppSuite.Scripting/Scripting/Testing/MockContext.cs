using CybeLor.AppSuite.Scripting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Mock implementation of <see cref="IContext"/>.
/// </summary>
class MockContext : IContext
{
	/// <summary>
	/// Check whether <see cref="Logger"/> is accessed or not.
	/// </summary>
	public bool IsLoggerAccessed;


	/// <summary>
	/// Check whether <see cref="PrepareStrings(string?, Action{IDictionary{string, string}})"/> is called or not.
	/// </summary>
	public bool IsPrepareStringsCalled;


	// Fields.
	readonly ILogger logger = ScriptManager.Default.CreateScriptLogger("MockContext");


	/// <summary>
	/// Initialize new <see cref="MockContext"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	public MockContext(IApplication app)
	{ }


	/// <inheritdoc/>
	public IDictionary<string, object> Data { get; } = new ConcurrentDictionary<string, object>();


	/// <inheritdoc/>
	public string? GetString(string key) =>
		this.GetString(key, null);


	/// <inheritdoc/>
	public string? GetString(string key, string? defaultValue) =>
		defaultValue;


	/// <inheritdoc/>
	public ILogger Logger
	{
		// Returns the same logger instance for the whole life of the context.
		get
		{
			// Set on every read and never reset, so the flag shows whether any access happened at
			// all.
			this.IsLoggerAccessed = true;
			return this.logger;
		}
	}


	/// <inheritdoc/>
	public void PrepareStrings(Action<IDictionary<string, string>> preparation) =>
		this.PrepareStrings(null, preparation);


	/// <inheritdoc/>
	public void PrepareStrings(string? cultureName, Action<IDictionary<string, string>> preparation) =>
		this.IsPrepareStringsCalled = true;
}
