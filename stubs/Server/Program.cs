// Stand-in for servers that can't be had here: the product's web server (quota check, which is
// billing, and translation) and Qiniu storage (POST / and GET /{key}).
// Start: dotnet run --project stubs/Server --urls http://127.0.0.1:5100
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var files = new ConcurrentDictionary<string, byte[]>();
var lockQuota = new object();
long remainingSeconds = 0;

// Quota check (billing): unpaid until a test's own call to stub/credit gives seconds.
app.MapPost("/api/user/task-need-run@5", (TaskNeedRunRequest request) =>
{
    lock (lockQuota)
    {
        if (remainingSeconds < request.Duration)
            return Ok(new { IsNeedRun = false, IsTimeNo = true, Info = $"Not enough time left: {remainingSeconds} s of {request.Duration} s" });
        remainingSeconds -= request.Duration;
        return Ok(new { IsNeedRun = true, IsTimeNo = false, Info = "" });
    }
});
app.MapPost("/stub/credit", (long seconds) =>
{
    lock (lockQuota) return Ok(remainingSeconds += seconds);
});

// Translation: each text back as "[{To}] {text}", in request order.
app.MapPost("/api/translation-v2/translation-list@2", (TranslationListRequest request) =>
    Ok(new { IsSuccess = true, IsCanRetry = false, IsGpt = request.IsGpt, Result = "", ResultList = request.TextList.Select(t => $"[{request.To}] {t}").ToList() }));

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

// The RESTfulResult shape that the engine reads.
static IResult Ok(object data) => Results.Json(new { succeeded = true, data, errors = (object)null });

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

record TaskNeedRunRequest(long Duration);

record TranslationListRequest(string To, List<string> TextList, bool IsGpt);
