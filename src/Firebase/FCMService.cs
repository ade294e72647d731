/*
 * Sends push notification requests by serializing an FCMRequest to JSON, posting it with a client
 * from IHttpClientFactory and deserializing the reply into FCMResponse. The two overloads differ
 * only in where the target URL comes from: the "FCMNotificationUrl" configuration key or the
 * caller. Any failure, from serializing through reading the reply, is logged and then rethrown, so
 * callers still see the original exception.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace EvreTix.Core.Common.Firebase
{
    public class FCMService : IFCMService
    {
        private readonly ILogger<FCMService> _logger;
        private readonly IHttpClientFactory _httpFactory; 
        private readonly IConfiguration _config;

        public FCMService(IHttpClientFactory factory, IConfiguration config, ILogger<FCMService> logger)
        {
            _httpFactory = factory;
            _config = config;
            _logger = logger;
        }
        public async Task<FCMResponse> SendNotification(FCMRequest request)
        {
            FCMResponse fcmResponse = new FCMResponse() { Success = 0 };

            try
            {
                // If the key is missing this is null and the post throws, which the catch below
                // logs and rethrows.
                var serverUrl = _config.GetValue<string>("FCMNotificationUrl");

                var content = new StringContent(
                JsonConvert.SerializeObject(request),
                Encoding.UTF8, "application/json");

                using (HttpClient client = _httpFactory.CreateClient())
                {
                    using (HttpResponseMessage response = await client.PostAsync(serverUrl, content))
                    {
                        // The body is read and deserialized whatever the status code, so an error
                        // reply comes back as whatever fields its JSON fills, and a non-JSON body
                        // throws.
                        var resultResponse = await response.Content.ReadAsStringAsync();
                        fcmResponse = JsonConvert.DeserializeObject<FCMResponse>(resultResponse);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{MethodName}: SendNotification failed", "FCMSendNotification");
                throw;
            }

            return fcmResponse;
        }

        /// <summary>
        /// Same flow, but with the endpoint supplied by the caller instead of read from
        /// configuration.
        /// </summary>
        public async Task<FCMResponse> SendNotification(string serverUrl, FCMRequest request)
        {
            FCMResponse fcmResponse = new FCMResponse() { Success = 0 };

            try
            {

                var content = new StringContent(
                JsonConvert.SerializeObject(request),
                Encoding.UTF8, "application/json");

                using (HttpClient client = _httpFactory.CreateClient())
                {
                    using (HttpResponseMessage response = await client.PostAsync(serverUrl, content))
                    {
                        var resultResponse = await response.Content.ReadAsStringAsync();
                        fcmResponse = JsonConvert.DeserializeObject<FCMResponse>(resultResponse);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{MethodName}: SendNotification failed", "FCMSendNotification");
                throw;
            }

            return fcmResponse;
        }
    }
}
