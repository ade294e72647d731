/*
 * Runs the example host through WebApplicationFactory to check role-based access,
 * ErrorController's JSON answers and the Apple OAuth redirect. The last test builds a bare
 * WebApplication that holds only ErrorHandlerMiddleware, so the middleware's output is checked on
 * its own.
 */
using System.Net;
using System.Net.Http.Headers;
using EvreTix.Core.Common.Mvc;
using EvreTix.Core.Common.Types;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvreTix.Core.Common.Tests;

/// <summary>
/// The library's hosted pieces in the example host (tracing off here) and in a bare pipeline.
/// </summary>
public class HostTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public HostTests(WebApplicationFactory<Program> factory)
    {
        // WithWebHostBuilder returns a new factory whose setting overrides the host's
        // configuration for every client it creates.
        _factory = factory.WithWebHostBuilder(host => host.UseSetting("ErrorTracing:Enabled", "false"));
    }

    [Fact]
    public async Task AdminAndUserAuth_LetOnlyTheirRoleThrough()
    {
        var client = _factory.CreateClient();
        // Fetches a token for the given role on each call; a null role sends no Authorization
        // header at all.
        async Task<HttpStatusCode> Get(string path, string role)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (role != null)
            {
                var token = await client.GetStringAsync($"/token?user=u1&role={role}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return (await client.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await Get("/admin", "Admin"));
        Assert.Equal(HttpStatusCode.Forbidden, await Get("/admin", "User"));
        // No token yields 401, while a valid token with the wrong role yields 403.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("/admin", null));
        Assert.Equal(HttpStatusCode.OK, await Get("/user", "User"));
        Assert.Equal(HttpStatusCode.Forbidden, await Get("/user", "Admin"));
    }

    [Fact]
    public async Task ErrorController_KeepsTheStatusOfAnHttpResponseException()
    {
        var client = _factory.CreateClient();
        // The trace id sent in this header is expected back as traceId in the body.
        client.DefaultRequestHeaders.Add("X-ARS-TraceId", "trace-1");

        var response = await client.GetAsync("/fail/409");

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.False((bool)body["success"]);
        Assert.Equal("Failed on purpose", (string)body["message"]);
        Assert.Equal("trace-1", (string)body["traceId"]);
        // Outside PRD the stack trace is included in the answer.
        Assert.NotNull((string)body["stackTrace"]);
    }

    [Fact]
    public async Task ErrorController_AnswersOtherExceptionsWith400AndHidesTheStackOnPRD()
    {
        // Setting Env to PRD is what hides the stack trace.
        var client = _factory.WithWebHostBuilder(host => host.UseSetting("Env", "PRD")).CreateClient();

        // Status 0 raises an exception that is not an HTTP response exception, which is answered
        // with 400.
        var response = await client.GetAsync("/fail/0");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("A status is required", (string)body["message"]);
        Assert.Null((string)body["stackTrace"]);
    }

    [Fact]
    public async Task OAuthController_HandsTheAppleCodeToTheAndroidApp()
    {
        // Redirects are not followed, so the test can read the 307 response and its Location
        // header.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var response = await client.PostAsync("/api/v1/OAuth/apple-callback",
            new StringContent("{\"code\":\"c&1\",\"id_token\":\"t#2\"}", System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.TemporaryRedirect, response.StatusCode);
        // The values are URL-encoded into the intent URI: "c&1" becomes c%261 and "t#2" becomes
        // t%232.
        Assert.Equal("intent://callback?code=c%261&id_token=t%232#Intent;package=com.example.app;scheme=signinwithapple;end",
            response.Headers.Location.OriginalString);
    }

    [Fact]
    public async Task ErrorHandlerMiddleware_AnswersJsonWithTheCode()
    {
        var builder = WebApplication.CreateBuilder();
        // The test server runs the app in memory without opening a port.
        builder.WebHost.UseTestServer();
        await using var app = builder.Build();
        app.UseMiddleware<ErrorHandlerMiddleware>();
        app.MapGet("/sk", () => { throw new SkException("bad_input", "Bad input"); });
        app.MapGet("/other", () => { throw new InvalidOperationException("Broken"); });
        await app.StartAsync();
        var client = app.GetTestClient();

        var sk = await client.GetAsync("/sk");
        var other = await client.GetAsync("/other");

        Assert.Equal(HttpStatusCode.BadRequest, sk.StatusCode);
        Assert.Equal("application/json", sk.Content.Headers.ContentType.MediaType);
        // The body is compared as an exact string, so the key names "code" and "Message" must keep
        // this spelling and letter case.
        Assert.Equal("{\"code\":\"bad_input\",\"Message\":\"Bad input\"}", await sk.Content.ReadAsStringAsync());
        Assert.Equal("{\"code\":\"error\",\"Message\":\"Broken\"}", await other.Content.ReadAsStringAsync());
    }
}
