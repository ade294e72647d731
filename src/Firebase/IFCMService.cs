/*
 * Declares sending an FCMRequest notification, with an overload that also takes a server URL.
 */
namespace EvreTix.Core.Common.Firebase
{
    public interface IFCMService
    {
        Task<FCMResponse> SendNotification(FCMRequest request);
        Task<FCMResponse> SendNotification(string serverUrl, FCMRequest request);
    }
}
