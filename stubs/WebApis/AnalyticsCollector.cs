// Stand-in for the Google Analytics measurement-protocol collector that AnalyticsService posts to:
// POST /mp/collect?measurement_id=..&api_secret=.. with a JSON body whose "events" is a list of events (anything
// else holds no event). Each event of the account in data.json ("analytics") is logged as one
// JSON line {"name":..,"params":{..}} to stdout and, when a log path is given, to that file. Like the real
// collector it answers 204 whatever it receives.
using System.Text.Json.Nodes;
using static WebApis.WebApisServer;

namespace WebApis;

internal class AnalyticsCollector(JsonObject data, string? logPath)
{
    private readonly Lock _logLock = new();

    public void Map(IEndpointRouteBuilder app) => app.MapPost("/mp/collect", Collect);

    private async Task<IResult> Collect(HttpRequest request)
    {
        var body = await ReadJsonObject(request);
        if (request.Query["measurement_id"] != Text(data["measurementId"]) || request.Query["api_secret"] != Text(data["apiSecret"]))
        {
            Console.WriteLine("analytics: unknown measurement_id or api_secret, events dropped");
            return Results.NoContent();
        }

        var events = body?["events"] switch
        {
            JsonArray list => list.ToArray(),
            _ => [],
        };
        foreach (var e in events)
        {
            var line = new JsonObject { ["name"] = Text(e?["name"]), ["params"] = e?["params"]?.DeepClone() }.ToJsonString();
            lock (_logLock)
            {
                Console.WriteLine("analytics event " + line);
                if (!string.IsNullOrEmpty(logPath))
                    File.AppendAllText(logPath, line + Environment.NewLine);
            }
        }
        return Results.NoContent();
    }
}
