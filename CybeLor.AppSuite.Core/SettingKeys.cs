using CybeLor.Configuration;

namespace CybeLor.AppSuite;

/// <summary>
/// Keys of settings of application.
/// </summary>
public static class SettingKeys
{
	/// <summary>
	/// Whether running scripts is enabled or not.
	/// </summary>
	public static readonly SettingKey<bool> EnableRunningScript = new(nameof(EnableRunningScript), false);


	/// <summary>
	/// Whether collecting usage data is allowed or not.
	/// </summary>
	public static readonly SettingKey<bool> IsUsageDataCollectionAllowed = new(nameof(IsUsageDataCollectionAllowed), true);
}


/// <summary>
/// Keys of configuration of application.
/// </summary>
public static class ConfigurationKeys
{
	/// <summary>
	/// Interval of checking completion of running script in milliseconds.
	/// </summary>
	public static readonly SettingKey<int> ScriptCompletionCheckingInterval = new(nameof(ScriptCompletionCheckingInterval), 1000);


	/// <summary>
	/// Whether Roslyn environment is warmed up when launching or not.
	/// </summary>
	public static readonly SettingKey<bool> WarmUpRoslynEnvWhenLaunching = new(nameof(WarmUpRoslynEnvWhenLaunching), false);
}
