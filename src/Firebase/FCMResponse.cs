/*
 * Receives the JSON reply to a notification send; Newtonsoft matches names case-insensitively, so
 * "message_id" fills Message_id.
 */
namespace EvreTix.Core.Common.Firebase
{
    public class FCMResponse
    {
        public string? ErrDesc { get; set; }
        public string? TechErrDesc { get; set; }
        public string Message_id { get; set; }
        public string Multicast_id { get; set; }
        public string Notification_key { get; set; }
        public int Success { get; set; } = 0;
        public int? Failure { get; set; } = null;

    }
}
