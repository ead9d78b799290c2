namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// Severity level of tracked exception.
/// </summary>
public enum UsageSeverityLevel
{
	/// <summary>
	/// Debug.
	/// </summary>
	Debug,
	/// <summary>
	/// Information.
	/// </summary>
	Information,
	/// <summary>
	/// Warning.
	/// </summary>
	Warning,
	/// <summary>
	/// Error.
	/// </summary>
	Error,
	/// <summary>
	/// Fatal.
	/// </summary>
	Fatal,
}
