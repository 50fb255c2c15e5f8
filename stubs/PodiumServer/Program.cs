// Stand-in for the Podium web service and its sign-in service (the Identity Toolkit verifyPassword call):
// answers the plug-in and the loader from the files in data/ and updates/.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var root = app.Environment.ContentRootPath;
var data = Path.Combine(root, "data");
var updates = Directory.CreateDirectory(Path.Combine(root, "updates")).FullName;
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var tokens = new ConcurrentDictionary<string, User>();
var events = new ConcurrentQueue<string>();

T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(data, name)), web)!;
string TenantId() => Read<Tenant>("tenant.json").TenantId;
string Base64Url(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value))
    .TrimEnd('=').Replace('+', '-').Replace('/', '_');

// Tenant discovery: the tenant id in a header, no body.
app.MapGet("/api/checker", (HttpResponse response) =>
{
    response.Headers["X-Tenant-Id"] = TenantId();
    return Results.NoContent();
});

// Sign-in: the users of data/users.json; the token is an unsigned JWT that the client only decodes.
app.MapPost("/identitytoolkit/v3/relyingparty/verifyPassword", (IFormCollection form) =>
{
    var user = Read<User[]>("users.json").FirstOrDefault(u => string.Equals(u.Email, form["email"], StringComparison.OrdinalIgnoreCase));
    if (user == null || form["tenantId"] != TenantId())
        return Results.BadRequest(new { error = new { message = "EMAIL_NOT_FOUND" } });
    if (user.Password != form["password"])
        return Results.BadRequest(new { error = new { message = "INVALID_PASSWORD" } });

    var exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
    var payload = new { user_id = user.LocalId, sub = user.LocalId, email = user.Email, exp };
    var idToken = Base64Url(new { alg = "none", typ = "JWT" }) + "." + Base64Url(payload) + ".";
    tokens[idToken] = user;
    return Results.Ok(new { idToken, refreshToken = Guid.NewGuid().ToString("N"), expiresIn = "3600", localId = user.LocalId });
}).DisableAntiforgery();

// Every other /api call needs a token issued above and the tenant's id.
var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
{
    var request = context.HttpContext.Request;
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out var user)
        || request.Headers["X-Tenant-Id"] != TenantId())
        return Results.Unauthorized();
    context.HttpContext.Items["user"] = user;
    return await next(context);
});

api.MapGet("/projects", (HttpContext context) =>
{
    var user = (User)context.Items["user"]!;
    return Read<Project[]>("projects.json").Where(p => p.Members.Contains(user.LocalId))
        .Select(p => new { p.Id, p.Name, p.Updated });
});

api.MapGet("/projects/{id}/scenarios", (string id, HttpContext context) =>
{
    var user = (User)context.Items["user"]!;
    var project = Read<Project[]>("projects.json").FirstOrDefault(p => p.Id == id && p.Members.Contains(user.LocalId));
    return project == null ? Results.NotFound() : Results.Ok(project.Scenarios);
});

api.MapGet("/models/{id}", (string id) =>
{
    var path = Path.Combine(data, "models", id + ".json");
    return id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(path)
        ? Results.File(path, "application/json")
        : Results.NotFound();
});

// Usage events: recorded and printed, one line each.
api.MapPost("/events", (JsonElement body, HttpContext context) =>
{
    var line = $"event from {((User)context.Items["user"]!).Email}: {JsonSerializer.Serialize(body)}";
    events.Enqueue(line);
    Console.WriteLine(line);
    return Results.NoContent();
});

// The loader's update files: updates/{version}/..., read at each request.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(updates),
    RequestPath = "/autocad",
    ServeUnknownFileTypes = true
});

app.Run();

record User(string Email, string Password, string LocalId);
record Tenant(string TenantId);
record Scenario(string Id, string Name, string ModelId);
record Project(string Id, string Name, string Updated, string[] Members, Scenario[] Scenarios);
