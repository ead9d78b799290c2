using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace CybeLor;

/// <summary>
/// Extensions for all objects.
/// </summary>
public static class ObjectExtensions
{
	/// <summary>
	/// Perform action on the object and return the object.
	/// </summary>
	public static T Also<T>(this T obj, Action<T> action)
	{
		action(obj);
		return obj;
	}


	/// <summary>
	/// Make sure that the object is not null.
	/// </summary>
	public static T AsNonNull<T>([NotNull] this T? obj) where T : class =>
		obj ?? throw new NullReferenceException();


	/// <summary>
	/// Perform action on the object.
	/// </summary>
	public static void Let<T>(this T obj, Action<T> action) => action(obj);


	/// <summary>
	/// Generate value from the object.
	/// </summary>
	public static R Let<T, R>(this T obj, Func<T, R> func) => func(obj);


	/// <summary>
	/// Generate value with holding lock of the object.
	/// </summary>
	public static R Lock<T, R>(this T obj, Func<R> func) where T : class
	{
		lock (obj)
			return func();
	}


	/// <summary>
	/// Generate value with holding the <see cref="System.Threading.Lock"/>.
	/// </summary>
	public static R Lock<R>(this Lock @lock, Func<R> func)
	{
		using var _ = @lock.EnterScope();
		return func();
	}


	/// <summary>
	/// Perform action with holding the <see cref="System.Threading.Lock"/>.
	/// </summary>
	public static void Lock(this Lock @lock, Action action)
	{
		using var _ = @lock.EnterScope();
		action();
	}
}
