using CybeLor.ULogViewer.Mcp.Ipc.Messages;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;

namespace CybeLor.ULogViewer.McpBridge;

/// <summary>
/// Per-process I/O pump that owns stdin/stdout, the named-pipe lifecycle, the NDJSON line cap,
/// and per-request id tracking. One instance per <c>ULogViewer.McpBridge</c> process; never
/// reused across CLI invocations.
/// <para>
/// Pipe connection is established lazily on the first request that needs ULogViewer
/// (<c>tools/list</c> or any forwarded method). Startup never blocks on whether ULogViewer is running.
/// <c>initialize</c> and <c>notifications/initialized</c> are always answered locally, and
/// <c>tools/list</c> falls back to the bundled catalog when no connection can be made.
/// </para>
/// </summary>
internal sealed class BridgeSession
{
    // Human-readable guidance the bridge surfaces through MCP `initialize.instructions`.
    // The word "session" inside this server refers to a tab in the ULogViewer UI, so
    // the client is asked to prefer "tab" when talking to the user.
    private const string InitializeInstructions =
        "Each `session` referenced by these tools is shown to the user as a tab in the "
        + "ULogViewer UI. Prefer the word \"tab\" over \"session\" when communicating "
        + "with the user.";

    // JSON-RPC error code used when the bridge has no live pipe session — typically because
    // ULogViewer has not been launched yet. Reserved in the JSON-RPC -32000..-32099 server-error
    // band for implementation-defined errors; distinct from -32603 (Internal error).
    private const int JsonRpcServerError = -32000;

    // Protocol name expected in the handshake line ULogViewer writes first on the pipe, and
    // sent back in the bridge-side handshake.
    private const string McpProtocol = "ulogviewer-mcp";

    // Wire protocol version the bridge speaks. A handshake advertising a different version
    // is rejected with `ulogviewer_version_mismatch`.
    private const int WireProtocolVersion = 1;

    // Hard cap on a single NDJSON line. 1 MiB is comfortably larger than any plausible MCP
    // request or response and bounds the per-line allocation in the reader loop.
    private const int MaxLineBytes = 1024 * 1024;

    // The MCP `protocolVersion` string we advertise back to clients in synthesised initialize
    // responses, and the default used when replaying `initialize` if the client sent none.
    private const string SyntheticProtocolVersion = "2024-11-05";

    // Pipe-connect timeout per lazy-connect attempt. A non-zero value lets the bridge survive
    // a freshly-restarted ULogViewer (the pipe takes a moment to come back up); short enough
    // that a still-absent GUI fails fast and surfaces the friendly error.
    private const int PipeConnectTimeout = 500;

    // How long the reader task gets to exit cleanly after its cancellation is signalled.
    // If it doesn't exit in time we stop waiting and let the orphaned task run on its own
    // (its pipe handle is disposed right after, so it can't do any further harm).
    private const int PipeReaderShutdownTimeout = 1000;

    // The bundled MCP tool catalog lives in an embedded JSON resource. It is loaded and
    // re-serialised once at type-init time, then spliced into the synthesised `tools/list`
    // response as the `result` body.
    private static readonly JsonElement emptyObjectElement = CreateEmptyObjectElement();
    /// <summary>
    /// Static initializers run in text order, so emptyObjectElement is ready before any instance
    /// field or constructor reads it.
    /// </summary>
    private static readonly string toolListResultBody = LoadEmbeddedToolListBody();

    // JSON-RPC error code for "the JSON the bridge received wasn't parseable."
    private const int JsonRpcParseError = -32700;

    // Resource loading helpers ---------------------------------------------

    private static JsonElement CreateEmptyObjectElement()
    {
        // Parsed once and cloned, so every default identity shares one immutable element.
        using var doc = JsonDocument.Parse("{}");
        // The clone outlives the using-dispose so the caller can store it on a long-lived field.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Runs once in the static initializer. A missing resource throws there and makes the whole
    /// type unusable, not only tools/list.
    /// </summary>
    private static string LoadEmbeddedToolListBody()
    {
        var assembly = typeof(BridgeSession).Assembly;
        using var s = assembly.GetManifestResourceStream(
            "CybeLor.ULogViewer.McpBridge.McpToolList.json")
            ?? throw new InvalidOperationException(
                "Embedded resource 'McpToolList.json' was not found.");
        using var doc = JsonDocument.Parse(s);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            // Rewriting through Utf8JsonWriter produces compact JSON with no newlines, which the
            // NDJSON line framing requires.
            doc.RootElement.WriteTo(writer);
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    // MCP client identity captured from the `initialize` request the MCP host sent us.
    // Stored by deep-clone so the source document can be disposed, and used at lazy-connect
    // time to replay a matching `initialize` against the freshly opened pipe (see
    // `TryLazyConnectAsync`). `hasCapturedClient` tells whether the host has initialized yet.
    private JsonElement clientCapabilities = emptyObjectElement;
    private JsonElement clientInfo = emptyObjectElement;
    private bool hasCapturedClient;
    private NamedPipeClientStream? pipe;
    private CancellationTokenSource? pipeCts;
    /// <summary>
    /// Derived once from targetPath, so every reconnect targets the same pipe name.
    /// </summary>
    private readonly string pipeName;
    private Task? pipeReaderTask;
    private string clientProtocolVersion =
        SyntheticProtocolVersion;
    // Source of ids for replayed `initialize` requests sent in `TryLazyConnectAsync`.
    private static long nextReplayId;
    private readonly ConcurrentDictionary<string, JsonElement> outstandingIds =
        new ConcurrentDictionary<string, JsonElement>();
    // Id of the replayed `initialize` whose response `HandlePipeLineAsync` must drop.
    private long? replayId;
    // SemaphoreSlim rather than `lock` because the lock is held across awaits, which a
    // synchronous `lock` body cannot do.
    private readonly SemaphoreSlim stdoutLock = new SemaphoreSlim(1, 1);
    private readonly Stream stdin;
    private readonly Stream stdout;
    private readonly string targetPath;

    public BridgeSession(string targetPath, Stream stdin, Stream stdout)
    {
        this.targetPath = targetPath;
        this.pipeName = PipeNaming.ComputePipeName(targetPath);
        this.stdin = stdin;
        this.stdout = stdout;
        // Default identity blobs used until an `initialize` request from the host has been captured.
        this.clientCapabilities = emptyObjectElement;
        this.clientInfo = emptyObjectElement;
    }
    // ----------------------------------------------------------------------
    // Client → bridge message routing
    // ----------------------------------------------------------------------
    /// <summary>
    /// Extracts the host's MCP identity (protocol version, capabilities, client info) from an
    /// `initialize` request body so the lazy-connect path can replay it against ULogViewer.
    /// </summary>
    private void CaptureClientFromInitialize(JsonElement root)
    {
        // If params is missing or not an object, nothing is captured and hasCapturedClient stays
        // false, so a later lazy connect skips the replayed initialize entirely.
        if (!root.TryGetProperty("params", out var paramsProp) || paramsProp.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (paramsProp.TryGetProperty("protocolVersion", out var pv)
            && pv.ValueKind == JsonValueKind.String)
        {
            var s = pv.GetString();
            if (!string.IsNullOrEmpty(s))
            {
                // An empty or null protocolVersion keeps the earlier value, which starts as
                // SyntheticProtocolVersion, so the replay never sends an empty version.
                clientProtocolVersion = s;
            }
        }
        if (paramsProp.TryGetProperty("capabilities", out var cap))
        {
            // Clone so the `using var doc` scope can release the original document
            // without invalidating our long-lived snapshot.
            clientCapabilities = cap.Clone();
        }
        if (paramsProp.TryGetProperty("clientInfo", out var ci))
        {
            clientInfo = ci.Clone();
        }

        // Set even when params had none of the three fields; the replay then sends the defaults.
        hasCapturedClient = true;
    }

    private async Task HandleClientLineAsync(string line, CancellationToken ct)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            // Unparseable JSON. When the pipe is connected, forward the raw line verbatim and
            // let ULogViewer produce its own parse error. Otherwise answer with a synthetic
            // `-32700` without attempting to connect for a known-bad line.
            if (pipe is not null)
            {
                // The raw line is forwarded without id tracking, since no id could be read from
                // it, so a disconnect cannot answer it later.
                await ForwardLineToPipeAsync(line, null, ct).ConfigureAwait(false);
            }
            else
            {
                // No connect attempt is made here, so a malformed line never costs the connect
                // timeout.
                await WriteSyntheticParseErrorAsync(ct).ConfigureAwait(false);
            }
            return;
        }

        using (doc)
        {
            var root = doc.RootElement;
            // id is kept in whatever JSON kind the host sent (number, string or null) and later
            // echoed by raw text.
            JsonElement? id = null;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("id", out var idProp))
            {
                id = idProp;
            }

            string? method = null;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("method", out var methodProp)
                && methodProp.ValueKind == JsonValueKind.String)
            {
                method = methodProp.GetString();
            }

            // A message without a string method is treated as a response and forwarded as is. With
            // no pipe there is nobody to route it to, so it is dropped without reply.
            if (method is null)
            {
                // Response (id-bearing, no method) — let ULogViewer route it back.
                if (pipe is not null)
                {
                    await ForwardLineToPipeAsync(line, null, ct).ConfigureAwait(false);
                }
                return;
            }

            switch (method)
            {
                case "initialize":
                    // Capture the host's identity (clientInfo / capabilities) so the
                    // lazy-connect replay can send it to ULogViewer later.
                    CaptureClientFromInitialize(root);

                    // Always answer synthetically; never forward, never require a live pipe.
                    if (id.HasValue)
                    {
                        await WriteSyntheticInitializeResponseAsync(id.Value, ct).ConfigureAwait(false);
                    }
                    break;

                case "notifications/initialized":
                    // No id, no response — fast-swallow regardless of pipe state.
                    break;

                case "tools/list":
                    await HandleToolsListAsync(line, id, ct).ConfigureAwait(false);
                    break;

                default:
                    await HandleForwardAsync(line, id, ct).ConfigureAwait(false);
                    break;
            }
        }
    }

    private async Task HandleForwardAsync(string line, JsonElement? idElement, CancellationToken ct)
    {
        if (pipe is not null)
        {
            await ForwardLineToPipeAsync(line, idElement, ct).ConfigureAwait(false);
            return;
        }

        // Unconnected → try to connect now; on failure return a JSON-RPC error describing why.
        var connectResult = await TryLazyConnectAsync(ct).ConfigureAwait(false);
        if (connectResult is not null)
        {
            if (idElement.HasValue)
            {
                // A notification that triggers a failed connect gets no reply, because JSON-RPC
                // gives it no id to answer.
                await WriteJsonRpcErrorAsync(
                    idElement.Value,
                    JsonRpcServerError,
                    connectResult.Value.Message,
                    connectResult.Value.Name,
                    ct).ConfigureAwait(false);
            }
            return;
        }

        await ForwardLineToPipeAsync(line, idElement, ct).ConfigureAwait(false);

        // Tell the host that the tool catalog may have changed now that ULogViewer is
        // connected, so it re-requests `tools/list` from the live application.
        await WriteToolsListChangedNotificationAsync(ct).ConfigureAwait(false);
    }

    private async Task HandleToolsListAsync(string line, JsonElement? idElement, CancellationToken ct)
    {
        if (pipe is not null)
        {
            await ForwardLineToPipeAsync(line, idElement, ct).ConfigureAwait(false);
            return;
        }

        var connectResult = await TryLazyConnectAsync(ct).ConfigureAwait(false);
        // Unlike other methods, a failed connect here does not produce an error. The host gets the
        // bundled catalog so tools stay visible while ULogViewer is down.
        if (connectResult is not null)
        {
            if (idElement.HasValue)
            {
                await WriteSyntheticToolsListAsync(idElement.Value, ct).ConfigureAwait(false);
            }
            return;
        }

        await ForwardLineToPipeAsync(line, idElement, ct).ConfigureAwait(false);
    }

    // ----------------------------------------------------------------------
    // ULogViewer → bridge message routing
    // ----------------------------------------------------------------------

    private async Task HandlePipeLineAsync(string line, CancellationToken ct)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            // Unparseable line from app — emit raw and move on.
            await WriteStdoutLineAsync(line, ct).ConfigureAwait(false);
            return;
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("id", out var idProp))
            {
                if (replayId.HasValue)
                {
                    // Only numeric ids are compared, because the replay id is always a long from
                    // nextReplayId. A host request that reuses the same number while a replay is
                    // pending is dropped here as well.
                    if (idProp.ValueKind == JsonValueKind.Number
                        && idProp.TryGetInt64(out var idLong)
                        && idLong == replayId.GetValueOrDefault())
                    {
                        // Response to the replayed `initialize`; the host already received a
                        // synthetic one, so drop it.
                        replayId = null;
                        return;
                    }
                }

                // Remove from outstanding so we don't synthesize a duplicate later if the pipe drops.
                outstandingIds.TryRemove(idProp.GetRawText(), out _);
            }
        }

        await WriteStdoutLineAsync(line, ct).ConfigureAwait(false);
    }

    // ----------------------------------------------------------------------
    // Pipe reader
    // ----------------------------------------------------------------------

    /// <summary>
    /// Reader loop created per lazy-connect. Consumes lines from ULogViewer and either forwards
    /// them to stdout or drops the response to the replayed <c>initialize</c>. Exits when the
    /// pipe reaches EOF, fails, sends a line over the cap, or its cancellation token fires on
    /// transition to parked. Unless cancelled, it then parks the session itself.
    /// </summary>
    private async Task RunPipeReaderAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Each reader owns its pipe argument rather than reading this.pipe, so it keeps
                // working on the pipe it was started for even after the field is cleared.
                var line = await ReadLineAsync(pipe, ct).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }
                await HandlePipeLineAsync(line, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown / pipe close.
        }
        catch (IOException)
        {
            // Remote closed mid-read.
        }
        catch (InvalidDataException)
        {
            // Line over the cap; the rest of the stream can't be framed.
        }

        // ULogViewer went away or broke the framing: park so outstanding requests get the
        // disconnect error now. Parking waits for this reader, so it runs on its own task.
        if (!ct.IsCancellationRequested && ReferenceEquals(this.pipe, pipe))
        {
            _ = Task.Run(() => TransitionToParkedAsync(drainOutstanding: true));
        }
    }

    // ----------------------------------------------------------------------
    // Main loop
    // ----------------------------------------------------------------------

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line;
                try
                {
                    line = await ReadLineAsync(stdin, ct).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // stdin closed — the host has most likely gone away.
                    return;
                }
                if (line is null)
                {
                    // EOF on stdin means the host closed the stream. The loop ends normally and
                    // the pipe is parked.
                    break;
                }
                await HandleClientLineAsync(line, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation token fired — just exit.
        }
        finally
        {
            // Runs on every exit from the loop, including EOF, stdin IOException and cancellation,
            // so the pipe and reader are always released. An InvalidDataException from an
            // oversized stdin line is not caught and propagates out of RunAsync after this
            // cleanup.
            await TransitionToParkedAsync(drainOutstanding: false).ConfigureAwait(false);
        }
    }

    // ----------------------------------------------------------------------
    // Lazy pipe connection
    // ----------------------------------------------------------------------

    /// <summary>
    /// Opens <c>pipe</c>, completes the <c>{"protocol":"...","version":N}</c> handshake, and
    /// (if the host has already sent an <c>initialize</c>) replays that init against the new
    /// pipe. Returns <c>null</c> on success; returns a <c>(Name, Message)</c> tuple on any
    /// failure mode the bridge surfaces as a JSON-RPC error to the host:
    /// <list type="bullet">
    /// <item><description><c>ulogviewer_not_running</c> (connect timeout / not found / other
    ///   connect error) — tell the user to launch ULogViewer or check the path.</description></item>
    /// <item><description><c>ulogviewer_handshake_failed</c> (non-JSON or unexpected handshake)
    ///   — the target is not a ULogViewer MCP pipe.</description></item>
    /// <item><description><c>ulogviewer_version_mismatch</c> — the pipe speaks a different
    ///   wire-protocol version → tell the user to reinstall ULogViewer.</description></item>
    /// <item><description><c>ulogviewer_disconnected</c> (remote closed mid-handshake)
    ///   — distinct from <c>ulogviewer_not_running</c> because the connect succeeded.</description></item>
    /// <item><description><c>ulogviewer_*</c> derived from an <c>error</c> field in the handshake
    ///   — ULogViewer rejected the connection.</description></item>
    /// </list>
    /// </summary>
    private async Task<(string Name, string Message)?> TryLazyConnectAsync(CancellationToken ct)
    {
        // ---- 1. Open the pipe ------------------------------------------------
        var newPipe = new NamedPipeClientStream(
            ".", this.pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Bounded to PipeConnectTimeout milliseconds (500) per attempt, so each request made
            // while ULogViewer is absent waits at most about half a second before the error.
            await newPipe.ConnectAsync(PipeConnectTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            await newPipe.DisposeAsync().ConfigureAwait(false);
            return (
                "ulogviewer_not_running",
                $"ULogViewer is not running at '{this.targetPath}'. Please launch it first, then retry.");
        }
        catch (FileNotFoundException)
        {
            await newPipe.DisposeAsync().ConfigureAwait(false);
            return (
                "ulogviewer_not_running",
                $"ULogViewer is not running at '{this.targetPath}'. Please launch it first, then retry.");
        }
        catch (OperationCanceledException)
        {
            // Bridge is shutting down — propagate so RunAsync's finally can clean up.
            await newPipe.DisposeAsync().ConfigureAwait(false);
            // Only cancellation escapes. Every other connect failure becomes
            // ulogviewer_not_running, so the request loop keeps running.
            throw;
        }
        catch (Exception)
        {
            // Any other connect error. Treat as "not reachable" rather than emitting a generic
            // JSON-RPC -32603; the next request will retry.
            await newPipe.DisposeAsync().ConfigureAwait(false);
            return (
                "ulogviewer_not_running",
                $"ULogViewer is not running at '{this.targetPath}'. Please launch it first, then retry.");
        }

        // ---- 2. Wire handshake ----------------------------------------------
        var handshakeError = await RunWireHandshakeAsync(newPipe, ct).ConfigureAwait(false);
        if (handshakeError is not null)
        {
            // The pipe is disposed here because nothing has stored it yet; after commit,
            // TransitionToParkedAsync owns disposal.
            await newPipe.DisposeAsync().ConfigureAwait(false);
            return handshakeError;
        }

        // ---- 3. Courtesy MCP initialize against ULogViewer -------------------
        // The host already received a synthetic `initialize` response. Replay the host's
        // original `initialize` params on the new pipe so ULogViewer sees an initialized
        // MCP session; its response is dropped in HandlePipeLineAsync via `replayId`.
        if (this.hasCapturedClient)
        {
            // Generate + register the replay id BEFORE writing so the reader can't
            // race past the response under low-latency IPC.
            var replayId = Interlocked.Increment(ref nextReplayId);
            // Set before the write so the reader drops the matching response. It is cleared again
            // if the write fails, so a stale id cannot swallow a later response.
            this.replayId = replayId;

            var payload = JsonSerializer.Serialize(
                new InitializeRequest(
                    "2.0",
                    replayId,
                    "initialize",
                    new InitializeRequestParams(
                        this.clientProtocolVersion,
                        this.clientCapabilities,
                        this.clientInfo)),
                McpBridgeJsonContext.Default.InitializeRequest);

            try
            {
                await WriteLineAsync(newPipe, payload, ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                await newPipe.DisposeAsync().ConfigureAwait(false);
                this.replayId = null;
                return ("ulogviewer_disconnected", "ULogViewer disconnected during handshake.");
            }
        }

        // ---- 4. Commit ------------------------------------------------------
        var readerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The reader gets a token linked to the session token, so shutting down RunAsync also
        // stops it, while TransitionToParkedAsync can cancel it alone through pipeCts.
        var readerTask = Task.Run(() => RunPipeReaderAsync(newPipe, readerCts.Token), readerCts.Token);

        // The fields are published only after every step succeeded. On any failure above,
        // this.pipe stays null and the next request retries the connect.
        this.pipeCts = readerCts;
        this.pipeReaderTask = readerTask;
        this.pipe = newPipe;
        return null;
    }

    private async Task TransitionToParkedAsync(bool drainOutstanding)
    {
        // Atomically swap this.pipe to null FIRST so later writers see null and route to the
        // parked-state path while we tear the old pipe down.
        var oldPipe = Interlocked.Exchange(ref this.pipe, null);
        if (oldPipe is null)
        {
            return;
        }

        // Take local references to the cts/reader-task before clearing instance fields, so the
        // disposal flow below operates on a stable view.
        var cts = pipeCts;
        var reader = pipeReaderTask;
        pipeCts = null;
        pipeReaderTask = null;
        // Cleared so a replay response still in flight cannot suppress a response on a later
        // connection.
        replayId = null;

        // ---- Cancel the reader task FIRST, wait for it to exit ---------------
        // The reader should be unblocked and exited before `oldPipe.DisposeAsync()` runs, so
        // we don't dispose a stream another task is still reading from.
        if (cts is not null)
        {
            try
            {
                await cts.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // Cts may already have been disposed; fine.
            }
        }

        if (reader is not null)
        {
            try
            {
                // Cap the wait so a wedged reader can't hang the parking forever. The orphaned
                // reader is attached to a pipe handle that is disposed below, so any further
                // I/O it attempts fails.
                await reader.WaitAsync(
                    TimeSpan.FromMilliseconds(PipeReaderShutdownTimeout),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Reader threw, was cancelled, or timed out — either way we stop waiting.
            }
        }

        // Disposed only after the reader has finished or been given up on, so the reader never
        // sees a disposed token source mid-wait.
        cts?.Dispose();

        // ---- Close the old pipe handle ---------------------------------------
        try
        {
            await oldPipe.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // Already-disposed path is fine.
        }

        if (drainOutstanding)
        {
            // Answer every request still waiting on the lost pipe, so the calling agent doesn't
            // hang waiting for an id ULogViewer will never answer.
            var snapshot = outstandingIds.Keys.ToArray();
            foreach (var key in snapshot)
            {
                if (outstandingIds.TryRemove(key, out var id))
                {
                    await WriteJsonRpcErrorAsync(
                            id,
                            JsonRpcServerError,
                            "ULogViewer disconnected while handling the request.",
                            "ulogviewer_disconnected",
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
        }
        else
        {
            // On the RunAsync shutdown path, pending ids are dropped without a reply because stdin
            // is already gone or cancelled.
            outstandingIds.Clear();
        }
    }

    // ----------------------------------------------------------------------
    // Forwarding
    // ----------------------------------------------------------------------

    private async Task ForwardLineToPipeAsync(string line, JsonElement? idElement, CancellationToken ct)
    {
        var p = pipe;
        if (p is null)
        {
            if (idElement.HasValue)
            {
                await WriteJsonRpcErrorAsync(
                        idElement.Value,
                        JsonRpcServerError,
                        $"ULogViewer is not running at '{this.targetPath}'. Please launch it first, then retry.",
                        "ulogviewer_not_running",
                        ct)
                    .ConfigureAwait(false);
            }
            return;
        }

        if (idElement.HasValue)
        {
            // Clone so the element stays valid after the source document is disposed.
            var cloned = idElement.Value.Clone();
            // Keyed by raw JSON text, so 1 and "1" are separate entries. A repeated id overwrites
            // the earlier entry, and only one disconnect error is later sent for it.
            outstandingIds[cloned.GetRawText()] = cloned;
        }

        try
        {
            await WriteLineAsync(p, line, ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The pipe died under the write. Park the session and answer every outstanding
            // request (including this one) with a disconnect error.
            await TransitionToParkedAsync(drainOutstanding: true).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Same case when the pipe was already disposed — handled the same way.
            await TransitionToParkedAsync(drainOutstanding: true).ConfigureAwait(false);
        }
    }
    private async Task<(string Name, string Message)?> RunWireHandshakeAsync(
        NamedPipeClientStream pipe, CancellationToken ct)
    {
        string? frame;
        try
        {
            frame = await ReadLineAsync(pipe, ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // ULogViewer accepted the connection but failed before writing the handshake
            // line — distinct from ulogviewer_not_running because the pipe connect DID succeed.
            return (
                "ulogviewer_disconnected",
                "ULogViewer disconnected before completing the handshake.");
        }

        if (frame is null)
        {
            // EOF before the first line — same case as the IOException above.
            return (
                "ulogviewer_disconnected",
                "ULogViewer closed the connection before completing the handshake.");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(frame);
        }
        catch (JsonException)
        {
            // Non-JSON line in handshake position — not ULogViewer's MCP wire.
            return (
                "ulogviewer_handshake_failed",
                $"Unexpected server handshake from '{this.targetPath}'; the target does not look like a ULogViewer MCP pipe.");
        }

        using (doc)
        {
            var root = doc.RootElement;
            // The protocol check comes before the error check, so a rejection frame is only
            // recognised when it also carries protocol "ulogviewer-mcp".
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("protocol", out var protoProp)
                || protoProp.GetString() != McpProtocol)
            {
                return (
                    "ulogviewer_handshake_failed",
                    $"Unexpected server handshake from '{this.targetPath}'; the target does not look like a ULogViewer MCP pipe.");
            }

            if (root.TryGetProperty("error", out var errProp))
            {
                var name = errProp.GetString() ?? "unknown_error";
                // The error name becomes part of the result name with dashes mapped to
                // underscores, e.g. "too-many-clients" gives "ulogviewer_too_many_clients". A
                // missing message falls back to a generated text.
                return (
                    $"ulogviewer_{name.Replace('-', '_')}",
                    (root.TryGetProperty("message", out var msgProp)
                        ? msgProp.GetString()
                        : null)
                        ?? $"ULogViewer rejected the connection: {name}.");
            }

            if (!root.TryGetProperty("version", out var versionProp)
                || versionProp.ValueKind != JsonValueKind.Number)
            {
                return (
                    "ulogviewer_handshake_failed",
                    "ULogViewer handshake is missing the 'version' field.");
            }

            var version = versionProp.GetInt32();
            // Only an exact match is accepted. There is no range of compatible versions.
            if (version != WireProtocolVersion)
            {
                return (
                    "ulogviewer_version_mismatch",
                    $"ULogViewer at '{this.targetPath}' speaks MCP wire protocol v{version}; this bridge speaks v{WireProtocolVersion}. Please reinstall ULogViewer so the bridge and the application match.");
            }
        }

        // Write the matching bridge-side handshake to ULogViewer.
        var bridgeVersion = typeof(BridgeSession).Assembly.GetName().Version?.ToString() ?? "unknown";
        var payload = JsonSerializer.Serialize(
            new BridgeHandshake(McpProtocol, WireProtocolVersion, bridgeVersion),
            McpBridgeJsonContext.Default.BridgeHandshake);
        try
        {
            await WriteLineAsync(pipe, payload, ct).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // ULogViewer was reachable but dropped us before the round-trip completed.
            return (
                "ulogviewer_disconnected",
                "ULogViewer disconnected during handshake.");
        }

        return null;
    }

    private async Task WriteJsonRpcErrorAsync(
        JsonElement id, int code, string message, string name, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(
            new JsonRpcErrorResponse(
                "2.0",
                id,
                new JsonRpcErrorPayload(
                    code,
                    message,
                    new JsonRpcErrorData(name))),
            McpBridgeJsonContext.Default.JsonRpcErrorResponse);
        await WriteStdoutLineAsync(payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one NDJSON line to stdout under a <see cref="SemaphoreSlim"/> so forwarded
    /// responses, synthetic responses, error envelopes, and notifications don't interleave
    /// when multiple producers fire concurrently. The lock is held across the awaits.
    /// </summary>
    private async Task WriteStdoutLineAsync(string json, CancellationToken ct)
    {
        await stdoutLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The line and its newline go out in one write under the lock, so a concurrent writer
            // cannot split a line.
            var bytes = Encoding.UTF8.GetBytes(json + "\n");
            await stdout.WriteAsync(bytes.AsMemory(), ct).ConfigureAwait(false);
            // Flushed per line so the host sees each response immediately rather than when a
            // buffer fills.
            await stdout.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            stdoutLock.Release();
        }
    }

    private async Task WriteSyntheticToolsListAsync(JsonElement id, CancellationToken ct)
    {
        // Splice the bundled tool catalog verbatim as the `result` body.
        var payload = $"{{\"jsonrpc\":\"2.0\",\"id\":{id.GetRawText()},\"result\":{toolListResultBody}}}";
        await WriteStdoutLineAsync(payload, ct).ConfigureAwait(false);
    }

    private async Task WriteSyntheticInitializeResponseAsync(JsonElement id, CancellationToken ct)
    {
        // The server version reported to the host is the bridge assembly's version.
        var bridgeVersion = typeof(BridgeSession).Assembly.GetName().Version?.ToString() ?? "0";

        var payload = JsonSerializer.Serialize(
            new InitializeResponse(
                "2.0",
                id,
                new InitializeResponseResult(
                    SyntheticProtocolVersion,
                    new InitializeResponseCapabilities(
                        new InitializeResponseToolsCapability()),
                    new InitializeResponseServerInfo(
                        "ULogViewer",
                        bridgeVersion),
                    InitializeInstructions)),
            McpBridgeJsonContext.Default.InitializeResponse);
        await WriteStdoutLineAsync(payload, ct).ConfigureAwait(false);
    }
    private async Task WriteSyntheticParseErrorAsync(CancellationToken ct)
    {
        // There is no request id to echo for an unparseable line, so `id` is the explicit
        // JSON `null` literal.
        using var nullDoc = JsonDocument.Parse("null");
        await WriteJsonRpcErrorAsync(
                nullDoc.RootElement,
                JsonRpcParseError,
                "Parse error",
                "parse_error",
                ct)
            .ConfigureAwait(false);
    }
    private async Task WriteToolsListChangedNotificationAsync(CancellationToken ct)
    {
        // MCP `notifications/tools/list_changed` — a notification, so it carries no `id`.
        var payload = JsonSerializer.Serialize(
            new ToolsListChangedNotification(
                "2.0",
                "notifications/tools/list_changed"),
            McpBridgeJsonContext.Default.ToolsListChangedNotification);
        await WriteStdoutLineAsync(payload, ct).ConfigureAwait(false);
    }

    // ----------------------------------------------------------------------
    // NDJSON framing with strict 1 MiB line cap
    //
    // Plain Stream.ReadAsync rather than a BCL stream reader: a manual framer with an
    // explicit cap is simple and never buffers bytes beyond the current line.
    // ----------------------------------------------------------------------

    /// <summary>
    /// Reads one NDJSON line from <paramref name="stream"/>. Accumulates raw bytes until the
    /// stream signals EOF or a <c>0x0A</c> (<c>\n</c>) terminator. Returns <c>null</c> on EOF
    /// with no pending bytes; throws <see cref="InvalidDataException"/> when a line exceeds the cap.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        // Starts small because most lines are short. It grows only when a line needs it.
        var buffer = new byte[256];
        var length = 0;
        var oneByte = new byte[1];
        while (true)
        {
            // Reads one byte at a time, so nothing past the newline is consumed. The next call on
            // the same stream starts exactly at the next line.
            var n = await stream.ReadAsync(oneByte.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // A final line with no trailing newline is still returned. Only a clean EOF with
                // nothing buffered yields null.
                return length == 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
            }
            if (oneByte[0] == (byte)'\n')
            {
                // Only the newline is stripped. A trailing '\r' from CRLF input stays in the
                // string, and JsonDocument.Parse accepts it as whitespace.
                return Encoding.UTF8.GetString(buffer, 0, length);
            }
            // The cap is checked before storing each new byte. A line of exactly MaxLineBytes
            // bytes plus its newline is accepted, and the next non-newline byte after that throws.
            if (length >= MaxLineBytes)
            {
                throw new InvalidDataException($"NDJSON line exceeded {MaxLineBytes} bytes");
            }
            if (length == buffer.Length)
            {
                // Doubling growth keeps amortised reallocation cheap for the small average line.
                var grown = new byte[Math.Min(buffer.Length * 2, MaxLineBytes + 1)];
                Buffer.BlockCopy(buffer, 0, grown, 0, length);
                buffer = grown;
            }
            buffer[length++] = oneByte[0];
        }
    }

    /// <summary>
    /// Writes <paramref name="json"/> to the stream as one NDJSON line (terminated by
    /// <c>0x0A</c>) and flushes immediately so the peer sees the data without delay.
    /// </summary>
    private static async Task WriteLineAsync(Stream stream, string json, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        await stream.WriteAsync(bytes.AsMemory(), ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
