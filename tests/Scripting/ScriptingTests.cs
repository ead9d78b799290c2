using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.Tests.Scripting;

/// <summary>
/// Tests of the scripting part as the example's "scripts" job starts it.
/// </summary>
public class ScriptingTests
{
	// Asking for the script service runs the native-library check, which ends the process here
	// because the genuine library is not present. The job runs in a child process for that reason.
	[Fact]
	public async Task ScriptsJobStopsAtNativeLibraryCheck()
	{
		// The example opens its main window before the job, so it needs a display.
		var hasDisplay = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
		var info = new ProcessStartInfo(hasDisplay ? "dotnet" : "xvfb-run")
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		if (!hasDisplay)
		{
			info.ArgumentList.Add("-a");
			info.ArgumentList.Add("dotnet");
		}
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
		info.ArgumentList.Add("scripts");
		using var process = Process.Start(info)!;
		var stdout = process.StandardOutput.ReadToEndAsync();
		var stderr = process.StandardError.ReadToEndAsync();
		try
		{
			await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
		}
		finally
		{
			if (!process.HasExited)
				process.Kill(true);
		}
		Assert.NotEqual(0, process.ExitCode);
		Assert.Contains("Native library not found.", await stdout + await stderr);
	}
}
