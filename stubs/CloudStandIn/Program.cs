// Stand-in for the cloud services Meldevia calls, which cannot be reached here, on 127.0.0.1 over HTTPS:
// - Azure AD sign-in: client-credentials tokens (POST /{tenant}/oauth2/token) and /{tenant}/.well-known/openid-configuration;
// - Azure AD Graph 1.6: the users, groups, members and $batch calls of Briretro.IL.AzureAD, with its $filter forms evaluated,
//   for tokens whose resource is this address;
// - the Reach news API (/reach/api/news) and the notification hub's AddEvent (/api/AddEvent), which keep what they receive.
// Its directory is seeded from the JSON file named on the command line and kept in memory.
// Usage: CloudStandIn <directory.json> <port> <cert.pem> <key.pem>
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudStandIn;

var seed = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
var directory = new AzureDirectory(seed);
var tokens = new Dictionary<string, string>();
var events = new List<JsonObject>();
var news = new Dictionary<string, JsonObject>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(args[1]), l => l.UseHttps(X509Certificate2.CreateFromPemFile(args[2], args[3]))));
var app = builder.Build();

app.MapPost("/{tenant}/oauth2/token", (HttpRequest request) =>
{
    var form = request.Form;
    var client = seed["clients"].AsArray().FirstOrDefault(c => (string)c["clientId"] == form["client_id"] && (string)c["clientSecret"] == form["client_secret"]);
    if (form["grant_type"] != "client_credentials" || client == null)
    {
        return Results.Json(new { error = "invalid_client", error_description = "The client id or secret is not valid." }, statusCode: 401);
    }
    // Tokens here are random opaque strings that never expire, despite the reported 3600-second
    // lifetime, whereas Azure AD issues signed JWTs that do expire; the tenant in the path is not
    // checked.
    var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
    lock (tokens)
    {
        tokens[token] = form["resource"];
    }
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return Results.Json(new { token_type = "Bearer", expires_in = "3600", ext_expires_in = "3600", expires_on = (now + 3600).ToString(), not_before = now.ToString(), resource = (string)form["resource"], access_token = token });
});

// Only issuer and token_endpoint are given, a small part of Azure AD's discovery document.
app.MapGet("/{tenant}/.well-known/openid-configuration", (HttpRequest request, string tenant) =>
    Results.Json(new { issuer = $"https://sts.windows.net/{directory.TenantId}/", token_endpoint = $"https://{request.Host}/{tenant}/oauth2/token" }));

bool Authorized(HttpRequest request, string resource = null)
{
    var header = (string)request.Headers.Authorization;
    lock (tokens)
    {
        return header != null && header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var audience) && (resource == null || audience == resource);
    }
}

app.MapPost("/api/AddEvent", async (HttpRequest request) =>
{
    if (!Authorized(request))
    {
        return Results.Unauthorized();
    }
    var body = await JsonNode.ParseAsync(request.Body);
    lock (events)
    {
        events.Add(new JsonObject { ["token"] = ((string)request.Headers.Authorization).Substring(7), ["event"] = body });
    }
    return Results.Ok();
});
app.MapGet("/api/events", () => { lock (events) { return Results.Json(events); } });
app.MapGet("/_standin/directory", () => Results.Json(directory.Dump()));

app.Map("/reach/api/{**path}", async (HttpRequest request, string path) =>
{
    if (request.Headers["X-Api-Key"] != (string)seed["reach"]?["apiKey"])
    {
        return Results.Unauthorized();
    }
    var id = path?.StartsWith("news/") == true ? path.Substring(5) : null;
    lock (news)
    {
        if (path == "news" && request.Method == "GET")
        {
            return Results.Json(news.Values);
        }
        if (id != null && !news.ContainsKey(id))
        {
            return Results.NotFound();
        }
        if (request.Method == "DELETE" && id != null)
        {
            news.Remove(id);
            return Results.NoContent();
        }
    }
    if ((request.Method == "POST" && path == "news") || (request.Method == "PUT" && id != null))
    {
        var item = (await JsonNode.ParseAsync(request.Body)).AsObject();
        item["Id"] = id ?? Guid.NewGuid().ToString();
        lock (news)
        {
            news[(string)item["Id"]] = item;
        }
        return Results.Json(item);
    }
    return Results.NotFound();
});

// Any first path segment is taken as the tenant without a check, and the api-version parameter
// that Graph 1.6 requires is not checked.
app.Map("/{tenant}/{**path}", async (HttpContext context, string tenant, string path) =>
{
    if (!Authorized(context.Request, $"https://{context.Request.Host}"))
    {
        await Graph.Write(context.Response, 401, Graph.Error("Authentication_MissingOrMalformed", "Access Token missing or malformed."));
        return;
    }
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    if (path == "$batch")
    {
        await Graph.Batch(context, directory, body);
        return;
    }
    var (status, json) = directory.Handle(context.Request.Method, path, context.Request.Query.ToDictionary(q => q.Key, q => (string)q.Value), body);
    await Graph.Write(context.Response, status, json);
});

app.Run();
