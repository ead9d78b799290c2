/*
 * Drives a BridgeSession over in-memory standard streams against a named pipe server that plays
 * the viewer. The tests check that initialize is answered locally, that the first forwarded call
 * connects, sends the handshake and replays initialize, and how refused handshakes, disconnects
 * and lines over the 1 MiB cap are reported. Each test builds its own Harness and writes client
 * lines with SendAsync. It plays the viewer with AcceptAsync, HostReceiveAsync and HostSendAsync,
 * and reads the bridge's answers with ReceiveAsync. Init, Initialized, Call and ErrorName are
 * shared with ProgramTests.
 */
using CybeLor.ULogViewer.McpBridge;
using System;
using System.IO;
using System.IO.Pipelines;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.Tests.McpBridge;

public class BridgeSessionTests
{
    internal const string Init = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26","capabilities":{},"clientInfo":{"name":"test"}}}""";
    internal const string Initialized = """{"jsonrpc":"2.0","method":"notifications/initialized"}""";
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds a list_sessions call with the given id; for example, Call(3) contains "id":3, and the
    /// tests match each answer to its call by that id.
    /// </summary>
    internal static string Call(int id) => """{"jsonrpc":"2.0","id":""" + id + ""","method":"tools/call","params":{"name":"list_sessions","arguments":{}}}""";

    // Error name of a JSON-RPC error line, after checking it is the bridge's server error.
    internal static string ErrorName(string line, int code = -32000)
    {
        // Throws if the line has no error object or no data.name, so a result line fails the test
        // instead of yielding a name.
        var error = JsonDocument.Parse(line).RootElement.GetProperty("error");
        Assert.Equal(code, error.GetProperty("code").GetInt32());
        return error.GetProperty("data").GetProperty("name").GetString()!;
    }

    static async Task WriteLineAsync(Stream stream, string line)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        await stream.FlushAsync();
    }

    // A bridge session on in-memory stdin/stdout, and a fake viewer listening on the pipe of a unique target path.
    sealed class Harness : IAsyncDisposable
    {
        readonly Pipe stdin = new();
        readonly StreamReader stdout;
        readonly Task run;
        StreamReader? hostReader;

        public Harness()
        {
            // A fresh directory name under the temp path gives each Harness its own pipe name; the
            // harness itself does not create this path.
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ULogViewer");
            // The server is created before the session starts, but nothing accepts a connection
            // until AcceptAsync.
            this.Host = new NamedPipeServerStream(PipeNaming.ComputePipeName(target), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
            var output = new Pipe();
            this.stdout = new StreamReader(output.Reader.AsStream());
            // The session reads stdin from one Pipe and writes to another Pipe, whose reader backs
            // stdout, so the test reaches the session only through these streams.
            var session = new BridgeSession(target, this.stdin.Reader.AsStream(), output.Writer.AsStream());
            // Runs on the thread pool so the constructor returns; DisposeAsync awaits this task,
            // so a fault of RunAsync surfaces there.
            this.run = Task.Run(() => session.RunAsync(CancellationToken.None));
        }

        public NamedPipeServerStream Host { get; }

        public Task SendAsync(string line) => WriteLineAsync(this.stdin.Writer.AsStream(), line);

        /// <summary>
        /// Throws TimeoutException after 10 seconds, so a missing answer fails the test instead of
        /// hanging it.
        /// </summary>
        public async Task<string> ReceiveAsync() => (await this.stdout.ReadLineAsync().WaitAsync(Timeout))!;

        // Accepts the bridge's connection and writes the given handshake line.
        public async Task AcceptAsync(string handshake)
        {
            await this.Host.WaitForConnectionAsync().WaitAsync(Timeout);
            // The reader is made only after the connection, so HostReceiveAsync may only follow
            // AcceptAsync.
            this.hostReader = new StreamReader(this.Host);
            await WriteLineAsync(this.Host, handshake);
        }

        public async Task<JsonElement> HostReceiveAsync() =>
            JsonDocument.Parse((await this.hostReader!.ReadLineAsync().WaitAsync(Timeout))!).RootElement;

        public Task HostSendAsync(string line) => WriteLineAsync(this.Host, line);

        public async ValueTask DisposeAsync()
        {
            // Completing stdin gives the session its end of input so that RunAsync can return; if
            // it is still running after 10 seconds, the wait throws.
            await this.stdin.Writer.CompleteAsync();
            await this.Host.DisposeAsync();
            await this.run.WaitAsync(Timeout);
        }
    }

    [Fact]
    public async Task RunningViewer_GetsHandshakeReplayAndForwardedCalls_UntilItGoesAway()
    {
        await using var h = new Harness();
        await h.SendAsync(Init);
        // Nothing has accepted on Host yet, so the bridge answers initialize itself.
        Assert.Contains("\"serverInfo\"", await h.ReceiveAsync());
        await h.SendAsync(Initialized);

        // The first forwarded call connects: handshake, then the replayed initialize, whose answer is dropped.
        await h.SendAsync(Call(2));
        await h.AcceptAsync("""{"protocol":"ulogviewer-mcp","version":1}""");
        var handshake = await h.HostReceiveAsync();
        Assert.Equal("ulogviewer-mcp", handshake.GetProperty("protocol").GetString());
        Assert.Equal(1, handshake.GetProperty("version").GetInt32());
        // The replay carries the client's own initialize, with its clientInfo, so the viewer sees
        // the same client details.
        var replay = await h.HostReceiveAsync();
        Assert.Equal("initialize", replay.GetProperty("method").GetString());
        Assert.Equal("test", replay.GetProperty("params").GetProperty("clientInfo").GetProperty("name").GetString());
        // The id is taken from the replay rather than assumed, since the bridge chooses it.
        await h.HostSendAsync("""{"jsonrpc":"2.0","id":""" + replay.GetProperty("id") + ""","result":{}}""");
        Assert.Equal(2, (await h.HostReceiveAsync()).GetProperty("id").GetInt32());
        const string answer = """{"jsonrpc":"2.0","id":2,"result":{"content":[]}}""";
        await h.HostSendAsync(answer);
        // The relayed answer and the list_changed notification race each other.
        var lines = new[] { await h.ReceiveAsync(), await h.ReceiveAsync() };
        // Matching the whole line checks that the answer is relayed unchanged.
        Assert.Contains(answer, lines);
        Assert.Contains("""{"jsonrpc":"2.0","method":"notifications/tools/list_changed"}""", lines);

        // Call 3 is pending when the viewer goes away, and is answered with no further request; call 4 finds no viewer.
        await h.SendAsync(Call(3));
        Assert.Equal(3, (await h.HostReceiveAsync()).GetProperty("id").GetInt32());
        // Disposing the server side breaks the pipe while call 3 is still outstanding.
        await h.Host.DisposeAsync();
        var disconnected = await h.ReceiveAsync();
        Assert.Equal("ulogviewer_disconnected", ErrorName(disconnected));
        Assert.Contains("\"id\":3", disconnected);
        await h.SendAsync(Call(4));
        // With the server gone, call 4 gets a different error name than the pending call 3.
        Assert.Equal("ulogviewer_not_running", ErrorName(await h.ReceiveAsync()));
    }

    // A response line over the 1 MiB cap ends the connection, and the pending call is answered.
    [Fact]
    public async Task OversizedResponse_AnswersPendingCallWithDisconnect()
    {
        await using var h = new Harness();
        await h.SendAsync(Call(1));
        await h.AcceptAsync("""{"protocol":"ulogviewer-mcp","version":1}""");
        await h.HostReceiveAsync();
        // No initialize was sent in this test, so the second line the viewer reads is the call
        // itself, not a replay.
        Assert.Equal(1, (await h.HostReceiveAsync()).GetProperty("id").GetInt32());
        // The line is 1,048,576 letters plus the JSON around them, so it is longer than the cap.
        await h.HostSendAsync("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"text\":\"" + new string('a', 1024 * 1024) + "\"}}");
        // The disconnect error may be either of the two lines read.
        var lines = new[] { await h.ReceiveAsync(), await h.ReceiveAsync() };
        Assert.Contains(lines, l => l.Contains("\"error\"") && ErrorName(l) == "ulogviewer_disconnected");
    }

    [Theory]
    [InlineData("""{"protocol":"ulogviewer-mcp","error":"too-many-clients","message":"Busy."}""", "ulogviewer_too_many_clients")]
    [InlineData("""{"protocol":"ulogviewer-mcp","version":2}""", "ulogviewer_version_mismatch")]
    [InlineData("hello", "ulogviewer_handshake_failed")]
    public async Task RefusedOrOddHandshake_FailsTheCall(string handshake, string name)
    {
        await using var h = new Harness();
        await h.SendAsync(Call(1));
        // The bridge reads this line as the handshake: a refusal, another version and a line that
        // is not JSON each fail call 1 with their own error name.
        await h.AcceptAsync(handshake);
        Assert.Equal(name, ErrorName(await h.ReceiveAsync()));
    }

    [Fact]
    public async Task LineOfOneMiB_IsRead_LongerLineThrows()
    {
        const int cap = 1024 * 1024;
        // Bytes 0 to cap-1 form a line of exactly cap letters, ended by the newline at index cap;
        // the remaining cap+1 bytes (1,048,577 letters) have no newline and overrun the cap.
        var input = new byte[2 * cap + 2];
        Array.Fill(input, (byte)'a');
        input[cap] = (byte)'\n';
        var output = new MemoryStream();
        // No line here is forwarded, so no viewer pipe is needed.
        var session = new BridgeSession("ULogViewer", new MemoryStream(input), output);
        // The first line is read and answered as a parse error; reading the second one throws.
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RunAsync(CancellationToken.None));
        // Parsing the whole output as one document also shows that nothing else was written.
        Assert.Equal("parse_error", ErrorName(Encoding.UTF8.GetString(output.ToArray()), -32700));
    }
}
