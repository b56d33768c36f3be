// Stand-in for the three web services that ElmeVio.APIServices calls, on 127.0.0.1 only: the support CRM
// (CrmService, under /rest/v11/), the firmware web API (HKWebAPIService, under /api/) and the Google Analytics
// measurement-protocol collector (AnalyticsService, /mp/collect), and, on an https address, the Entra sign-in and Key
// Vault in front of the update storage (AzureStorageService, EntraKeyVault.cs). Everything is served from data.json.
// Options: --urls (default http://127.0.0.1:5080), --data <file>, --analytics-log <file> (or ELMEVIO_ANALYTICS_LOG),
// --ca-bundle <file>: writes the system's CA certificates plus the certificate made for this run's https address, for
// clients to trust through SSL_CERT_FILE; --proxy <port>: the HTTPS_PROXY of the run (LoopbackProxy.cs);
// --update-table <url> --update-blob <url>: Azurite's, whose SAS the vault holds (UpdateStorage.cs), and
// --update-publish <version>: publishes that app version there.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

        var data = ReadData(builder.Configuration["data"]);
        var analyticsLog = builder.Configuration["analytics-log"] ?? Environment.GetEnvironmentVariable("ELMEVIO_ANALYTICS_LOG");

        var certificate = LoopbackCertificate(Text(data["entra"]!["vault"]));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        if (builder.Configuration["ca-bundle"] is { } caBundle)
            File.WriteAllText(caBundle, File.ReadAllText("/etc/ssl/certs/ca-certificates.crt") + certificate.ExportCertificatePem() + "\n");

        var app = builder.Build();
        var vault = new EntraKeyVault(data["entra"]!.AsObject());
        vault.Map(app);
        if (builder.Configuration["proxy"] is { } proxyPort)
        {
            var proxy = new LoopbackProxy(int.Parse(proxyPort));
            app.Lifetime.ApplicationStarted.Register(proxy.Start);
            app.Lifetime.ApplicationStopping.Register(proxy.Stop);
        }
        if (builder.Configuration["update-table"] is { } tableUrl && builder.Configuration["update-blob"] is { } blobUrl)
        {
            var storage = new UpdateStorage(data["updateStorage"]!.AsObject(), tableUrl, blobUrl);
            vault.SetSecret(storage.SecretName, storage.Sas());
            if (builder.Configuration["update-publish"] is { } version)
                app.Lifetime.ApplicationStarted.Register(() => storage.PublishAsync(version).ContinueWith(
                    publish => app.Logger.LogError(publish.Exception, "Publishing to the update storage failed"), TaskContinuationOptions.OnlyOnFaulted));
        }
        new Crm(data["crm"]!.AsObject()).Map(app.MapGroup("/rest/v11"));
        new FirmwareApi(data["firmwareApi"]!.AsObject()).Map(app.MapGroup("/api"));
        new AnalyticsCollector(data["analytics"]!.AsObject(), analyticsLog).Map(app);
        return app;
    }

    /// <summary>Builds and starts the stand-in on url, for use in-process (tests), with the options given as name, value.</summary>
    public static async Task<WebApplication> StartAsync(string url, string? analyticsLog = null, params string[] options)
    {
        var args = new List<string> { "--urls", url };
        if (analyticsLog != null)
            args.AddRange(["--analytics-log", analyticsLog]);
        args.AddRange(options.Select((option, i) => i % 2 == 0 ? "--" + option : option));
        var app = Create([.. args]);
        await app.StartAsync();
        return app;
    }

    /// <summary>A self-signed certificate for 127.0.0.1, localhost and the vault's name under it, made at each start.</summary>
    private static X509Certificate2 LoopbackCertificate(string vault)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        names.AddDnsName(vault + ".localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The stand-in's data: the file given, or data.json beside it.</summary>
    public static JsonObject ReadData(string? path = null) =>
        JsonNode.Parse(File.ReadAllText(path ?? Path.Combine(AppContext.BaseDirectory, "data.json")),
            documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();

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
