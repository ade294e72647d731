/*
 * Runs ConsulServicesRegistry and ConsulHttpClient against a live Consul agent: each test starts a
 * minimal web app on a loopback port and registers it under a random service name, then checks
 * round-robin selection, case-insensitive lookup, null for an unknown name, JSON fetches, the
 * default on a failed request, and that https addresses are sent unchanged.
 */
using Consul;
using EvreTix.Core.Common.Consul;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace EvreTix.Core.Common.Tests;

public class ConsulTests
{
    internal static readonly ConsulClient Client = new(c => c.Address = new Uri(TestSettings.Configuration["Consul:Url"]));

    /// <summary>A service instance on a free loopback port answering GET /echo/{text} with {"text": text}.</summary>
    internal static async Task<WebApplication> StartInstanceAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port; once started, Urls holds the bound address, from
        // which RegisterAsync takes the port.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapGet("/echo/{text}", (string text) => Results.Json(new { text }));
        await app.StartAsync();
        return app;
    }

    internal static async Task RegisterAsync(string id, string name, WebApplication instance) =>
        await Client.Agent.ServiceRegister(new AgentServiceRegistration
        {
            ID = id, Name = name, Address = "127.0.0.1", Port = new Uri(instance.Urls.First()).Port
        });

    [Fact]
    public async Task GetAsync_HandsOutEachInstanceOnceBeforeRepeats_IgnoringCase()
    {
        await using var instance = await StartInstanceAsync();
        var name = "Svc-" + Guid.NewGuid().ToString("N");
        // Three registrations point at the same instance under distinct IDs, so only the IDs tell
        // the picks apart.
        foreach (var i in new[] { 1, 2, 3 })
        {
            await RegisterAsync($"{name}-{i}", name, instance);
        }
        var registry = new ConsulServicesRegistry(Client);

        var ids = new List<string>();
        for (var i = 0; i < 6; i++)
        {
            ids.Add((await registry.GetAsync(name.ToUpperInvariant())).ID);
        }

        // Six picks over three instances: each half must hold three distinct IDs, so no instance
        // repeats before every one has been handed out.
        Assert.Equal(3, ids.Take(3).Distinct().Count());
        Assert.Equal(3, ids.Skip(3).Distinct().Count());
        Assert.Null(await registry.GetAsync("unknown-" + name));
    }

    [Fact]
    public async Task ConsulHttpClient_GetsJsonFromTheInstance_DefaultOnFailure()
    {
        await using var instance = await StartInstanceAsync();
        var name = "svc-" + Guid.NewGuid().ToString("N");
        await RegisterAsync(name, name, instance);
        var service = await new ConsulServicesRegistry(Client).GetAsync(name);
        var client = new ConsulHttpClient(new HttpClient());

        var answer = await client.GetAsync<Dictionary<string, string>>($"{service.Address}:{service.Port}/echo/hi");
        var missing = await client.GetAsync<Dictionary<string, string>>($"http://{service.Address}:{service.Port}/none");

        Assert.Equal("hi", answer["text"]);
        Assert.Null(missing);

        // An https address is requested as it is, with no http:// put in front.
        var secure = await new ConsulHttpClient(new HttpClient(new EchoUri())).GetAsync<Dictionary<string, string>>("https://svc.test:8443/echo/hi");
        Assert.Equal("https://svc.test:8443/echo/hi", secure["uri"]);
    }

    /// <summary>
    /// Answers every request with its own URI as JSON, so the test sees exactly which address
    /// ConsulHttpClient sent, without any network.
    /// </summary>
    private class EchoUri : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage { Content = new StringContent($"{{\"uri\": \"{request.RequestUri}\"}}") });
    }
}
