/*
 * Exercises MailGatewayService against the gateway server named in the "MailGateway" settings
 * section. That server records each posted mail and returns the full list as JSON from its root
 * path. Each test builds a fresh service from those options, the test configuration and an
 * IHttpClientFactory taken from a throwaway service collection. Tests find their own mail by a
 * random subject, since the server also keeps mails from earlier runs.
 */
using System.Text;
using EvreTix.Core.Common.Email;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvreTix.Core.Common.Tests;

public class MailGatewayTests
{
    /// <summary>
    /// Read once for the class and shared by Service() and by the query against the server root.
    /// </summary>
    private static readonly EmailOptions Settings = TestSettings.Configuration.GetOptions<EmailOptions>("MailGateway");

    private static MailGatewayService Service() => new(Microsoft.Extensions.Options.Options.Create(Settings), TestSettings.Configuration,
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

    [Fact]
    public async Task SendMail_PostsTheJsonAndTheFirstAttachmentOnly()
    {
        // A GUID in "N" format (32 hex digits, no dashes) makes the subject unique, so Single
        // below finds only this run's mail.
        var subject = "mail-" + Guid.NewGuid().ToString("N");

        await Service().SendMail(new EmailObject
        {
            AppID = "tests", Subject = subject, Body = "<b>hi</b>", Receivers = new() { "a@example.com", "b@example.com" },
            Attachments = new()
            {
                new Attachment { Name = "first.txt", Content = Encoding.UTF8.GetBytes("one") },
                new Attachment { Name = "second.txt", Content = Encoding.UTF8.GetBytes("two") }
            }
        });

        // Resolving "/" against the server base URI drops any path the base carries, so the
        // listing always comes from the server root.
        var mails = JArray.Parse(await new HttpClient().GetStringAsync(new Uri(new Uri(Settings.Server), "/")));
        var mail = mails.Single(m => (string)m.SelectToken("EmailData.SendEmailRequest.Subject") == subject);
        // The two receivers arrive joined by semicolons into one To string.
        Assert.Equal("a@example.com;b@example.com", (string)mail.SelectToken("EmailData.SendEmailRequest.To"));
        Assert.True((bool)mail.SelectToken("EmailData.SendEmailRequest.IsBodyHtml"));
        // Two attachments were sent, but the gateway record holds only one, the first.
        var attachment = Assert.Single(mail["Attachments"]);
        Assert.Equal("first.txt", (string)attachment["FileName"]);
        Assert.Equal("one", Encoding.UTF8.GetString((byte[])attachment["Content"]));
    }

    [Fact]
    public async Task SendMail_GatewayRefuses_ThrowsWithItsTexts()
    {
        var ex = await Assert.ThrowsAsync<Exception>(() => Service().SendMail(new EmailObject
        {
            AppID = "tests", Subject = "no recipient", Body = "x", Receivers = new()
        }));

        // The message joins a fixed prefix with the gateway's own error text.
        Assert.Equal("Mail not delivered SendEmailRequest.To names no recipient", ex.Message);
    }

    [Fact]
    public async Task SendMail_StringOverload_IsNotSupported()
    {
        await Assert.ThrowsAsync<NotSupportedException>(() => Service().SendMail("A", "a@example.com", "s", "b"));
    }
}
