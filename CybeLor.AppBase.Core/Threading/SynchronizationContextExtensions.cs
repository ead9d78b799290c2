using System;
using System.Threading;

namespace CybeLor.Threading;

/// <summary>
/// Extensions for <see cref="SynchronizationContext"/>.
/// </summary>
public static class SynchronizationContextExtensions
{
	/// <summary>
	/// Post action to the synchronization context.
	/// </summary>
	/// <param name="syncContext"><see cref="SynchronizationContext"/>.</param>
	/// <param name="action">Action.</param>
	public static void Post(this SynchronizationContext syncContext, Action action) =>
		syncContext.Post(_ => action(), null);
}
