extern alias server;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Engine.Tests;

/// <summary>
/// stubs/Server started once for the test run on a free loopback port.
/// </summary>
public static class StubServer
{
    private static readonly Lazy<string> _url = new(() => StartOnKestrel(new WebApplicationFactory<server::Program>()));

    /// <summary>
    /// Starts the app on a free loopback port; answers its base address, ending with "/".
    /// </summary>
    public static string StartOnKestrel<T>(WebApplicationFactory<T> factory) where T : class
    {
        factory.UseKestrel(0);
        factory.StartServer();
        var address = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return address.Replace("[::1]", "127.0.0.1").Replace("localhost", "127.0.0.1").TrimEnd('/') + "/";
    }

    /// <summary>
    /// Base address, ending with "/".
    /// </summary>
    public static string Url => _url.Value;
}
