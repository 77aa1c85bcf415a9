namespace StandIns;

/// <summary>
/// One web server for every stand-in of an outside service; each maps its own paths.
/// By hand: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:54321
/// </summary>
public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        HostedAccountStandIn.Map(app);
        UpdateFeedStandIn.Map(app);
        TweekStandIn.Map(app);
        return app;
    }
}
