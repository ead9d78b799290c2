using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeLor.ULogViewer.Mcp.Ipc.Messages;

/// <summary>
/// Line the bridge writes back after accepting the handshake the viewer sent first on the pipe.
/// </summary>
internal sealed record BridgeHandshake(
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("bridgeVersion")] string BridgeVersion);

/// <summary>
/// The client's `initialize` replayed to the viewer; the id is the bridge's own, so its answer can be dropped.
/// </summary>
internal sealed record InitializeRequest(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("params")] InitializeRequestParams Params);

internal sealed record InitializeRequestParams(
    [property: JsonPropertyName("protocolVersion")] string ProtocolVersion,
    [property: JsonPropertyName("capabilities")] JsonElement Capabilities,
    [property: JsonPropertyName("clientInfo")] JsonElement ClientInfo);

/// <summary>
/// Answer to the client's `initialize`, made by the bridge without the viewer.
/// </summary>
internal sealed record InitializeResponse(
    [property: JsonPropertyName("jsonrpc")] string JsonRpc,
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("result")] InitializeResponseResult Result);

internal sealed record InitializeResponseResult(
    [property: JsonPropertyName("protocolVersion")] string ProtocolVersion,
    [property: JsonPropertyName("capabilities")] InitializeResponseCapabilities Capabilities,
    [property: JsonPropertyName("serverInfo")] InitializeResponseServerInfo ServerInfo,
    [property: JsonPropertyName("instructions")] string Instructions);

internal sealed record InitializeResponseCapabilities(
    [property: JsonPropertyName("tools")] InitializeResponseToolsCapability Tools);

/// <summary>
/// Serialized as an empty object: the server offers tools, with no further options.
/// </summary>
internal sealed record InitializeResponseToolsCapability();

internal sealed record InitializeResponseServerInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version);
