// Stands in for the mail gateway: a POST (any path) of a multipart form with an "EmailData" JSON part
// ({ AppID, SendEmailRequest: { To, Subject, Body, IsBodyHtml } }) and an optional "EmailAttachment"
// file. Answers { Success: 1 }, or { Success: 0, ErrDesc, TechErrDesc } when the mail can't be
// delivered (no EmailData or no recipient). GET / lists every mail received, delivered or not.
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public static class MailGateway
{
    private static readonly ConcurrentQueue<object> _mails = new();

    public static void Map(RouteGroupBuilder group)
    {
        group.MapGet("/", () => Results.Text(JsonConvert.SerializeObject(_mails), "application/json"));
        group.MapPost("/{**path}", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var emailData = form["EmailData"].ToString();
            var data = string.IsNullOrEmpty(emailData) ? null : JObject.Parse(emailData);
            var files = form.Files.GetFiles("EmailAttachment").Select(f =>
            {
                using var content = new MemoryStream();
                f.CopyTo(content);
                return new { f.FileName, Content = content.ToArray() };
            }).ToList();

            string error = null;
            if (data == null)
            {
                error = "The EmailData part is missing";
            }
            else if (string.IsNullOrWhiteSpace((string)data.SelectToken("SendEmailRequest.To")))
            {
                error = "SendEmailRequest.To names no recipient";
            }

            _mails.Enqueue(new { Path = request.Path.Value, EmailData = data, Attachments = files, Delivered = error == null });
            var answer = error == null
                ? (object)new { Success = 1 }
                : new { Success = 0, ErrDesc = "Mail not delivered", TechErrDesc = error };
            return Results.Text(JsonConvert.SerializeObject(answer), "application/json");
        });
    }
}
