using System.Threading;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Application as scripts see it (<c>app</c> in Python and JavaScript, <c>App</c> in C#).
/// </summary>
/// <param name="app">Application.</param>
public class Application(IAppSuiteApplication app)
{
	/// <summary>
	/// Get <see cref="SynchronizationContext"/> of the main thread of application.
	/// </summary>
	public SynchronizationContext MainThreadSynchronizationContext => app.SynchronizationContext;
}
