/*
 * Checks that ErrorTracingService writes logs, reads them back by tracking id, lists applications
 * and returns null while disabled. ErrorControllerTests then follows a failing request through the
 * example host to the log stored for it.
 */
using EvreTix.Core.Common.ErrorTracing;
using EvreTix.Core.Common.Options;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace EvreTix.Core.Common.Tests;

public class ErrorTracingTests
{
    internal static readonly ErrorTracingOptions Settings = TestSettings.Configuration.GetOptions<ErrorTracingOptions>("ErrorTracing");

    /// <summary>
    /// Builds a fresh IHttpClientFactory from a minimal service collection and falls back to the
    /// shared Settings when no options are given.
    /// </summary>
    internal static ErrorTracingService Service(ErrorTracingOptions options = null) =>
        new(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            Microsoft.Extensions.Options.Options.Create(options ?? Settings));

    [Fact]
    public async Task WriteLog_FillsAnEmptyAppCode_RetrieveLogReadsItBack()
    {
        var message = "failed-" + Guid.NewGuid().ToString("N");

        // No AppCode or TrackingId is set, so the returned log must carry the configured AppCode
        // and a tracking id usable for RetrieveLog.
        var stored = await Service().WriteLog(new ErrorLog { Message = message, Source = "tests", RequestContent = "", ResponseContent = "" });
        var logs = await Service().RetrieveLog(stored.TrackingId);

        Assert.Equal(Settings.AppCode, stored.AppCode);
        Assert.Equal(message, Assert.Single(logs).Message);
    }

    [Fact]
    public async Task WriteLog_KeepsItsOwnAppCode_GetApplicationsListsIt()
    {
        var appCode = "APP-" + Guid.NewGuid().ToString("N");

        // An AppCode and a TrackingId set by the caller must come back unchanged.
        var stored = await Service().WriteLog(new ErrorLog { AppCode = appCode, TrackingId = "t-1", Message = "m", Source = "tests" });
        var applications = await Service().GetApplications();

        Assert.Equal(appCode, stored.AppCode);
        Assert.Equal("t-1", stored.TrackingId);
        Assert.Contains(applications, a => a.AppCode == appCode);
    }

    [Fact]
    public async Task Disabled_ReturnsNullWithoutACall_NullLogThrows()
    {
        // With Enabled false, all three calls below are expected to return null.
        var service = Service(new ErrorTracingOptions { Enabled = false, BaseUrl = "http://127.0.0.1:1", AppCode = "X" });

        Assert.Null(await service.GetApplications());
        Assert.Null(await service.WriteLog(new ErrorLog { Message = "m" }));
        Assert.Null(await service.RetrieveLog("t-1"));
        // Service() here uses the enabled Settings, so a null log throws even when tracing is on.
        Assert.Equal("Log is empty", (await Assert.ThrowsAsync<Exception>(() => Service().WriteLog(null))).Message);
    }
}

/// <summary>
/// IClassFixture shares one host among this class's tests.
/// </summary>
public class ErrorControllerTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public ErrorControllerTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Error_AnswerCarriesTheTrackingIdOfTheStoredLog()
    {
        var response = await _factory.CreateClient().GetAsync("/fail/409");
        var answer = JsonConvert.DeserializeObject<StandardResponse>(await response.Content.ReadAsStringAsync());
        // The options come from the host's own container, so the log is read from the same tracing
        // service that the host wrote to.
        var options = _factory.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<ErrorTracingOptions>>().Value;

        // The TraceId in the error answer serves as the tracking id of exactly one stored log.
        var log = Assert.Single(await ErrorTracingTests.Service(options).RetrieveLog(answer.TraceId));

        Assert.Equal(409, (int)response.StatusCode);
        Assert.Equal("Failed on purpose", answer.Message);
        Assert.Contains("Failed on purpose", log.ResponseContent);
    }
}
