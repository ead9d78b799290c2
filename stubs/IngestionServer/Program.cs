// Stand-in for the Application Insights ingestion service that the usage data manager sends to.
// Listens on 127.0.0.1:<port from the first argument>, accepts POST /v2/track (gzip, one JSON item per
// line), prints each item it received and answers with the counts it computed. Point the SDK at it with
// the connection string "InstrumentationKey=<any>;IngestionEndpoint=http://127.0.0.1:<port>".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: IngestionServer <port>");
    return 1;
}
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/v2/track");
var total = 0;
while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/v2/track")
    {
        response.StatusCode = 404;
        response.Close();
        continue;
    }

    // Read the items: one JSON object per line, gzip-compressed when the request says so.
    Stream body = request.InputStream;
    if (request.Headers["Content-Encoding"] == "gzip")
        body = new GZipStream(body, CompressionMode.Decompress);
    var lines = new StreamReader(body, Encoding.UTF8).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var errors = new JsonArray();
    for (var i = 0; i < lines.Length; ++i)
    {
        try
        {
            var item = JsonNode.Parse(lines[i])!;
            var data = item["data"]?["baseData"];
            var text = data?["name"] ?? data?["exceptions"]?[0]?["message"] ?? data?["metrics"]?[0]?["name"];
            var value = data?["metrics"]?[0]?["value"] ?? data?["duration"];
            Console.WriteLine($"#{++total} {item["data"]?["baseType"]} {item["name"]}");
            Console.WriteLine($"    user: {item["tags"]?["ai.user.id"]}, session: {item["tags"]?["ai.session.id"]}");
            Console.WriteLine($"    name/message: {text}{(value != null ? $", value: {value}" : "")}");
        }
        catch (JsonException ex)
        {
            errors.Add(new JsonObject { ["index"] = i, ["statusCode"] = 400, ["message"] = ex.Message });
        }
    }

    // Answer like the service: counts of received and accepted items, and the refused ones.
    var answer = new JsonObject
    {
        ["itemsReceived"] = lines.Length,
        ["itemsAccepted"] = lines.Length - errors.Count,
        ["errors"] = errors,
    };
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    response.StatusCode = errors.Count == 0 ? 200 : 206;
    response.ContentType = "application/json";
    response.OutputStream.Write(bytes);
    response.Close();
}
