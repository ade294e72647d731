/*
 * Sends a notification through FCMService both ways: once with the URL taken from configuration
 * and once with the URL passed in.
 */
using EvreTix.Core.Common.Firebase;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace EvreTix.Core.Common.Tests;

public class FCMTests
{
    /// <summary>
    /// The configuration passed here decides whether the URL-less SendNotification overload can
    /// find its endpoint.
    /// </summary>
    private static FCMService Service(IConfiguration config) =>
        new(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            config, NullLogger<FCMService>.Instance);

    private static FCMRequest Request() => new()
    {
        AppID = "tests",
        Request = new SendNotificationRequest
        {
            RegistrationIds = new() { "device-1", "", "device-2" },
            Notification = new Notification { Title = "t", Body = "b" },
            Data = new FCMData { Action = "open", Page = "home" }
        }
    };

    [Fact]
    public async Task SendNotification_PostsToTheConfiguredUrl()
    {
        var response = await Service(TestSettings.Configuration).SendNotification(Request());

        Assert.Equal(2, response.Success);
        Assert.Equal(1, response.Failure);
        Assert.False(string.IsNullOrEmpty(response.Multicast_id));
    }

    [Fact]
    public async Task SendNotification_PostsToTheGivenUrl()
    {
        // An empty configuration shows that the explicit URL argument alone is enough to send.
        var response = await Service(new ConfigurationBuilder().Build())
            .SendNotification(TestSettings.Configuration["FCMNotificationUrl"], Request());

        Assert.Equal(2, response.Success);
        Assert.Equal(1, response.Failure);
    }
}
