using Microsoft.Extensions.Configuration;

namespace EvreTix.Core.Common.Tests;

/// <summary>
/// The tests' settings (appsettings.json beside the tests), pointing the library at this machine's servers.
/// </summary>
public static class TestSettings
{
    public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json")
        .Build();
}
