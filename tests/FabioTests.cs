/*
 * Tests the IFabioHttpClient that AddFabio registers, with Fabio switched on and off. It uses
 * ConsulTests helpers to start an echo instance and register it, and reads Fabio's routed log to
 * count retries.
 */
using EvreTix.Core.Common.Fabio;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvreTix.Core.Common.Tests;

public class FabioTests
{
    /// <summary>
    /// The in-memory source is added last, so its fabio:Enabled value overrides the one in the test
    /// configuration.
    /// </summary>
    private static IFabioHttpClient Client(bool enabled) => new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddConfiguration(TestSettings.Configuration)
            .AddInMemoryCollection(new Dictionary<string, string> { ["fabio:Enabled"] = enabled.ToString() }).Build())
        .AddFabio()
        .BuildServiceProvider()
        .GetRequiredService<IFabioHttpClient>();

    [Fact]
    public async Task GetAsync_GoesThroughFabioToARegisteredInstance()
    {
        await using var instance = await ConsulTests.StartInstanceAsync();
        var name = "fabio-" + Guid.NewGuid().ToString("N");
        // A fresh name per test keeps its route apart from those of other runs.
        await ConsulTests.RegisterAsync(name, name, instance);

        var answer = await Client(true).GetAsync<Dictionary<string, string>>($"{name}/echo/hi");
        var secure = await Client(true).GetAsync<Dictionary<string, string>>($"https://{name}/echo/secure");

        Assert.Equal("hi", answer["text"]);
        Assert.Equal("secure", secure["text"]);
    }

    [Fact]
    public async Task GetAsync_UnknownService_RetriedThenDefault()
    {
        var name = "fabio-" + Guid.NewGuid().ToString("N");

        // Nothing is registered under this name, so the call is expected to return the default
        // null rather than throw.
        var answer = await Client(true).GetAsync<Dictionary<string, string>>($"http://{name}/echo/hi");

        Assert.Null(answer);
        var routed = JArray.Parse(await new HttpClient().GetStringAsync(TestSettings.Configuration["fabio:Url"] + "/api/routed"));
        // One first attempt plus RequestRetries retries: with RequestRetries set to 2, Fabio
        // records 3 requests for the name.
        Assert.Equal(1 + TestSettings.Configuration.GetValue<int>("fabio:RequestRetries"), routed.Count(r => (string)r["Service"] == name));
    }

    [Fact]
    public async Task GetAsync_Disabled_SendsTheRequestUnchanged()
    {
        await using var instance = await ConsulTests.StartInstanceAsync();

        // With Fabio off, the host:port address is called as given and reaches the instance
        // directly.
        var answer = await Client(false).GetAsync<Dictionary<string, string>>($"127.0.0.1:{new Uri(instance.Urls.First()).Port}/echo/direct");

        Assert.Equal("direct", answer["text"]);
    }
}
