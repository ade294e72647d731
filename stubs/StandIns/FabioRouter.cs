// Stands in for Fabio, the HTTP router that routes by the services registered in Consul:
// GET /{service}/{rest} goes to "/{rest}" on an instance of {service} read from the Consul agent
// stand-in, instances taken in turn; 502 when none is registered or the instance can't be reached.
// GET /api/routed lists the requests it routed.
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class FabioRouter
{
    private static readonly ConcurrentQueue<object> _routed = new();
    private static int _turn;

    public static void Map(RouteGroupBuilder group, int consulPort)
    {
        group.MapGet("/api/routed", () => Results.Text(JsonConvert.SerializeObject(_routed), "application/json"));
        group.MapGet("/{service}/{**rest}", async (string service, string rest, HttpContext context, IHttpClientFactory factory) =>
        {
            using var client = factory.CreateClient();
            var services = JObject.Parse(await client.GetStringAsync($"http://127.0.0.1:{consulPort}/v1/agent/services"));
            var instances = services.Properties().Select(p => p.Value)
                .Where(s => string.Equals((string)s["Service"], service, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (instances.Count == 0)
            {
                _routed.Enqueue(new { Service = service, Path = "/" + rest, Instance = (string)null, Status = 502 });
                return Results.Text($"No route for service \"{service}\"", statusCode: 502);
            }

            var instance = instances[(int)((uint)Interlocked.Increment(ref _turn) % instances.Count)];
            var address = string.IsNullOrEmpty((string)instance["Address"]) ? "127.0.0.1" : (string)instance["Address"];
            var target = $"http://{address}:{instance["Port"]}/{rest}{context.Request.QueryString}";
            try
            {
                using var response = await client.GetAsync(target);
                var body = await response.Content.ReadAsStringAsync();
                _routed.Enqueue(new { Service = service, Path = "/" + rest, Instance = (string)instance["ID"], Status = (int)response.StatusCode });
                return Results.Text(body, response.Content.Headers.ContentType?.ToString(), statusCode: (int)response.StatusCode);
            }
            catch (HttpRequestException e)
            {
                _routed.Enqueue(new { Service = service, Path = "/" + rest, Instance = (string)instance["ID"], Status = 502 });
                return Results.Text(e.Message, statusCode: 502);
            }
        });
    }
}
