// Stand-in for the firmware web API that HKWebAPIService calls: POST connect_v2 gives a token for the
// credentials in the "firmwareApi" part of data.json; GET firmware/{model} (with that token as Bearer)
// answers the latest release of the model (by version number) from the list there.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static WebApis.WebApisServer;

namespace WebApis;

internal class FirmwareApi(JsonObject data)
{
    private readonly ConcurrentDictionary<string, DateTime> _tokens = new();

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/connect_v2", Connect);
        api.MapGet("/firmware/{model}", Latest);
    }

    private async Task<IResult> Connect(HttpRequest request)
    {
        var body = await ReadJsonObject(request);
        if (body == null || !data["users"]!.AsArray().Any(u => Text(u!["username"]) == Text(body["username"]) && Text(u!["password"]) == Text(body["password"])))
            return Results.Json(new JsonObject { ["success"] = false, ["token"] = null }, statusCode: 401);

        var token = Guid.NewGuid().ToString();
        _tokens[token] = DateTime.UtcNow.AddHours(1);
        return Results.Json(new JsonObject { ["success"] = true, ["token"] = token });
    }

    private IResult Latest(string model, HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth["Bearer ".Length..], out var expiry) || DateTime.UtcNow >= expiry)
            return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Unauthorized" }, statusCode: 401);

        var entry = data["models"]!.AsArray().FirstOrDefault(m => Text(m!["model"]) == model);
        if (entry == null)
            return Results.Json(new JsonObject { ["success"] = false, ["message"] = $"No firmware for {model}" }, statusCode: 404);

        var release = entry["releases"]!.AsArray().MaxBy(r => Version.Parse(Text(r!["version"])))!;
        var version = Text(release["version"]);
        var stem = Text(entry["fileStem"]);
        var baseUrl = $"{request.Scheme}://{request.Host}/api/files/{stem}";
        // Release notes first, then the firmware file, as one release's assets.
        JsonNode Asset(string kind, string extension, string mimeType, long size)
        {
            var filename = $"{stem}-{kind}-{version}";
            return new JsonObject
            {
                ["name"] = $"{Text(entry["model"])} {kind} {version}", ["type"] = kind, ["path"] = $"{stem}/{filename}.{extension}",
                ["filename"] = filename, ["extension"] = extension, ["timestamp"] = (long)release["timestamp"]!, ["mimetype"] = mimeType,
                ["size"] = size, ["dirname"] = stem, ["basename"] = $"{filename}.{extension}", ["download"] = $"{baseUrl}/{filename}.{extension}",
            };
        }

        return Results.Json(new JsonObject
        {
            ["driverName"] = Text(entry["driverName"]),
            ["baseModel"] = new JsonObject
            {
                ["BaseModel"] = Text(entry["baseModel"]), ["MakersName"] = Text(entry["makersName"]), ["ManufacturerName"] = Text(entry["manufacturerName"]),
            },
            ["firmware"] = new JsonArray(Asset("notes", "pdf", "application/pdf", 0), Asset("fw", "prn", "application/octet-stream", (long)release["size"]!)),
        });
    }
}
