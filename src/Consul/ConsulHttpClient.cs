/*
 * HTTP GET helper that fetches a URI and deserializes the JSON body into the requested type,
 * together with the options class that holds Consul settings.
 */
using Newtonsoft.Json;
using System.Net.Http;

namespace EvreTix.Core.Common.Consul
{
    public class ConsulHttpClient : IConsulHttpClient
    {
        private readonly HttpClient _client;

        public ConsulHttpClient(HttpClient client)
        {
            _client = client;
        }

        public async Task<T> GetAsync<T>(string requestUri)
        {
            var uri = requestUri.StartsWith("http://") || requestUri.StartsWith("https://") ? requestUri : "http://" + requestUri;
            using var response = await _client.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status returns default(T), which is null for reference types,
                // instead of throwing.
                return default;
            }

            var responseJson = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(responseJson);
        }
    }

    public class ConsulOptions
    {
        public bool Enabled { get; set; }
        public string Url { get; set; }
        public string Service { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public bool PingEnabled { get; set; }
        public string PingEndpoint { get; set; }
        public int PingInterval { get; set; }
        public int RemoveAfterInterval { get; set; }
        public int RequestRetries { get; set; }
        public bool SkipLocalhostDockerDnsReplace { get; set; }
    }
}
