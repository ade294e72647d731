/*
 * Registers Fabio settings bound from configuration and a typed HTTP client whose requests pass
 * through FabioMessageHandler.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EvreTix.Core.Common.Fabio;

public static class Extensions
{
    public static IServiceCollection AddFabio(this IServiceCollection services)
    {
        // A throwaway provider is built only to read IConfiguration, and the using block disposes
        // it once the "fabio" section is bound.
        using (var provider = services.BuildServiceProvider())
        {
            var configuration = provider.GetService<IConfiguration>();
            services.Configure<FabioOptions>(configuration.GetSection("fabio"));
        }
        services.AddTransient<FabioMessageHandler>();
        services.AddHttpClient<IFabioHttpClient, FabioHttpClient>()
            .AddHttpMessageHandler<FabioMessageHandler>();

        return services;
    }
}
