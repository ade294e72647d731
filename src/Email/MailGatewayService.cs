/*
 * Sends an EmailObject through an HTTP mail gateway instead of SMTP. It posts a multipart form
 * with the JSON-serialized request under "EmailData" and at most one file under "EmailAttachment".
 * The target URL comes from the configured EmailOptions, or, when the email sets CustomizedOption,
 * from the options last given to LoadOption on the same instance. The gateway's JSON reply decides
 * whether the send succeeded.
 */
using System.Net.Http.Headers;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace EvreTix.Core.Common.Email;

public class MailGatewayService : IMailService
{
    private readonly IOptions<EmailOptions> _options;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _factory;
    private EmailOptions _customOption;

    public MailGatewayService(IOptions<EmailOptions> options, IConfiguration config, IHttpClientFactory factory)
    {
        _config = config;
        _options = options;
        _customOption = new EmailOptions();
        _factory = factory;
    }

    /// <summary>
    /// Replaces the per-instance custom options and returns this service so a send can be chained;
    /// the stored value stays in place for later customized calls on the same instance.
    /// </summary>
    public IMailService LoadOption(EmailOptions option)
    {
        _customOption = option;
        return this;
    }

    public async Task SendMail(EmailObject email)
    {
        using (var client = _factory.CreateClient())
        {
            EmailGatewayObject body = new EmailGatewayObject()
            {
                AppID = email.AppID,
                SendEmailRequest = new EmailGatewayRequest
                {
                    Body = email.Body,
                    IsBodyHtml = email.IsHtmlBody,
                    Subject = email.Subject,
                    To = string.Join(";", email.Receivers.ToArray()),
                }
            };

            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent(JsonConvert.SerializeObject(body)), "EmailData");

                if (email.Attachments != null && email.Attachments.Count > 0)
                {
                    // Only the first attachment is added; its bytes are wrapped in a memory stream
                    // and sent with its Name as the file name.
                    var item = email.Attachments.FirstOrDefault();

                    var ms = new MemoryStream(item.Content);
                    content.Add(new StreamContent(ms), "EmailAttachment", item.Name);
                }

                var response = await client.PostAsync(email.CustomizedOption ? _customOption.Server : _options.Value.Server, content);
                var responseString = await response.Content.ReadAsStringAsync();
                var gatewayResponse = JsonConvert.DeserializeObject<EmailGatewayResponse>(responseString);

                // A Success value of 0 is read as failure, and both error descriptions are joined
                // with a space into the thrown exception's message.
                if (gatewayResponse.Success == 0)
                    throw new Exception(gatewayResponse.ErrDesc + " " + gatewayResponse.TechErrDesc);
            }
            
        }
    }

    public Task SendMail(string receiverName, string receiverEmail, string subject, string body, string ccEmail = null, string bccEmail = null, bool isHtmlBody = true, List<string> attachmentPath = null, bool customizedOption = false)
    {
        // Returns an already faulted task carrying NotSupportedException rather than throwing
        // synchronously.
        return Task.FromException(new NotSupportedException());
    }
}
