/*
 * Declares mail sending from a prepared EmailObject or from separate fields; LoadOption returns an
 * IMailService, so it can be chained before SendMail.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Options;

namespace EvreTix.Core.Common.Email
{
    public interface IMailService
    {
        IMailService LoadOption(EmailOptions option);
        Task SendMail(EmailObject email);
        /// <summary>
        /// Cc and bcc are single strings; isHtmlBody defaults to true.
        /// </summary>
        Task SendMail(string receiverName, string receiverEmail, string subject, string body, string ccEmail = null, string bccEmail = null
            , bool isHtmlBody = true, List<string> attachmentPath = null, bool customizedOption = false);
    }
}
