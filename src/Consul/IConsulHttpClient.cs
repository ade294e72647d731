/*
 * Declares one generic GET that yields a T for a request URI.
 */
namespace EvreTix.Core.Common.Consul
{
    public interface IConsulHttpClient
    {
        Task<T> GetAsync<T>(string requestUri);
    }
}
