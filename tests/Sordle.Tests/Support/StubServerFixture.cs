using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Sordle.Stubs;

namespace Sordle.Tests.Support;

/// <summary>
/// The stand-in server, started in-process on 127.0.0.1 at a free port. Use it as a class
/// fixture; each fixture is its own server, so in-memory state (tokens, read markers) is per class.
/// </summary>
public class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>The server's address without a trailing slash, e.g. http://127.0.0.1:41234.</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>Extra command-line settings for the server (e.g. "--Updates:Version=9.0.0").</summary>
    protected virtual string[] Settings => [];

    public async Task InitializeAsync()
    {
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", .. Settings]);
        await _app.StartAsync();
        var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!;
        BaseUrl = addresses.Addresses.First().TrimEnd('/');
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
