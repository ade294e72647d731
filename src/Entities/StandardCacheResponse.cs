/*
 * Wraps a cached value with its key and optional expiry; no constructor sets IsCached, so it stays
 * false unless assigned, and Expiry stays null unless the three-argument constructor is used.
 */
namespace EvreTix.Core.Common.Entities;

public class StandardCacheResponse<T>
{
    public string Key { get; set; }
    public T Value { get; set; }
    public bool IsCached { get; set; }
    public TimeSpan? Expiry { get; set; }

    public StandardCacheResponse()
    {

    }

    public StandardCacheResponse(string key, T data)
    {
        Value = data;
        Key = key;
    }

    public StandardCacheResponse(string key, T data, TimeSpan expiry)
    {
        Key = key;
        Value = data;
        Expiry = expiry;
    }
}
