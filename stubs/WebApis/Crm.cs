// Stand-in for the support CRM's REST API (SugarCRM v11 style) that CrmService and SugarAuthenticator call:
// OAuth2 tokens (password and refresh grants), then, with a valid OAuth-Token header, SerialNumber/MultiCheck,
// Serial/Solution, Errors/Class/Pagination, KBase/Class/Pagination and the filtered KBContents and
// pec_Printer_Error_Codes searches and Class/Attributes (a class's model record and consumables), all answered from
// the "crm" part of data.json. The obfuscated serial that Serial/Solution receives is an opaque value here: it is
// required, never decoded. Class/Attributes finds the class whose id, obfuscated as the app's client does it with our
// own made-up secret ("idSecret", values.json's sg_os), equals the ID it receives; nothing is decoded.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static WebApis.WebApisServer;

namespace WebApis;

internal class Crm(JsonObject data)
{
    private const int AccessSeconds = 3600;
    private const int RefreshSeconds = 14 * 24 * 3600;
    private static readonly string[] SolutionFields = ["id", "name", "major", "minor", "brief", "description", "solution", "cancel", "retry", "sym_name", "lcd_text"];

    private readonly ConcurrentDictionary<string, DateTime> _accessTokens = new();
    private readonly ConcurrentDictionary<string, DateTime> _refreshTokens = new();

    public void Map(RouteGroupBuilder crm)
    {
        crm.MapPost("/oauth2/token", Token);
        crm.MapGet("/SerialNumber/MultiCheck", (HttpRequest request) => Authorized(request, SerialCheck));
        crm.MapGet("/Serial/Solution", (HttpRequest request) => Authorized(request, ErrorSolution));
        crm.MapGet("/Errors/Class/Pagination", (HttpRequest request) => Authorized(request, body => ClassList(body, "errorCodeIds", "errorCodes")));
        crm.MapGet("/KBase/Class/Pagination", (HttpRequest request) => Authorized(request, body => ClassList(body, "kbArticleIds", "kbArticles")));
        crm.MapGet("/KBContents", (HttpRequest request) => Authorized(request, body => Search(body, "kbArticles", "KBContents")));
        crm.MapGet("/pec_Printer_Error_Codes", (HttpRequest request) => Authorized(request, body => Search(body, "errorCodes", "pec_Printer_Error_Codes")));
        crm.MapGet("/Class/Attributes", (HttpRequest request) => Authorized(request, ClassAttributes));
    }

    private async Task<IResult> Token(HttpRequest request)
    {
        var client = data["client"]!;
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Text(client["id"])}:{Text(client["secret"])}"));
        if (request.Headers.Authorization.ToString() != basic)
            return Error(401, "invalid_client", "The client credentials are invalid.");
        if (!request.HasFormContentType)
            return Error(400, "invalid_request", "The token request must be a form.");

        var form = await request.ReadFormAsync();
        switch (form["grant_type"].ToString())
        {
            case "password":
                if (!Records("users").Any(u => Text(u["username"]) == form["username"] && Text(u["password"]) == form["password"]))
                    return Error(401, "need_login", "You must specify a valid username and password.");
                break;
            case "refresh_token":
                if (!_refreshTokens.TryRemove(form["refresh_token"].ToString(), out var expiry) || DateTime.UtcNow >= expiry)
                    return Error(400, "invalid_grant", "Invalid refresh token.");
                break;
            default:
                return Error(400, "unsupported_grant_type", "The grant type is not supported.");
        }

        var access = Guid.NewGuid().ToString();
        var refresh = Guid.NewGuid().ToString();
        _accessTokens[access] = DateTime.UtcNow.AddSeconds(AccessSeconds);
        _refreshTokens[refresh] = DateTime.UtcNow.AddSeconds(RefreshSeconds);
        return Results.Json(new JsonObject
        {
            ["access_token"] = access,
            ["expires_in"] = AccessSeconds,
            ["token_type"] = "bearer",
            ["refresh_token"] = refresh,
            ["refresh_expires_in"] = RefreshSeconds,
        });
    }

    private async Task<IResult> Authorized(HttpRequest request, Func<JsonObject, IResult> handler)
    {
        if (!_accessTokens.TryGetValue(request.Headers["OAuth-Token"].ToString(), out var expiry) || DateTime.UtcNow >= expiry)
            return Error(401, "invalid_grant", "The access token provided is invalid.");
        var body = await ReadJsonObject(request);
        return body == null ? Error(422, "invalid_parameter", "The request body must be a JSON object.") : handler(body);
    }

    private IResult SerialCheck(JsonObject body)
    {
        if (body["Serial_Numbers"] is not JsonArray serials)
            return Error(422, "missing_parameter", "Serial_Numbers is required.");
        var wanted = serials.Select(Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var records = Records("serials").Where(r => wanted.Contains(Text(r["serial"]))).Select(r => r.DeepClone()).ToArray();
        return Results.Json(new JsonObject { ["Total"] = records.Length, ["records"] = new JsonArray(records) });
    }

    private IResult ErrorSolution(JsonObject body)
    {
        if (body["MAJOR"] is not JsonValue major || body["MINOR"] is not JsonValue minor || string.IsNullOrEmpty(Text(body["Serial"])))
            return Error(422, "missing_parameter", "MAJOR, MINOR and Serial are required.");
        var records = Records("errorCodes")
            .Where(r => Text(r["major"]) == Text(major) && Text(r["minor"]) == Text(minor) && Text(r["status"]) == "approved" && Text(r["deleted"]) != "true")
            .Select(r => Pick(r, SolutionFields))
            .ToArray();
        return Results.Json(new JsonObject { ["AllTotal"] = records.Length, ["Total"] = records.Length, ["records"] = new JsonArray(records) });
    }

    private IResult ClassAttributes(JsonObject body)
    {
        var classRecord = Records("classes").FirstOrDefault(c => Obfuscated(Text(c["id"])) == Text(body["ID"]));
        return classRecord == null
            ? Error(404, "not_found", "No class has that ID.")
            : Results.Json(new JsonObject { ["class_attributes"] = classRecord["attributes"]!.DeepClone(), ["consumables"] = classRecord["consumables"]!.DeepClone() });
    }

    /// <summary>An id as the client sends it: AES-CBC with PKCS7 padding (key: the first 32 characters of the lowercase
    /// hex SHA-256 of the secret; IV: the secret's hex bytes), then base64 twice.</summary>
    private string Obfuscated(string id)
    {
        var secret = Text(data["idSecret"]);
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)))[..32]);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(id), Convert.FromHexString(secret));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(cipher)));
    }

    /// <summary>The ids of one class's records (from its list in "classes") that have the status asked for.</summary>
    private IResult ClassList(JsonObject body, string listName, string source)
    {
        var limitText = Text(body["Limit"]);
        var limit = Regex.Match(limitText, @"^LIMIT\s+(\d+)$", RegexOptions.IgnoreCase);
        if (limitText != string.Empty && !limit.Success)
            return Error(422, "invalid_parameter", "Limit must read LIMIT <n>.");

        var classRecord = Records("classes").FirstOrDefault(c => Text(c["id"]) == Text(body["class_id"]));
        var ids = classRecord?[listName]?.AsArray().Select(Text) ?? [];
        var records = Records(source).ToDictionary(r => Text(r["id"]));
        var result = ids
            .Where(id => records.TryGetValue(id, out var r) && Text(r["status"]) == Text(body["status"]) && Text(r["deleted"]) != "true")
            .Take(limit.Success ? int.Parse(limit.Groups[1].Value) : int.MaxValue)
            .Select(id => (JsonNode)new JsonObject { ["id"] = id })
            .ToArray();
        return Results.Json(new JsonArray(result));
    }

    /// <summary>A filtered, paged search (Sugar filter API: a list of definitions, all of which must hold).</summary>
    private IResult Search(JsonObject body, string source, string module)
    {
        var filter = body["filter"] as JsonArray ?? [];
        var offset = (int?)body["offset"] ?? 0;
        var maxNum = (int?)body["max_num"] ?? 20;
        var fields = Text(body["fields"]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Prepend("id").Distinct().ToArray();

        List<JsonObject> matched;
        try
        {
            matched = Records(source).Where(r => filter.All(definition => Matches(r, definition))).ToList();
        }
        catch (FormatException e)
        {
            return Error(422, "invalid_parameter", e.Message);
        }

        var page = matched.Skip(offset).Take(maxNum).Select(r =>
        {
            var record = Pick(r, fields);
            record["_module"] = module;
            return (JsonNode)record;
        }).ToArray();
        return Results.Json(new JsonObject
        {
            ["next_offset"] = offset + maxNum < matched.Count ? offset + maxNum : -1,
            ["records"] = new JsonArray(page),
        });
    }

    private static bool Matches(JsonObject record, JsonNode? definition)
    {
        if (definition is not JsonObject conditions)
            throw new FormatException("A filter definition must be an object.");
        foreach (var (field, condition) in conditions)
        {
            // $or is the only combining key handled here. Sugar's $and is taken as a field name
            // whose condition is a list, so it fails with 422 instead of requiring every
            // definition in the list to hold, as Sugar does.
            var holds = field == "$or"
                ? (condition as JsonArray ?? throw new FormatException("$or takes a list.")).Any(d => Matches(record, d))
                : Compare(Text(record[field]), condition);
            if (!holds)
                return false;
        }
        return true;
    }

    private static bool Compare(string value, JsonNode? condition)
    {
        if (condition is JsonValue)
            return string.Equals(value, Text(condition), StringComparison.OrdinalIgnoreCase);
        if (condition is not JsonObject operators)
            throw new FormatException("A field condition must be a value or an operator object.");
        // Only $equals and $contains are known here, and both ignore case. Any other operator,
        // such as Sugar's $not_equals, $starts or $in, throws a FormatException that turns the
        // whole search into a 422, whereas Sugar's filter API accepts those operators.
        return operators.All(op => op.Key switch
        {
            "$equals" => string.Equals(value, Text(op.Value), StringComparison.OrdinalIgnoreCase),
            "$contains" => value.Contains(Text(op.Value), StringComparison.OrdinalIgnoreCase),
            _ => throw new FormatException($"Unknown operator {op.Key}."),
        });
    }

    private IEnumerable<JsonObject> Records(string name) => data[name]!.AsArray().Select(r => r!.AsObject());

    private static JsonObject Pick(JsonObject record, IEnumerable<string> fields)
    {
        var result = new JsonObject();
        foreach (var field in fields)
            result[field] = record[field]?.DeepClone();
        return result;
    }

    private static IResult Error(int status, string error, string message) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_message"] = message }, statusCode: status);
}
