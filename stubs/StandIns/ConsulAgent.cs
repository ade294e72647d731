// Stands in for a Consul agent's HTTP API (the part the Consul NuGet client calls for agent services):
// PUT /v1/agent/service/register, PUT /v1/agent/service/deregister/{id}, GET /v1/agent/services.
// Registrations are kept in memory, keyed by service ID (the name when no ID is given).
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class ConsulAgent
{
    private static readonly ConcurrentDictionary<string, JObject> _services = new();

    public static void Map(RouteGroupBuilder group)
    {
        group.MapPut("/v1/agent/service/register", async (HttpRequest request) =>
        {
            var registration = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var name = (string)registration["Name"];
            if (string.IsNullOrEmpty(name))
            {
                return Results.BadRequest("Missing service name");
            }

            var id = string.IsNullOrEmpty((string)registration["ID"]) ? name : (string)registration["ID"];
            _services[id] = new JObject
            {
                ["ID"] = id,
                ["Service"] = name,
                ["Tags"] = registration["Tags"] ?? new JArray(),
                ["Meta"] = registration["Meta"] ?? new JObject(),
                ["Port"] = registration["Port"] ?? 0,
                ["Address"] = registration["Address"] ?? "",
                ["EnableTagOverride"] = registration["EnableTagOverride"] ?? false
            };
            return Results.Ok();
        });
        group.MapPut("/v1/agent/service/deregister/{id}", (string id) =>
            _services.TryRemove(id, out _) ? Results.Ok() : Results.NotFound($"Unknown service ID \"{id}\""));
        group.MapGet("/v1/agent/services", () =>
            Results.Text(JsonConvert.SerializeObject(_services.ToDictionary(s => s.Key, s => s.Value)), "application/json"));
    }
}
