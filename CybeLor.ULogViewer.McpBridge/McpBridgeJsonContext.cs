using CybeLor.ULogViewer.Mcp.Ipc.Messages;
using System.Text.Json.Serialization;


namespace CybeLor.ULogViewer.McpBridge;


/// <summary>
/// AOT-compatible JSON serialization source-generation context.
/// </summary>
[JsonSerializable(typeof(BridgeHandshake))]
[JsonSerializable(typeof(InitializeRequest))]
[JsonSerializable(typeof(InitializeResponse))]
[JsonSerializable(typeof(JsonRpcErrorResponse))]
[JsonSerializable(typeof(ToolsListChangedNotification))]
partial class McpBridgeJsonContext : JsonSerializerContext
{ }
