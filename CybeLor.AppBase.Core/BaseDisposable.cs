using System;

namespace CybeLor;

/// <summary>
/// Base implementation of <see cref="IDisposable"/>.
/// </summary>
public abstract class BaseDisposable : IDisposable
{
	/// <summary>
	/// Dispose the instance.
	/// </summary>
	public void Dispose()
	{
		if (this.IsDisposed)
			return;
		this.IsDisposed = true;
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}


	/// <summary>
	/// Release resources.
	/// </summary>
	/// <param name="disposing">True to release managed resources.</param>
	protected abstract void Dispose(bool disposing);


	/// <summary>
	/// Check whether the instance has been disposed or not.
	/// </summary>
	public bool IsDisposed { get; private set; }


	/// <summary>
	/// Throw <see cref="ObjectDisposedException"/> if the instance has been disposed.
	/// </summary>
	protected void VerifyDisposed()
	{
		if (this.IsDisposed)
			throw new ObjectDisposedException(this.GetType().Name);
	}
}


/// <summary>
/// <see cref="IDisposable"/> which can be shared as new instance.
/// </summary>
public interface IShareableDisposable<out T> : IDisposable where T : IShareableDisposable<T>
{
	/// <summary>
	/// Create new instance which shares the same internal resources.
	/// </summary>
	/// <returns>Shared instance.</returns>
	T Share();
}


/// <summary>
/// Indicate that the member can be used by any thread.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
public class ThreadSafeAttribute : Attribute
{ }


/// <summary>
/// Exception thrown when internal state is corrupted.
/// </summary>
public class InternalStateCorruptedException : Exception
{
	/// <summary>
	/// Initialize new <see cref="InternalStateCorruptedException"/> instance.
	/// </summary>
	/// <param name="message">Message.</param>
	public InternalStateCorruptedException(string message) : base(message)
	{ }
}
