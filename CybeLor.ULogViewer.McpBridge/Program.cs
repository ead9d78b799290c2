/*
 * Entry point of the MCP bridge: it parses command-line options, locates the ULogViewer executable
 * and hands standard input and output to a BridgeSession that runs until cancelled. Argument and
 * lookup failures print to standard error and exit with code 1. Help, version, normal completion
 * and Ctrl+C exit with code 0.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.ULogViewer.McpBridge;

internal static class Program
{
    /// <summary>
    /// Configuration name passed to confstr in both calls of TryGetDarwinUserTempDir.
    /// </summary>
    private const int DarwinUserTempDirConfStrId = 65537;
    private const int ExitArgError = 1;
    private const int ExitOk = 0;

    private static async Task<int> Main(string[] args)
    {
        string? explicitTarget = null;
        // Options are read left to right, so the first help, version or unknown argument decides
        // the outcome; a repeated --target keeps the last path.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--help":
                case "-h":
                    PrintHelp(Console.Out);
                    return ExitOk;
                case "--version":
                    PrintVersion();
                    return ExitOk;
                case "--target":
                    // --target consumes the next argument, so a --target at the end fails with
                    // exit code 1.
                    if (i + 1 >= args.Length)
                    {
                        Console.Error.WriteLine("Error: --target requires a path argument.");
                        PrintHelp(Console.Error);
                        return ExitArgError;
                    }
                    explicitTarget = args[++i];
                    break;
                default:
                    Console.Error.WriteLine($"Error: unknown argument '{args[i]}'.");
                    PrintHelp(Console.Error);
                    return ExitArgError;
            }
        }

        // On macOS, make TMPDIR point to the per-user temp dir so that the bridge
        // and the target compute the same pipe directory.
        EnsureUserTempDirOnMacOS();

        // A null result covers both a --target file that does not exist and no ULogViewer found
        // next to the bridge.
        var targetPath = ResolveTarget(explicitTarget);
        if (targetPath == null)
        {
            Console.Error.WriteLine("Cannot locate ULogViewer executable. Pass --target <path-to-ULogViewer-executable>.");
            return ExitArgError;
        }

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel stops Ctrl+C from killing the process; the token stops RunAsync
        // instead, and the cancellation exception becomes exit code 0.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            var session = new BridgeSession(
                targetPath,
                Console.OpenStandardInput(),
                Console.OpenStandardOutput());
            await session.RunAsync(cts.Token);
            return ExitOk;
        }
        catch (OperationCanceledException)
        {
            return ExitOk;
        }
    }

    private static void EnsureUserTempDirOnMacOS()
    {
        if (!OperatingSystem.IsMacOS())
            return;
        // An existing non-empty TMPDIR is left as is; an unset or empty one is replaced only when
        // a directory could be read.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TMPDIR")))
            return;

        var userTempDir = TryGetDarwinUserTempDir();
        if (!string.IsNullOrEmpty(userTempDir))
            Environment.SetEnvironmentVariable("TMPDIR", userTempDir);
    }

    private static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine("Usage: mcp [options]");
        writer.WriteLine();
        writer.WriteLine("Bridges Model Context Protocol (MCP) stdio clients to a running ULogViewer");
        writer.WriteLine("instance over a local named pipe.");
        writer.WriteLine();
        writer.WriteLine("Options:");
        writer.WriteLine("  --target <path>   Path to the ULogViewer executable.");
        writer.WriteLine("                    If omitted, looks for ULogViewer[.exe] next to the bridge.");
        writer.WriteLine("  --version         Print bridge version and exit.");
        writer.WriteLine("  --help, -h        Print this help and exit.");
        writer.WriteLine();
        writer.WriteLine("Exit codes:");
        writer.WriteLine("  0   Clean shutdown (stdin closed by the MCP client, or Ctrl+C).");
        writer.WriteLine("  1   Argument or target-resolution error.");
        writer.WriteLine();
        writer.WriteLine("When ULogViewer is not running, the bridge keeps the MCP client connection");
        writer.WriteLine("alive and answers initialize / tools/list locally; tool calls return a");
        writer.WriteLine("JSON-RPC error to the client until ULogViewer is launched.");
    }

    private static void PrintVersion()
    {
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";
        Console.Out.WriteLine(version);
    }

    private static string? ResolveTarget(string? explicitTarget)
    {
        // An explicit path is resolved against the current directory; if no file exists there,
        // null is returned with no fallback to the bridge's own folder.
        if (explicitTarget != null)
        {
            var explicitFull = Path.GetFullPath(explicitTarget);
            return File.Exists(explicitFull) ? explicitFull : null;
        }

        var dir = AppContext.BaseDirectory;
        // The default is the platform's executable name in the bridge's base directory.
        var exeName = OperatingSystem.IsWindows() ? "ULogViewer.exe" : "ULogViewer";
        var candidate = Path.Combine(dir, exeName);
        return File.Exists(candidate) ? candidate : null;
    }

    private static string? TryGetDarwinUserTempDir()
    {
        try
        {
            // The first call passes no buffer and asks for the required size, which includes the
            // terminating NUL byte; zero means the value is unavailable.
            var size = confstr(DarwinUserTempDirConfStrId, null, UIntPtr.Zero);
            if (size == UIntPtr.Zero)
                return null;
            var buf = new byte[(int)size];
            var written = confstr(DarwinUserTempDirConfStrId, buf, size);
            // A zero result, or one larger than the buffer, means the second call failed or the
            // value grew, so nothing is returned.
            if (written == UIntPtr.Zero || written.ToUInt64() > size.ToUInt64())
                return null;
            // Drops the trailing NUL: for a 30-character path confstr reports 31, and 30 bytes are
            // decoded.
            return Encoding.UTF8.GetString(buf, 0, (int)written - 1);
        }
        catch
        {
            // libc not available in this process or unexpected error.
            return null;
        }
    }

    [DllImport("libc", EntryPoint = "confstr", SetLastError = true)]
    private static extern UIntPtr confstr(int name, byte[]? buf, UIntPtr len);
}
