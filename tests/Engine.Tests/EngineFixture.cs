using System.Diagnostics;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;

namespace Engine.Tests;

/// <summary>
/// The engine started once (Program.cs, on Kestrel) for every test of the "engine" collection;
/// TaskCore is static, so those tests run one after another.
/// </summary>
public class EngineFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();

    public EngineFixture()
    {
        Url = StubServer.StartOnKestrel(_factory);
        Client = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public string Url { get; }

    public HttpClient Client { get; }

    /// <summary>
    /// A hub client on /engine/message that keeps every "Notice" it gets.
    /// </summary>
    public async Task<(HubConnection hub, List<System.Text.Json.JsonElement> notices)> ConnectAsync()
    {
        var notices = new List<System.Text.Json.JsonElement>();
        var hub = new HubConnectionBuilder().WithUrl(Url.TrimEnd('/') + "/engine/message").Build();
        hub.On<System.Text.Json.JsonElement>("Notice", n => { lock (notices) notices.Add(n); });
        await hub.StartAsync();
        return (hub, notices);
    }

    /// <summary>
    /// Makes a media file with ffmpeg: a test picture, with a sine tone unless audio is false.
    /// </summary>
    public static string MakeMedia(string dir, string name, int seconds, bool audio = true)
    {
        var path = Path.Combine(dir, name);
        var args = $"-y -f lavfi -i testsrc=duration={seconds}:size=64x64:rate=5 "
            + (audio ? $"-f lavfi -i sine=frequency=440:duration={seconds} -shortest " : "") + $"\"{path}\"";
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", args) { RedirectStandardError = true })!;
        ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    public void Dispose() => _factory.Dispose();
}

[CollectionDefinition("engine")]
public class EngineCollection : ICollectionFixture<EngineFixture>
{
}
