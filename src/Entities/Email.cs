/*
 * Data shapes for sending mail: EmailObject is what callers fill in, Attachment holds a named file
 * as bytes, and the internal gateway classes mirror the JSON request and reply exchanged by
 * MailGatewayService.
 */
namespace EvreTix.Core.Common.Entities;

public class EmailObject
{
    public List<string> Receivers { get; set; }
    public List<string>? CCs { get; set; }
    public List<string>? BCCs { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsHtmlBody { get; set; } = true;
    public bool CustomizedOption { get; set; }
    public List<Attachment> Attachments { get; set; }
    public string AppID { get; set; }
}

internal class EmailGatewayObject
{
    public string AppID { get; set; }
    public EmailGatewayRequest SendEmailRequest { get; set; }
}

internal class EmailGatewayResponse
{
    public string ErrDesc { get; set; }
    public string TechErrDesc { get; set; }
    /// <summary>
    /// MailGatewayService treats 0 as failure and throws with both error descriptions.
    /// </summary>
    public int Success { get; set; }
}

public class Attachment
{
    public string Name { get; set; }
    public byte[] Content { get; set; }
}

internal class EmailGatewayRequest
{
    public string To { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsBodyHtml { get; set; }
}
