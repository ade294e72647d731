using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EvreTix.Core.Common.Fabio;

public static class Extensions
{
    public static IServiceCollection AddFabio(this IServiceCollection services)
    {
        using (var scope = services.BuildServiceProvider())
        {
            var configuration = scope.GetService<IConfiguration>();
            services.Configure<FabioOptions>(configuration.GetSection("fabio"));
        }
        services.AddTransient<FabioMessageHandler>();
        services.AddHttpClient<IFabioHttpClient, FabioHttpClient>()
            .AddHttpMessageHandler<FabioMessageHandler>();

        return services;
    }
}
