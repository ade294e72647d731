/*
 * Shapes the JSON body that FCMService posts: an app id, then a request with target registration
 * ids, a title and body, and optional data fields.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvreTix.Core.Common.Firebase
{
    public class FCMRequest
    {
        [JsonProperty("appId")]
        public string AppID { get; set; }


        [JsonProperty("sendNotificationRequest")]
        public SendNotificationRequest? Request { get; set; }
    }

    public class SendNotificationRequest
    {
        [JsonProperty("registration_ids")]
        public List<string> RegistrationIds { get; set; }

        /// <summary>
        /// With no JsonProperty attribute this serializes under its own name, "Notification",
        /// unlike its lowercase siblings.
        /// </summary>
        public Notification? Notification { get; set; }

        [JsonProperty("data")]
        public FCMData? Data { get; set; }
    }

    public class Notification
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }
    }

    /// <summary>
    /// Optional fields sent with the notification; Newtonsoft writes null ones as JSON nulls by
    /// default.
    /// </summary>
    public class FCMData
    {
        [JsonProperty("action")]
        public string? Action { get; set; }

        [JsonProperty("page")]
        public string? Page { get; set; }

        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("url")]
        public string? Url { get; set; }
    }
}
