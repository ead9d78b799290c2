using System;
using System.Threading.Tasks;

namespace CybeLor;

/// <summary>
/// Global utility functions.
/// </summary>
public static class Global
{
	/// <summary>
	/// Run function and get its result.
	/// </summary>
	/// <param name="func">Function.</param>
	/// <returns>Result.</returns>
	public static T Run<T>(Func<T> func) => func();


	/// <summary>
	/// Run function and get its result, or default value if error occurred.
	/// </summary>
	/// <param name="func">Function.</param>
	/// <param name="defaultValue">Default value.</param>
	/// <returns>Result or default value.</returns>
	public static T RunOrDefault<T>(Func<T> func, T defaultValue = default!)
	{
		try
		{
			return func();
		}
		catch
		{
			return defaultValue;
		}
	}


	/// <summary>
	/// Run action in background and ignore any error.
	/// </summary>
	/// <param name="action">Action.</param>
	/// <returns>Task of running action.</returns>
	public static Task RunWithoutErrorAsync(Action action) => Task.Run(() =>
	{
		try
		{
			action();
		}
		catch
		{ }
	});
}
