// Stand-in for the log viewer host program that the MCP bridge connects to. No log viewing:
// it listens on the pipe named after its own executable path, does the wire handshake and serves
// two tools over the sessions (tabs) named on its command line.
using CybeLor.ULogViewer.McpBridge;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves one bridge client at a time and answers each request line with at most one line from
// Handle; a line without an id gets no answer, and the active session index carries over from one
// client to the next. The tool list is the McpToolList.json resource of the assembly that holds
// PipeNaming.
var exePath = Environment.ProcessPath!;
var pipeName = PipeNaming.ComputePipeName(exePath);
var sessions = args.Length > 0 ? args.ToList() : new List<string> { "app.log" };
var active = 0;
var utf8 = new UTF8Encoding(false);
using var catalog = typeof(PipeNaming).Assembly.GetManifestResourceStream("McpToolList.json")!;
var tools = JsonNode.Parse(catalog)!;
Console.WriteLine($"Target: {exePath}");
Console.WriteLine($"Pipe:   {pipeName}");
Console.WriteLine($"Sessions: {string.Join(", ", sessions)}");

while (true)
{
    // One client at a time; the next one is accepted when this one goes away.
    using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await server.WaitForConnectionAsync();
    Console.Error.WriteLine("client connected");
    try
    {
        var reader = new StreamReader(server, utf8);
        var writer = new StreamWriter(server, utf8) { AutoFlush = true, NewLine = "\n" };
        await writer.WriteLineAsync("{\"protocol\":\"ulogviewer-mcp\",\"version\":1}");
        Console.Error.WriteLine($"bridge handshake: {await reader.ReadLineAsync()}");
        string? line;
        while ((line = await reader.ReadLineAsync()) is not null)
        {
            var response = Handle(line);
            if (response is not null)
                await writer.WriteLineAsync(response.ToJsonString());
        }
    }
    catch (IOException)
    {
    }
    Console.Error.WriteLine("client disconnected");
}

JsonObject? Handle(string line)
{
    JsonNode? request;
    try
    {
        request = JsonNode.Parse(line);
    }
    catch (JsonException)
    {
        return Error(null, -32700, "Parse error");
    }
    var method = (string?)request?["method"];
    var id = request?["id"]?.DeepClone();
    Console.Error.WriteLine($"request: {method} (id {id?.ToJsonString() ?? "none"})");
    if (request is not JsonObject obj || !obj.ContainsKey("id"))
        return null;
    switch (method)
    {
        case "initialize":
            return Result(id, new JsonObject
            {
                ["protocolVersion"] = (string?)request["params"]?["protocolVersion"] ?? "2024-11-05",
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "ULogViewer", ["version"] = "stand-in" },
            });
        case "tools/list":
            return Result(id, tools.DeepClone());
        case "tools/call":
            switch ((string?)request["params"]?["name"])
            {
                case "list_sessions":
                    return Text(id, string.Join("\n", sessions.Select((s, i) => i == active ? $"{s} (active)" : s)), false);
                case "select_session":
                    var index = sessions.IndexOf((string?)request["params"]?["arguments"]?["session"] ?? "");
                    if (index < 0)
                        return Text(id, $"No session named '{request["params"]?["arguments"]?["session"]}'.", true);
                    active = index;
                    return Text(id, $"Session '{sessions[index]}' is now active.", false);
                default:
                    return Error(id, -32602, $"Unknown tool '{request["params"]?["name"]}'.");
            }
        default:
            return Error(id, -32601, $"Method '{method}' not found.");
    }
}

JsonObject Result(JsonNode? id, JsonNode result) =>
    new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };

JsonObject Text(JsonNode? id, string text, bool isError) =>
    Result(id, new JsonObject
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError,
    });

JsonObject Error(JsonNode? id, int code, string message) =>
    new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
