/*
 * Declares a cache backend contract in which reads and writes return StandardCacheResponse<T>,
 * with matching synchronous and Task-returning forms for reading, writing, deleting and flushing.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;

namespace EvreTix.Core.Common.Cache
{
    public interface ICacheService
    {
        /// <summary>
        /// Names the backend kind; CacheType declares only Redis.
        /// </summary>
        CacheType Type { get; }
        Task<StandardCacheResponse<T>> ReadAsync<T>(string key);
        Task<StandardCacheResponse<T>> WriteAsync<T>(StandardCacheResponse<T> data);
        Task<StandardCacheResponse<T>> WriteAsync<T>(string key, T value, TimeSpan expiry);
        StandardCacheResponse<T> Write<T>(StandardCacheResponse<T> data);
        StandardCacheResponse<T> Read<T>(string key);
        StandardCacheResponse<T> Write<T>(string key, T value, TimeSpan expiry);
        void Delete(string key);
        Task DeleteAsync(string key);
        void FlushCache();
        Task FlushCacheAsync();
        /// <summary>
        /// The pattern defaults to "*" when omitted.
        /// </summary>
        List<string> GetKeys(string keyPattern = "*");
    }
}
