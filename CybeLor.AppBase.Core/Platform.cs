using System;
using System.IO;

namespace CybeLor;

/// <summary>
/// Desktop environment of Linux.
/// </summary>
public enum LinuxDesktop
{
	/// <summary>
	/// Unknown.
	/// </summary>
	Unknown,
	/// <summary>
	/// GNOME.
	/// </summary>
	Gnome,
	/// <summary>
	/// KDE.
	/// </summary>
	KDE,
}


/// <summary>
/// Distribution of Linux.
/// </summary>
public enum LinuxDistribution
{
	/// <summary>
	/// Unknown.
	/// </summary>
	Unknown,
	/// <summary>
	/// Debian.
	/// </summary>
	Debian,
	/// <summary>
	/// Fedora.
	/// </summary>
	Fedora,
	/// <summary>
	/// Ubuntu.
	/// </summary>
	Ubuntu,
}


/// <summary>
/// Information of current platform.
/// </summary>
public static class Platform
{
	// Static fields.
	static readonly Lazy<LinuxDesktop> linuxDesktop = new(() =>
	{
		var desktop = Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "";
		if (desktop.Contains("GNOME", StringComparison.OrdinalIgnoreCase))
			return LinuxDesktop.Gnome;
		if (desktop.Contains("KDE", StringComparison.OrdinalIgnoreCase))
			return LinuxDesktop.KDE;
		return LinuxDesktop.Unknown;
	});
	static readonly Lazy<LinuxDistribution> linuxDistribution = new(() =>
	{
		// ID in os-release names the distribution, e.g. "ID=debian".
		var id = Global.RunOrDefault(() => Array.Find(File.ReadAllLines("/etc/os-release"), it => it.StartsWith("ID="))?[3..].Trim('"'));
		return id switch
		{
			"debian" => LinuxDistribution.Debian,
			"fedora" => LinuxDistribution.Fedora,
			"ubuntu" => LinuxDistribution.Ubuntu,
			_ => LinuxDistribution.Unknown,
		};
	});


	/// <summary>
	/// Check whether current platform is Linux or not.
	/// </summary>
	public static bool IsLinux => OperatingSystem.IsLinux();


	/// <summary>
	/// Check whether current platform is macOS or not.
	/// </summary>
	public static bool IsMacOS => OperatingSystem.IsMacOS();


	/// <summary>
	/// Check whether current platform is Windows or not.
	/// </summary>
	public static bool IsWindows => OperatingSystem.IsWindows();


	/// <summary>
	/// Get desktop environment of Linux.
	/// </summary>
	public static LinuxDesktop LinuxDesktop => IsLinux ? linuxDesktop.Value : LinuxDesktop.Unknown;


	/// <summary>
	/// Get distribution of Linux.
	/// </summary>
	public static LinuxDistribution LinuxDistribution => IsLinux ? linuxDistribution.Value : LinuxDistribution.Unknown;
}
