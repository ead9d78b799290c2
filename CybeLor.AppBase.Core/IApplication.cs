using Avalonia.Controls;
using Avalonia.Styling;
using CybeLor.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace CybeLor;

/// <summary>
/// Application.
/// </summary>
public interface IApplication : INotifyPropertyChanged
{
	/// <summary>
	/// Add resources to the application.
	/// </summary>
	/// <param name="resource">Resources.</param>
	/// <returns>Token to remove the resources.</returns>
	IDisposable AddCustomResource(IResourceProvider resource);


	/// <summary>
	/// Add style to the application.
	/// </summary>
	/// <param name="style">Style.</param>
	/// <returns>Token to remove the style.</returns>
	IDisposable AddCustomStyle(IStyle style);


	/// <summary>
	/// Check whether current thread is the thread of application or not.
	/// </summary>
	bool CheckAccess();


	/// <summary>
	/// Get configuration of application.
	/// </summary>
	ISettings Configuration { get; }


	/// <summary>
	/// Get current culture of application.
	/// </summary>
	CultureInfo CultureInfo { get; }


	/// <summary>
	/// Get observable string resource.
	/// </summary>
	/// <param name="key">Key of string.</param>
	/// <returns>Observable string.</returns>
	IObservable<string?> GetObservableString(string key);


	/// <summary>
	/// Get string resource.
	/// </summary>
	/// <param name="key">Key of string.</param>
	/// <param name="defaultValue">Value returned if the string is not found.</param>
	/// <returns>String or <paramref name="defaultValue"/>.</returns>
	string? GetString(string key, string? defaultValue = null);


	/// <summary>
	/// Get <see cref="ILoggerFactory"/> of application.
	/// </summary>
	ILoggerFactory LoggerFactory { get; }


	/// <summary>
	/// Get settings of application.
	/// </summary>
	ISettings Settings { get; }


	/// <summary>
	/// Get <see cref="SynchronizationContext"/> of application thread.
	/// </summary>
	SynchronizationContext SynchronizationContext { get; }
}


/// <summary>
/// Extensions for <see cref="IApplication"/>.
/// </summary>
public static class ApplicationExtensions
{
	/// <summary>
	/// Find resource of application, or get default value if it is not found.
	/// </summary>
	public static T FindResourceOrDefault<T>(this IApplication app, object key, T defaultValue = default!) =>
		app is IResourceHost host ? host.FindResourceOrDefault(key, defaultValue) : defaultValue;


	/// <summary>
	/// Find resource, or get default value if it is not found.
	/// </summary>
	public static T FindResourceOrDefault<T>(this IResourceHost host, object key, T defaultValue = default!) =>
		host.TryFindResource(key, (host as IThemeVariantHost)?.ActualThemeVariant, out var value) && value is T typedValue ? typedValue : defaultValue;


	/// <summary>
	/// Get string resource formatted with given arguments.
	/// </summary>
	public static string? GetFormattedString(this IApplication app, string key, params object?[] args) =>
		app.GetString(key) is string format ? string.Format(app.CultureInfo, format, args) : null;


	/// <summary>
	/// Get string resource, or empty string if it is not found.
	/// </summary>
	public static string GetStringNonNull(this IApplication app, string key) =>
		app.GetString(key) ?? "";
}
