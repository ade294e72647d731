/*
 * Declares a single generic GET that yields a T for a request URI.
 */
namespace EvreTix.Core.Common.Fabio
{
    public interface IFabioHttpClient
    {
        Task<T> GetAsync<T>(string requestUri);
    }
}
