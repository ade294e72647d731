/*
 * Builds a MIME message with MimeKit and sends it over SMTP with MailKit, either from separate
 * arguments or from an EmailObject. Both SendMail methods take the sender and SMTP settings from
 * the configured EmailOptions, or, when the customized flag is set, from the options last passed
 * to LoadOption. They then add recipients, prefix the subject outside production, and build the
 * body and attachments. Finally they connect, optionally authenticate, send and disconnect. The
 * custom options live on the instance, so LoadOption must be called before a customized send.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Options;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using MimeKit;

namespace EvreTix.Core.Common.Email;

public class MailService : IMailService
{
    private readonly IOptions<EmailOptions> _options;
    private readonly IConfiguration _config;
    private EmailOptions _customOption;

    public MailService(IOptions<EmailOptions> options, IConfiguration config)
    {
        _config = config;
        _options = options;
        _customOption = new EmailOptions();
    }

    /// <summary>
    /// Stores the options used by customized sends and returns this instance for chaining; until it
    /// is called, customized sends use an empty EmailOptions.
    /// </summary>
    public IMailService LoadOption(EmailOptions option)
    {
        _customOption = option;
        return this;
    }

    public async Task SendMail(string receiverName, string receiverEmail, string subject, string body, string? ccEmail = null, string? bccEmail = null, bool isHtmlBody = true, List<string>? attachmentPath = null, bool customizedOption = false)
    {
        var message = new MimeMessage();

        MailboxAddress sender;
        if (customizedOption)
        {
            sender = new MailboxAddress(_customOption.Sender, _customOption.From);

        }
        else
        {
            sender = new MailboxAddress(_options.Value.Sender, _options.Value.From);
        }
        message.From.Add(sender);

        MailboxAddress receiver;
        // With a display name, the address is parsed first and only its address part is kept, so
        // any name already inside receiverEmail is replaced by receiverName.
        if (!String.IsNullOrEmpty(receiverName))
        {
            receiver = new MailboxAddress(receiverName, MailboxAddress.Parse(receiverEmail).Address);
        }
        else
        {
            receiver = MailboxAddress.Parse(receiverEmail);
        }
        message.To.Add(receiver);

        if (!String.IsNullOrEmpty(ccEmail))
        {
            // Semicolon-separated list: the split drops empty pieces and the filter drops
            // whitespace-only ones, so two addresses separated by ";; ;" yield two Cc entries.
            var ccEmails = ccEmail.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var cc in ccEmails.Where(cc => !String.IsNullOrWhiteSpace(cc)))
            {
                message.Cc.Add(MailboxAddress.Parse(cc));
            }
        }

        if (!String.IsNullOrEmpty(bccEmail))
        {
            var bccEmails = bccEmail.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var bcc in bccEmails.Where(bcc => !String.IsNullOrWhiteSpace(bcc)))
            {
                message.Bcc.Add(MailboxAddress.Parse(bcc));
            }
        }

        // Any Env value other than "PRD" is prefixed, so Env "UAT" with subject "Hello" gives "UAT
        // - Hello"; if the key is missing, envStr is null and the subject becomes " - Hello".
        var envStr = _config.GetValue<string>("Env");
        message.Subject = (envStr == "PRD" ? String.Empty : envStr + " - ") + subject;

        var bodyBuilder = new BodyBuilder();
        if (isHtmlBody)
        {
            bodyBuilder.HtmlBody = body;
        }
        else
        {
            bodyBuilder.TextBody = body;
        }

        if (attachmentPath != null)
        {
            foreach (var path in attachmentPath)
            {
                // Each entry is a file path that MimeKit reads when it is added, so a missing file
                // throws here, before any connection is made.
                bodyBuilder.Attachments.Add(path);
            }
        }

        message.Body = bodyBuilder.ToMessageBody();


        var server = _options.Value.Server;
        var port = _options.Value.Port;
        var useSsl = _options.Value.Ssl;
        var requiredAuth = _options.Value.RequiredAuthentication;
        var username = _options.Value.Username;
        var password = _options.Value.Password;

        // All six settings are swapped together, so a customized send never mixes the server of
        // one option set with the credentials of the other.
        if (customizedOption)
        {
            server = _customOption.Server;
            port = _customOption.Port;
            useSsl = _customOption.Ssl;
            requiredAuth = _customOption.RequiredAuthentication;
            username = _customOption.Username;
            password = _customOption.Password;
        }

        using (var client = new SmtpClient())
        {
            // The Ssl flag selects STARTTLS on the given port rather than TLS on connect; false
            // sends without encryption.
            await client.ConnectAsync(server, port, useSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
            if (requiredAuth)
            {
                await client.AuthenticateAsync(username, password);

            }
            await client.SendAsync(message);
            // Passing true sends QUIT before closing; the using block disposes the client even if
            // an earlier step throws.
            await client.DisconnectAsync(true);
        }
    }

    public async Task SendMail(EmailObject email)
    {
        var message = new MimeMessage();

        MailboxAddress sender;
        if (email.CustomizedOption)
        {
            sender = new MailboxAddress(_customOption.Sender, _customOption.From);
        }
        else
        {
            sender = new MailboxAddress(_options.Value.Sender, _options.Value.From);
        }

        message.From.Add(sender);

        // Receivers is enumerated without a null check, so it must be set; each entry is parsed as
        // one address, with no semicolon splitting.
        foreach (var receiver in email.Receivers)
        {
            message.To.Add(MailboxAddress.Parse(receiver));
        }

        if (email.CCs != null && email.CCs.Count > 0)
        {
            foreach (var cc in email.CCs)
            {
                message.Cc.Add(MailboxAddress.Parse(cc));
            }
        }

        if (email.BCCs != null && email.BCCs.Count > 0)
        {
            foreach (var bcc in email.BCCs)
            {
                message.Bcc.Add(MailboxAddress.Parse(bcc));
            }
        }

        var envStr = _config.GetValue<string>("Env");
        message.Subject = (envStr == "PRD" ? String.Empty : envStr + " - ") + email.Subject;

        var bodyBuilder = new BodyBuilder();
        if (email.IsHtmlBody)
        {
            bodyBuilder.HtmlBody = email.Body;
        }
        else
        {
            bodyBuilder.TextBody = email.Body;
        }

        if (email.Attachments != null)
        {
            foreach (var attachment in email.Attachments)
            {
                // An attachment with non-empty Content is added from its bytes under Name;
                // otherwise Name itself is taken as a file path to load.
                if (attachment.Content != null && attachment.Content.Length > 0)
                {
                    bodyBuilder.Attachments.Add(attachment.Name, attachment.Content);
                }
                else
                {
                    bodyBuilder.Attachments.Add(attachment.Name);
                }

            }
        }

        message.Body = bodyBuilder.ToMessageBody();

        var server = _options.Value.Server;
        var port = _options.Value.Port;
        var useSsl = _options.Value.Ssl;
        var requiredAuth = _options.Value.RequiredAuthentication;
        var username = _options.Value.Username;
        var password = _options.Value.Password;

        if (email.CustomizedOption)
        {
            server = _customOption.Server;
            port = _customOption.Port;
            useSsl = _customOption.Ssl;
            requiredAuth = _customOption.RequiredAuthentication;
            username = _customOption.Username;
            password = _customOption.Password;
        }

        using (var client = new SmtpClient())
        {
            await client.ConnectAsync(server, port, useSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
            if (requiredAuth)
            {
                await client.AuthenticateAsync(username, password);

            }
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }
    }
}
