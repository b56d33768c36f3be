// Stand-in for Microsoft Entra ID's token endpoint (the client-credentials grant that Azure.Identity's ClientSecretCredential
// asks for) and Azure Key Vault's secrets API (SecretClient's get), on this server's HTTPS address: it is the sign-in
// authority (AZURE_AUTHORITY_HOST) and, as https://VAULT.localhost:PORT through the proxy (LoopbackProxy.cs), the vault.
// SecretClient takes only a resource that the vault's host is a subdomain of: here https://localhost. Tenant and
// clients come from the "entra" part of data.json; tokens are issued here and checked for the vault's scope; secrets
// are kept in memory (the update storage's SAS, set at start).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using static WebApis.WebApisServer;

namespace WebApis;

internal class EntraKeyVault(JsonObject data)
{
    private const int TokenSeconds = 3600;

    private readonly ConcurrentDictionary<string, (string Scope, DateTime Expiry)> _tokens = new();
    private readonly ConcurrentDictionary<string, (string Value, string Version, long Created)> _secrets = new();

    /// <summary>Stores a secret under name, as a new version.</summary>
    public void SetSecret(string name, string value) =>
        _secrets[name] = (value, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public void Map(WebApplication app)
    {
        app.MapPost("/{tenant}/oauth2/v2.0/token", Token);
        app.MapGet("/secrets/{name}/{version?}", (HttpRequest request, string name) =>
            Authorized(request, () => Task.FromResult(_secrets.TryGetValue(name, out var secret)
                ? Results.Json(new JsonObject
                {
                    ["value"] = secret.Value,
                    ["id"] = $"{Origin(request)}/secrets/{name}/{secret.Version}",
                    ["attributes"] = new JsonObject { ["enabled"] = true, ["created"] = secret.Created, ["updated"] = secret.Created },
                })
                : VaultError(404, "SecretNotFound", $"A secret with (name/id) {name} was not found in this key vault."))));
    }

    private static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>The resource a vault's token is for: its host's parent domain, as vault.azure.net is for a vault.</summary>
    private static string Resource(HttpRequest request) => $"{request.Scheme}://{request.Host.Host[(request.Host.Host.IndexOf('.') + 1)..]}";

    private async Task<IResult> Token(HttpRequest request, string tenant)
    {
        if (!request.HasFormContentType)
            return Error(400, "invalid_request", "The request body must be a form.");
        var form = await request.ReadFormAsync();
        if (tenant != Text(data["tenant"]))
            return Error(400, "invalid_tenant", $"Tenant '{tenant}' not found.");
        if (form["grant_type"] != "client_credentials")
            return Error(400, "unsupported_grant_type", "The grant type is not supported.");
        if (!data["clients"]!.AsArray().Any(c => Text(c!["id"]) == form["client_id"] && Text(c["secret"]) == form["client_secret"]))
            return Error(401, "invalid_client", "Invalid client secret provided.");
        var scope = form["scope"].ToString();
        if (!scope.EndsWith("/.default"))
            return Error(400, "invalid_scope", "The scope must name a resource's /.default.");

        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = (scope, DateTime.UtcNow.AddSeconds(TokenSeconds));
        return Results.Json(new JsonObject
        {
            ["token_type"] = "Bearer",
            ["expires_in"] = TokenSeconds,
            ["ext_expires_in"] = TokenSeconds,
            ["access_token"] = token,
        });
    }

    /// <summary>
    /// A request without a valid token for this vault gets the challenge that names the authority and the resource.
    /// </summary>
    private async Task<IResult> Authorized(HttpRequest request, Func<Task<IResult>> handler)
    {
        var header = request.Headers.Authorization.ToString();
        var resource = Resource(request);
        if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header["Bearer ".Length..], out var token)
            || token.Scope != resource + "/.default" || DateTime.UtcNow >= token.Expiry)
        {
            request.HttpContext.Response.Headers.WWWAuthenticate =
                $"Bearer authorization=\"{Origin(request)}/{Text(data["tenant"])}\", resource=\"{resource}\"";
            return VaultError(401, "Unauthorized", "AKV10000: Request is missing a Bearer or PoP token.");
        }
        return await handler();
    }

    private static IResult Error(int status, string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: status);

    private static IResult VaultError(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
