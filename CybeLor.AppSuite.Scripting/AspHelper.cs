/*
 * Finds, checks and loads a native library for the current platform, then stores four of its
 * exported functions in static pointer fields. LoadNativeLibrary searches the calling assembly's
 * directory and its runtimes/<platform>/native subfolder. It compares the file's lowercase hex
 * SHA-256 with the expected value for the OS and architecture. Any missing file, mismatch or
 * missing export ends the process through Environment.FailFast. Prepare queues the load on the
 * thread pool, and isNativeLibraryLoaded with nativeLibraryLock keep repeated or concurrent calls
 * from loading twice.
 */
using CybeLor.Collections;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace CybeLor.AppSuite;

/// <summary>
/// Predefined APIs from third party.
/// </summary>
static partial class AspHelper
{
	[Obfuscation(Exclude = false)]
	static nint beginScriptContextFunction;
	[Obfuscation(Exclude = false)]
	static nint checkScriptContextFunction;
	[Obfuscation(Exclude = false)]
	static nint endScriptContextFunction;
	[Obfuscation(Exclude = false)]
	static readonly IDictionary<string, string> expectedNativeLibSHA256s;
	[Obfuscation(Exclude = false)]
	static nint hashStateFunction;
	[Obfuscation(Exclude = false)]
	static bool isNativeLibraryLoaded;
	static readonly ILogger? logger;
	[Obfuscation(Exclude = false)]
	static readonly Lock nativeLibraryLock;
	[Obfuscation(Exclude = false)]
	static void LoadNativeLibrary()
	{
		// The flag is checked before and again after taking the lock, so callers that lose the
		// race return without loading again.
		if (isNativeLibraryLoaded)
			return;
		using var _ = nativeLibraryLock.EnterScope();
		if (isNativeLibraryLoaded)
			return;
		
		// load directories
		var codeBase = Assembly.GetCallingAssembly().GetName().CodeBase;
		var baseDirs = new List<string>();
		if (!string.IsNullOrEmpty(codeBase) && codeBase.StartsWith("file://") && codeBase.Length > 7)
		{
			var baseDir = Platform.IsWindows ? Path.GetDirectoryName(codeBase[8..].Replace('/', '\\')) : Path.GetDirectoryName(codeBase[7..]);
			if (!string.IsNullOrEmpty(baseDir))
				baseDirs.Add(baseDir);
		}
		string rid;
		if (baseDirs.IsNotEmpty())
		{
			var os = Platform.IsWindows ? "win" : (Platform.IsMacOS ? "osx" : "linux");
			var arch = RuntimeInformation.OSArchitecture switch
			{
				Architecture.X86 => $"{os}-x86",
				Architecture.X64 => $"{os}-x64",
				Architecture.Arm64 => $"{os}-arm64",
				_ => "",
			};
			// The assembly directory stays first in the list, so a library beside the assembly is
			// chosen over the runtimes copy.
			baseDirs.Add(Path.Combine(baseDirs[0], "runtimes", arch, "native"));
			// rid receives the expected checksum for this platform key, not an identifier.
			expectedNativeLibSHA256s.TryGetValue(arch, out rid!);
		}
		else
		{
			Environment.FailFast("Unable to locate directory contains the assembly.");
			rid = "";
		}

		// find library
		string libName;
		if (Platform.IsWindows)
			libName = "AspHelper.dll";
		else if (Platform.IsMacOS)
			libName = "libAspHelper.dylib";
		else
			libName = "libAspHelper.so";
		string? nativeLibPath = null;
		string? checksum = null;
		foreach (var baseDir in baseDirs)
		{
			var testLibPath = Path.Combine(baseDir, libName);
			// An exception from File.Exists counts as the file being absent.
			if (Global.RunOrDefault(() => File.Exists(testLibPath), false))
			{
				try
				{
					// An empty expected value skips hashing and sets checksum to empty, so the
					// later comparison still matches.
					if (rid != "")
					{
						using var stream = new FileStream(testLibPath, FileMode.Open, FileAccess.Read, FileShare.Read);
						using var sha = SHA256.Create();
						checksum = Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
					}
					else
						checksum = "";
				}
#pragma warning disable CS0168
				catch (Exception ex)
				{
					logger?.LogError(ex, "Failed to calculate checksum of {path}", testLibPath);
					// A file that cannot be read is logged, and the next directory is tried.
					continue;
				}
#pragma warning restore CS0168
				nativeLibPath = testLibPath;
				break;
			}
		}
		if (string.IsNullOrEmpty(nativeLibPath))
			Environment.FailFast("Native library not found.");
		// The expected value must equal the computed lowercase hex digest exactly.
		if (rid != checksum)
			Environment.FailFast("Incorrect native library.");
		
		// load library
		if (!NativeLibrary.TryLoad(nativeLibPath, out var libraryHandle))
			Environment.FailFast("Unable to load native library.");
		// All four exports must resolve; the short-circuit stops at the first one that is missing.
		if (!NativeLibrary.TryGetExport(libraryHandle, "BeginScriptContext", out beginScriptContextFunction)
			|| !NativeLibrary.TryGetExport(libraryHandle, "CheckScriptContext", out checkScriptContextFunction)
			|| !NativeLibrary.TryGetExport(libraryHandle, "EndScriptContext", out endScriptContextFunction)
			|| !NativeLibrary.TryGetExport(libraryHandle, "HashState", out hashStateFunction))
		{
			Environment.FailFast("Incorrect native library.");
		}
		// The flag is set only after every export resolved, so true means all four pointer fields
		// were assigned.
		isNativeLibraryLoaded = true;
	}

	/// <summary>
	/// Trigger loading 3rd-party native library in background.
	/// </summary>
	public static void Prepare()
	{
		// This returns at once, and a queued item that runs after another load has finished
		// returns at its first check.
		if (!isNativeLibraryLoaded)
			ThreadPool.QueueUserWorkItem(_ => LoadNativeLibrary());
	}

	// Static initializer.
	static AspHelper()
	{
		expectedNativeLibSHA256s = new Dictionary<string, string>
		{
			{ "linux-arm64", "c8809fa7b57ed0602c8767b64905c29f9605a355e68e14c74b3c7bb7e8d931a8" },
			{ "linux-x64", "8f782df6b804cfe73905294bc20c17514edda23a4184b2aec1f1580ddb324f58" },
			{ "osx-arm64", "" },
			{ "osx-x64", "" },
			{ "win-arm64", "91d0751a960516994c0aefafc0a9b3bdb1342f8df11702a410010a0ffcaaf70f" },
			{ "win-x64", "4683622fa65fa97413e136fc447628a618236e4cc66f20a8072aa70101bea410" },
			{ "win-x86", "dce169edf932f10bf6aec5b6c01209f06464530d40110cf0f6d573799738809f" },
		};
		// The logger is null when no application is current, and then checksum read errors are not
		// logged.
		logger = IAppSuiteApplication.CurrentOrNull?.LoggerFactory.CreateLogger(typeof(AspHelper));
		nativeLibraryLock = new Lock();
	}
}
