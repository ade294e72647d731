// Stands in for the push-notification gateway: a POST (any path) of an FCMRequest
// ({ appId, sendNotificationRequest: { registration_ids, Notification, data } }) answers an
// FCMResponse counting Success (non-blank registration ids) and Failure (blank ones) and giving a
// Multicast_id. GET / lists every request received with the id it was given.
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class PushGateway
{
    private static readonly ConcurrentQueue<object> _received = new();
    private static long _multicastId;

    public static void Map(RouteGroupBuilder group)
    {
        group.MapGet("/", () => Results.Text(JsonConvert.SerializeObject(_received), "application/json"));
        group.MapPost("/{**path}", async (HttpRequest request) =>
        {
            var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var ids = body.SelectToken("sendNotificationRequest.registration_ids")?.Select(t => (string)t).ToList() ?? new List<string>();
            var success = ids.Count(id => !string.IsNullOrWhiteSpace(id));
            var multicastId = Interlocked.Increment(ref _multicastId).ToString();
            _received.Enqueue(new { Path = request.Path.Value, Request = body, Multicast_id = multicastId });
            var answer = new JObject { ["Multicast_id"] = multicastId, ["Success"] = success, ["Failure"] = ids.Count - success };
            if (ids.Count == 0)
            {
                answer["ErrDesc"] = "No registration ids";
                answer["TechErrDesc"] = "sendNotificationRequest.registration_ids is missing or empty";
            }

            return Results.Text(answer.ToString(Formatting.None), "application/json");
        });
    }
}
