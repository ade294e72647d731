/*
 * Carries one error record: app code, tracking id, source, message, optional stack trace, and the
 * request and response bodies involved.
 */
namespace EvreTix.Core.Common.ErrorTracing
{
    public class ErrorLog
    {
        public string? AppCode { get; set; }

        public string? TrackingId { get; set; }

        public string Source { get; set; } = null!;

        public string Message { get; set; } = null!;

        public string? StackTrace { get; set; }

        public string RequestContent { get; set; } = null!;

        public string ResponseContent { get; set; } = null!;
    }
}
