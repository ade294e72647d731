/*
 * Fetches a URI with the injected HttpClient and deserializes the JSON body into the requested
 * type.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System.Net.Http;

namespace EvreTix.Core.Common.Fabio;
public class FabioHttpClient : IFabioHttpClient
{
    private readonly HttpClient _client;

    public FabioHttpClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<T> GetAsync<T>(string requestUri)
    {
        var fullRequestUri = requestUri.StartsWith("http://") || requestUri.StartsWith("https://") ? requestUri : $"http://{requestUri}";
        using var response = await _client.GetAsync(fullRequestUri);
        // A non-success status returns default(T), which is null for reference types, instead of
        // throwing.
        if (!response.IsSuccessStatusCode)
            return default(T);

        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
    }
}
