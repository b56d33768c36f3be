// Stand-in for the three web services that ElmeVio.APIServices calls, on 127.0.0.1 only: the support CRM
// (CrmService, under /rest/v11/), the firmware web API (HKWebAPIService, under /api/) and the Google Analytics
// measurement-protocol collector (AnalyticsService, /mp/collect). Everything is served from data.json.
// Options: --urls (default http://127.0.0.1:5080), --data <file>, --analytics-log <file> (or ELMEVIO_ANALYTICS_LOG).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebApis;

public static class WebApisServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(dataPath), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        var analyticsLog = builder.Configuration["analytics-log"] ?? Environment.GetEnvironmentVariable("ELMEVIO_ANALYTICS_LOG");

        var app = builder.Build();
        new Crm(data["crm"]!.AsObject()).Map(app.MapGroup("/rest/v11"));
        new FirmwareApi(data["firmwareApi"]!.AsObject()).Map(app.MapGroup("/api"));
        new AnalyticsCollector(data["analytics"]!.AsObject(), analyticsLog).Map(app);
        return app;
    }

    /// <summary>Builds and starts the stand-in on url, for use in-process (tests).</summary>
    public static async Task<WebApplication> StartAsync(string url, string? analyticsLog = null)
    {
        var args = new List<string> { "--urls", url };
        if (analyticsLog != null)
            args.AddRange(["--analytics-log", analyticsLog]);
        var app = Create([.. args]);
        await app.StartAsync();
        return app;
    }

    internal static string Text(JsonNode? node) => node switch
    {
        null => string.Empty,
        JsonValue value => value.ToString(),
        _ => node.ToJsonString(),
    };

    internal static async Task<JsonObject?> ReadJsonObject(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
