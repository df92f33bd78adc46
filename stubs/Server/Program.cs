// Stand-in for servers that can't be had here: Qiniu storage (POST / and GET /{key}).
// Start: dotnet run --project stubs/Server --urls http://127.0.0.1:5100
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var files = new ConcurrentDictionary<string, byte[]>();

// Qiniu storage: multipart form (token, key, file); the token's policy must name this key and be in date.
app.MapPost("/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var key = form["key"].ToString();
    var file = form.Files["file"];
    if (file == null || !PolicyAllows(form["token"].ToString(), key)) return Results.Unauthorized();
    using var data = new MemoryStream();
    await file.CopyToAsync(data);
    files[key] = data.ToArray();
    return Results.Ok(new { key });
});
app.MapGet("/{**key}", (string key) =>
    files.TryGetValue(key, out var data) ? Results.File(data, "application/octet-stream") : Results.NotFound());

app.Run();

// Upload token: accessKey:sign:urlsafe-base64(policy JSON with scope "bucket:key" and deadline).
static bool PolicyAllows(string token, string key)
{
    var parts = token.Split(':');
    if (parts.Length != 3) return false;
    try
    {
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2].Replace('-', '+').Replace('_', '/')));
        using var policy = JsonDocument.Parse(json);
        var scope = policy.RootElement.GetProperty("scope").GetString()?.Split(':', 2);
        var deadline = policy.RootElement.GetProperty("deadline").GetInt64();
        return scope is [_, var scopeKey] && scopeKey == key && deadline >= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
    catch (Exception)
    {
        return false;
    }
}
