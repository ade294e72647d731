// Stands in for the error-tracing service: POST /Log stores an error log (giving it a TrackingId
// when none is sent), GET /Log/{appCode}/{trackingId} reads the logs stored under both,
// GET /applications lists the applications that have logged, GET /Log lists every stored log.
// Answers are StandardResponse<T> JSON: { Success, Message, Result }.
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class ErrorTracingServer
{
    private static readonly ConcurrentQueue<JObject> _logs = new();

    public static void Map(RouteGroupBuilder group)
    {
        group.MapPost("/Log", async (HttpRequest request) =>
        {
            var log = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            if (string.IsNullOrEmpty((string)log["AppCode"]))
            {
                return Answer(false, "AppCode is required", null, 400);
            }

            if (string.IsNullOrEmpty((string)log["TrackingId"]))
            {
                log["TrackingId"] = Guid.NewGuid().ToString("N");
            }

            _logs.Enqueue(log);
            return Answer(true, "Log stored", log);
        });
        group.MapGet("/Log", () => Answer(true, null, _logs.ToList()));
        group.MapGet("/Log/{appCode}/{trackingId}", (string appCode, string trackingId) =>
            Answer(true, null, _logs.Where(l => (string)l["AppCode"] == appCode && (string)l["TrackingId"] == trackingId).ToList()));
        group.MapGet("/applications", () =>
            Answer(true, null, _logs.Select(l => (string)l["AppCode"]).Distinct()
                .Select((code, index) => new { Id = index + 1, AppCode = code, AppName = code, Status = "Active" })));
    }

    private static IResult Answer(bool success, string message, object result, int status = 200) =>
        Results.Text(JsonConvert.SerializeObject(new { Success = success, Message = message, Result = result }), "application/json", statusCode: status);
}
