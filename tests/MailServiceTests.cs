/*
 * Sends mail through MailService over SMTP to a local server, then loads the delivered messages
 * back as MimeKit messages from the Maildir "new" folder under the repository root. Each test tags
 * its subject with a GUID so Delivered can pick out its own message among all earlier ones.
 * Options come from the "Smtp" section. Tests that set port 1 show which options the service
 * really used, since nothing answers there. The asserts cover the subject prefix taken from the
 * "Env" setting, sender and recipient formatting, Cc parsing, Bcc delivery, body type and
 * attachments from disk or memory.
 */
using System.Runtime.CompilerServices;
using EvreTix.Core.Common.Email;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Xunit;

namespace EvreTix.Core.Common.Tests;

// Job 15: MailService over SMTP to Debian's aiosmtpd (port 12525, stubs/up), which stores each message in a Maildir
// and lists every envelope recipient (Bcc too) in its X-RcptTo header.
public class MailServiceTests
{
    /// <summary>
    /// Binds a new EmailOptions object on every call, so a test may change its copy without
    /// touching any other.
    /// </summary>
    private static EmailOptions Smtp() => TestSettings.Configuration.GetSection("Smtp").Get<EmailOptions>();

    private static MailService NewService(IConfiguration config, EmailOptions options = null) =>
        new(Microsoft.Extensions.Options.Options.Create(options ?? Smtp()), config);

    /// <summary>
    /// CallerFilePath gives this source file's path at compile time; one directory up is taken as
    /// the repository top, which the Maildir setting is relative to.
    /// </summary>
    private static string RepoTop([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), ".."));

    // The delivered message whose subject ends with the given tag.
    private static MimeMessage Delivered(string tag)
    {
        var dir = Path.Combine(RepoTop(), TestSettings.Configuration["Smtp:Maildir"], "new");
        // Single fails if no message or several messages carry the tag, so each test needs its own
        // tag.
        return Directory.GetFiles(dir).Select(f => MimeMessage.Load(f)).Single(m => m.Subject.EndsWith(tag));
    }

    /// <summary>
    /// Reads the attachment's decoded content; the cast to MimePart holds for the attachments these
    /// tests send.
    /// </summary>
    private static string Text(MimeEntity part) => new StreamReader(((MimePart)part).Content.Open()).ReadToEnd();

    private static string TempFile(string text)
    {
        // A GUID name keeps parallel tests from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), $"mail-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task SendMail_ByAddress_CcBccHtmlFileAttachmentAndEnvPrefix()
    {
        var tag = Guid.NewGuid().ToString("N");
        var file = TempFile("from disk");

        // The display name given first replaces the one inside the address, and the empty entries
        // and spaces between semicolons in the Cc list are dropped.
        await NewService(TestSettings.Configuration).SendMail("Ann Receiver", "Other Name <ann@evretix.test>", "Report " + tag, "<p>Hello</p>",
            "cc1@evretix.test;; cc2@evretix.test; ", "bcc@evretix.test", attachmentPath: new List<string> { file });

        var mail = Delivered(tag);
        Assert.Equal($"{TestSettings.Configuration["Env"]} - Report {tag}", mail.Subject);
        Assert.Equal("\"EvreTix Tests\" <tests@evretix.test>", mail.From.ToString());
        Assert.Equal("\"Ann Receiver\" <ann@evretix.test>", mail.To.ToString());
        Assert.Equal(new[] { "cc1@evretix.test", "cc2@evretix.test" }, mail.Cc.Mailboxes.Select(x => x.Address));
        // Bcc addresses are not kept in the stored headers, so delivery to them shows only in the
        // server's recipient header.
        Assert.Contains("bcc@evretix.test", mail.Headers["X-RcptTo"]);
        Assert.Empty(mail.Bcc);
        Assert.Equal("<p>Hello</p>", mail.HtmlBody);
        Assert.Equal("from disk", Text(mail.Attachments.Single()));
    }

    [Fact]
    public async Task SendMail_EmailObject_CustomOptionsTextBodyAttachmentsAndNoPrefixInPrd()
    {
        var tag = Guid.NewGuid().ToString("N");
        var file = TempFile("from disk");
        var custom = Smtp();
        custom.Sender = "Custom Sender";
        custom.From = "custom@evretix.test";
        var configured = Smtp();
        configured.Port = 1; // nothing listens there, so the send only works through the custom options

        // LoadOption supplies the custom options and CustomizedOption makes the send use them; Env
        // "PRD" leaves the subject without a prefix.
        await NewService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Env"] = "PRD" }).Build(), configured).LoadOption(custom).SendMail(new EmailObject
        {
            Receivers = new List<string> { "r1@evretix.test", "r2@evretix.test" },
            CCs = new List<string> { "cc@evretix.test" },
            BCCs = new List<string> { "bcc@evretix.test" },
            Subject = "Plain " + tag,
            Body = "Hello",
            IsHtmlBody = false,
            CustomizedOption = true,
            Attachments = new List<Attachment> { new() { Name = "memory.txt", Content = "from bytes"u8.ToArray() }, new() { Name = file } }
        });

        var mail = Delivered(tag);
        Assert.Equal("Plain " + tag, mail.Subject);
        Assert.Equal("\"Custom Sender\" <custom@evretix.test>", mail.From.ToString());
        Assert.Equal(new[] { "r1@evretix.test", "r2@evretix.test" }, mail.To.Mailboxes.Select(x => x.Address));
        Assert.Equal("cc@evretix.test", mail.Cc.Mailboxes.Single().Address);
        Assert.Contains("bcc@evretix.test", mail.Headers["X-RcptTo"]);
        Assert.Equal("Hello", mail.TextBody.Trim());
        Assert.Null(mail.HtmlBody);
        // Attachments keep list order, and an Attachment with only a Name is read from that path
        // on disk.
        Assert.Equal(new[] { "from bytes", "from disk" }, mail.Attachments.Select(Text));
        Assert.Equal("memory.txt", mail.Attachments.First().ContentDisposition.FileName);
    }

    [Fact]
    public async Task SendMail_UnparsableAddress_FailsBeforeConnecting()
    {
        var options = Smtp();
        options.Port = 1;
        var mail = NewService(TestSettings.Configuration, options);

        // With the port at 1, a ParseException shows the addresses are checked before any
        // connection attempt; one bad receiver in a list is enough to fail.
        await Assert.ThrowsAsync<ParseException>(() => mail.SendMail(null, "not an address", "s", "b"));
        await Assert.ThrowsAsync<ParseException>(() => mail.SendMail(new EmailObject { Receivers = new List<string> { "ok@evretix.test", "bad@" }, Subject = "s" }));
    }
}
