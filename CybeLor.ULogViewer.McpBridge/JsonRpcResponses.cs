/*
 * Records that System.Text.Json writes as JSON-RPC messages: an error response carrying a code, a
 * message and optional named data, and a notification that carries only a method.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeLor.ULogViewer.McpBridge;

internal sealed record JsonRpcErrorResponse(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("error")] JsonRpcErrorPayload Error);

internal sealed record JsonRpcErrorPayload(
    [property: JsonPropertyName("code")] int Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("data")] JsonRpcErrorData? Data);

internal sealed record JsonRpcErrorData(
    [property: JsonPropertyName("name")] string Name);

internal sealed record ToolsListChangedNotification(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    [property: JsonPropertyName("method")] string Method);
