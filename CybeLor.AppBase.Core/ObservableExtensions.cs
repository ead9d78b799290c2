using System;

namespace CybeLor;

/// <summary>
/// Extensions for <see cref="IObservable{T}"/>.
/// </summary>
public static class ObservableExtensions
{
	// Observer which calls action on each value.
	class ActionObserver<T>(Action<T> action) : IObserver<T>
	{
		public void OnCompleted()
		{ }
		public void OnError(Exception error)
		{ }
		public void OnNext(T value) => action(value);
	}


	/// <summary>
	/// Subscribe to values of the observable.
	/// </summary>
	/// <param name="observable">Observable.</param>
	/// <param name="action">Action to call on each value.</param>
	/// <returns>Token to unsubscribe.</returns>
	public static IDisposable Subscribe<T>(this IObservable<T> observable, Action<T> action) =>
		observable.Subscribe(new ActionObserver<T>(action));
}
