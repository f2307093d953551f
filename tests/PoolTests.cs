using Microsoft.Extensions.DependencyInjection;
using WelneZo.Stubs;

namespace WelneZo.Tests;

public sealed class PoolTests(StubFixture stubs) : IClassFixture<StubFixture>
{
    [Fact]
    public async Task WarmingResumesAfterAnOutage()
    {
        var pool = new GukoConnectionPool();
        var uri = new Uri(stubs.Ws + "/api/v1/audio/realtime");
        // Three warm attempts fail against an unpaid key (the pool backs off 2 s, then 5 s).
        pool.Prewarm(uri, "tfk_outage");
        await Task.Delay(500);
        pool.Touch();
        await Task.Delay(2500);
        pool.Touch();
        await Task.Delay(5500);
        stubs.App.Services.GetRequiredService<GukoGateway>().Credit("tfk_outage", 10_000);
        pool.Refresh("network changed");
        // Touching on each wait covers a third attempt still under way at the refresh, whose
        // result the refresh discards.
        for (var i = 0; i < 50 && !pool.HasWarmConnection; i++) { pool.Touch(); await Task.Delay(100); }
        Assert.True(pool.HasWarmConnection);
        pool.Stop();
    }
}
