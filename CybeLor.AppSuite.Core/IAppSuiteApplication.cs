using System;
using System.Globalization;
using System.Reflection;

namespace CybeLor.AppSuite;

/// <summary>
/// Theme mode of application.
/// </summary>
public enum ThemeMode
{
	/// <summary>
	/// Follow the system.
	/// </summary>
	System,
	/// <summary>
	/// Light.
	/// </summary>
	Light,
	/// <summary>
	/// Dark.
	/// </summary>
	Dark,
}


/// <summary>
/// Type of releasing of application.
/// </summary>
public enum ApplicationReleasingType
{
	/// <summary>
	/// Development.
	/// </summary>
	Development,
	/// <summary>
	/// Preview.
	/// </summary>
	Preview,
	/// <summary>
	/// Stable.
	/// </summary>
	Stable,
}


/// <summary>
/// Application of the application suite.
/// </summary>
public interface IAppSuiteApplication : IApplication
{
	/// <summary>
	/// Get assembly of application.
	/// </summary>
	Assembly Assembly { get; }


	/// <summary>
	/// Get current application, or null if there is no application.
	/// </summary>
	static IAppSuiteApplication? CurrentOrNull => Avalonia.Application.Current as IAppSuiteApplication;


	/// <summary>
	/// Get theme mode which is applied now.
	/// </summary>
	ThemeMode EffectiveThemeMode { get; }


	/// <summary>
	/// Check whether application is running in debug mode or not.
	/// </summary>
	bool IsDebugMode { get; }


	/// <summary>
	/// Check whether user has agreed the privacy policy or not.
	/// </summary>
	bool IsPrivacyPolicyAgreed { get; }


	/// <summary>
	/// Check whether shutting down of application has been started or not.
	/// </summary>
	bool IsShutdownStarted { get; }


	/// <summary>
	/// Check whether application is running in testing mode or not.
	/// </summary>
	bool IsTestingMode { get; }


	/// <summary>
	/// Raised when string resources of given culture are being loaded.
	/// </summary>
	event EventHandler<CultureInfo>? LoadingStrings;


	/// <summary>
	/// Get name of application.
	/// </summary>
	string Name { get; }


	/// <summary>
	/// Get type of releasing.
	/// </summary>
	ApplicationReleasingType ReleasingType { get; }


	/// <summary>
	/// Get path of private directory of application.
	/// </summary>
	string RootPrivateDirectoryPath { get; }
}
