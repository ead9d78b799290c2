/*
 * Runs the built bridge program as a child process to check its command-line options, exit codes
 * and messages, and a whole stdin session answered without any viewer. It reuses Init,
 * Initialized, Call and ErrorName from BridgeSessionTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static CybeLor.Tests.McpBridge.BridgeSessionTests;

namespace CybeLor.Tests.McpBridge;

public class ProgramTests
{
    // Runs the built bridge (copied beside the tests) with the given stdin.
    static async Task<(int Code, string Out, string Err)> RunBridgeAsync(string stdin, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mcp.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Reading stdout and stderr starts before stdin is written, so the child cannot block on a
        // full output pipe while the test is blocked writing.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(stdin);
        // Closing stdin is the end of input that lets the bridge exit.
        process.StandardInput.Close();
        // A bridge still running after 30 seconds fails the test with TimeoutException.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return (process.ExitCode, await stdout, await stderr);
    }

    [Theory]
    [InlineData("--help", 0, "Usage: mcp")]
    [InlineData("-h", 0, "Usage: mcp")]
    [InlineData("--version", 0, "1.0.0.0")]
    [InlineData("--bogus", 1, "unknown argument '--bogus'")]
    [InlineData("--target", 1, "--target requires a path")]
    [InlineData("--target /no/such/ULogViewer", 1, "Cannot locate ULogViewer")]
    [InlineData("", 1, "Cannot locate ULogViewer")] // nothing named ULogViewer beside the bridge
    public async Task Options(string args, int code, string text)
    {
        // With RemoveEmptyEntries, the empty case becomes no arguments at all, and "--target"
        // alone becomes an option without its path.
        var result = await RunBridgeAsync("", args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(code, result.Code);
        // Output and error are joined, since the case does not fix which stream carries the text.
        Assert.Contains(text, result.Out + result.Err);
    }

    [Fact]
    public async Task WithoutViewer_AnswersLocallyAndFailsCalls()
    {
        // The test assembly is an existing target file for which no viewer listens.
        var stdin = string.Join("\n", Init, Initialized, """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""", Call(3), "not json") + "\n";
        var result = await RunBridgeAsync(stdin, "--target", typeof(ProgramTests).Assembly.Location);
        // End of stdin ends the bridge with 0 even though a call failed and one line was not JSON.
        Assert.Equal(0, result.Code);
        // notifications/initialized gets no line.
        var lines = result.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Five input lines give four answers, in input order: initialize, tools/list, call 3 and
        // the parse error.
        Assert.Equal(4, lines.Length);
        Assert.Equal("ULogViewer", JsonDocument.Parse(lines[0]).RootElement.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        var tools = JsonDocument.Parse(lines[1]).RootElement.GetProperty("result").GetProperty("tools").EnumerateArray();
        // tools/list is answered with both tools even though no viewer is running.
        Assert.Equal(["list_sessions", "select_session"], tools.Select(t => t.GetProperty("name").GetString()));
        Assert.Equal("ulogviewer_not_running", ErrorName(lines[2]));
        Assert.Equal("parse_error", ErrorName(lines[3], -32700));
        // A line that could not be parsed has no id to echo, so its error carries a null id.
        Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(lines[3]).RootElement.GetProperty("id").ValueKind);
    }
}
