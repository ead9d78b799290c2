using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Testing;

/// <summary>
/// Manager of in-app test cases.
/// </summary>
public class TestManager : BaseApplicationObject<IAppSuiteApplication>
{
	// Static fields.
	static TestManager? DefaultInstance;


	// Fields.
	readonly List<TestCase> testCases = new();


	// Constructor.
	TestManager(IAppSuiteApplication app) : base(app)
	{ }


	/// <summary>
	/// Create test case of given type with the application and add it.
	/// </summary>
	/// <param name="type">Type of test case, which has a constructor taking the application.</param>
	public void AddTestCase(Type type)
	{
		this.VerifyAccess();
		this.testCases.Add((TestCase)Activator.CreateInstance(type, this.Application)!);
	}


	/// <summary>
	/// Get default instance for current application.
	/// </summary>
	public static TestManager Default => DefaultInstance ??= new(IAppSuiteApplication.CurrentOrNull ?? throw new InvalidOperationException("No application."));


	/// <summary>
	/// Get added test cases.
	/// </summary>
	public IReadOnlyList<TestCase> TestCases => this.testCases;
}


/// <summary>
/// Base of in-app test case.
/// </summary>
/// <param name="app">Application.</param>
/// <param name="name">Name of test case.</param>
public abstract class TestCase(IAppSuiteApplication app, string name)
{
	/// <summary>
	/// Get application.
	/// </summary>
	public IAppSuiteApplication Application { get; } = app;


	/// <summary>
	/// Get name.
	/// </summary>
	public string Name { get; } = name;


	/// <summary>
	/// Run the test case. A failed check throws.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of running.</returns>
	public async Task RunAsync(CancellationToken cancellationToken)
	{
		await this.OnSetupAsync();
		try
		{
			await this.OnRunAsync(cancellationToken);
		}
		finally
		{
			await this.OnTearDownAsync();
		}
	}


	/// <summary>
	/// Run the test.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of running.</returns>
	protected abstract Task OnRunAsync(CancellationToken cancellationToken);


	/// <summary>
	/// Set up before running.
	/// </summary>
	/// <returns>Task of setting up.</returns>
	protected virtual Task OnSetupAsync() => Task.CompletedTask;


	/// <summary>
	/// Tear down after running.
	/// </summary>
	/// <returns>Task of tearing down.</returns>
	protected virtual Task OnTearDownAsync() => Task.CompletedTask;
}
