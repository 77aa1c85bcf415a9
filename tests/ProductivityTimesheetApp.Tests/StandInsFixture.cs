using Microsoft.AspNetCore.Builder;
using ProductivityTimesheetApp.Infrastructure;
using StandIns;

namespace ProductivityTimesheetApp.Tests;

/// <summary>
/// Runs the stand-ins in-process once, on the loopback address the test build's metadata names.
/// </summary>
public sealed class StandInsFixture : IAsyncLifetime
{
    public const string TweekKey = "test-tweek-key";
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Only scheme, host and port of SupabaseUrl are kept, since --urls takes a base address
        // and not a path.
        var address = new Uri(ApplicationInfo.GetMetadata("SupabaseUrl")).GetLeftPart(UriPartial.Authority);
        _app = StandInServer.Build(["--urls", address]);
        // The key is registered before the server starts taking requests.
        TweekStandIn.AcceptKey(TweekKey);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}

[CollectionDefinition(Name)]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>
{
    public const string Name = "Stand-ins";
}
