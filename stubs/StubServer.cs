// Builds the stand-in app with all three stand-ins; the tests start the same app in-process on
// 127.0.0.1 port 0.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace WelneZo.Stubs;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<PlatformAccounts>();
        builder.Services.AddSingleton<GukoGateway>();
        var app = builder.Build();
        app.UseWebSockets();
        PlatformStub.Map(app);
        GukoStub.Map(app);
        ChatStub.Map(app);
        return app;
    }

    /// <summary>The address the started app listens on, e.g. http://127.0.0.1:41234.</summary>
    public static string Address(this WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    internal static string? Bearer(HttpContext context)
        => context.Request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ", StringComparison.Ordinal) && value.Length > 7 ? value[7..] : null;
}
