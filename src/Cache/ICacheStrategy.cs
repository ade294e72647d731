/*
 * Declares the same cache operations as ICacheService, each with a leading CacheType argument, so
 * a single caller can address a backend by its kind instead of holding one specific service.
 */
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.Entities;

namespace EvreTix.Core.Common.Cache
{
    public interface ICacheStrategy
    {
        Task<StandardCacheResponse<T>> ReadAsync<T>(CacheType type, string key);
        Task<StandardCacheResponse<T>> WriteAsync<T>(CacheType type, StandardCacheResponse<T> data);
        Task<StandardCacheResponse<T>> WriteAsync<T>(CacheType type, string key, T value, TimeSpan expiry);
        StandardCacheResponse<T> Write<T>(CacheType type, StandardCacheResponse<T> data);
        StandardCacheResponse<T> Read<T>(CacheType type, string key);
        StandardCacheResponse<T> Write<T>(CacheType type, string key, T value, TimeSpan expiry);
        void FlushCache(CacheType type);
        Task FlushCacheAsync(CacheType type);
        void Delete(CacheType type, string key);
        Task DeleteAsync(CacheType type, string key);
        /// <summary>
        /// Unlike ICacheService.GetKeys, keyPattern has no default here, so every caller must pass
        /// a pattern.
        /// </summary>
        List<string> GetKeys(CacheType type, string keyPattern);
    }
}
