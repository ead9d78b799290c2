using System;
using System.Collections.Generic;

namespace CybeLor;

/// <summary>
/// Observable boolean value which can be updated.
/// </summary>
public class MutableObservableBoolean : IObservable<bool>
{
	// Fields.
	readonly List<IObserver<bool>> observers = new();


	/// <summary>
	/// Initialize new <see cref="MutableObservableBoolean"/> instance.
	/// </summary>
	/// <param name="value">Initial value.</param>
	public MutableObservableBoolean(bool value = false) => this.Value = value;


	/// <inheritdoc/>
	public IDisposable Subscribe(IObserver<bool> observer)
	{
		this.observers.Add(observer);
		observer.OnNext(this.Value);
		return new Token(() => this.observers.Remove(observer));
	}


	/// <summary>
	/// Update value and notify observers if it changed.
	/// </summary>
	/// <param name="value">New value.</param>
	public void Update(bool value)
	{
		if (this.Value == value)
			return;
		this.Value = value;
		foreach (var observer in this.observers.ToArray())
			observer.OnNext(value);
	}


	/// <summary>
	/// Get current value.
	/// </summary>
	public bool Value { get; private set; }


	// Token of subscription.
	class Token(Action dispose) : IDisposable
	{
		public void Dispose() => dispose();
	}
}
