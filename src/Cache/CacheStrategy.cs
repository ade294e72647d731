/*
 * Forwards each cache operation to one of the injected cache services, chosen by matching its Type
 * to the CacheType argument. No state is kept beyond that service list. Every call takes the first
 * service whose Type matches, so if a type is registered twice only the earlier one is used. Sync
 * and async methods forward to the same-named methods of that service.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;

namespace EvreTix.Core.Common.Cache
{
    public class CacheStrategy : ICacheStrategy
    {
        private readonly IEnumerable<ICacheService> _services;

        public CacheStrategy(IEnumerable<ICacheService> services)
        {
            // A null collection is rejected here, but an empty one is accepted.
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        public void Delete(CacheType type, string key)
        {
            // If no service has the requested type, FirstOrDefault returns null and this call
            // throws NullReferenceException; the null-forgiving operator only suppresses the
            // compiler warning.
            _services.FirstOrDefault(x => x.Type == type)!.Delete(key);
        }

        public async Task DeleteAsync(CacheType type, string key)
        {
            await _services.FirstOrDefault(x => x.Type == type)!.DeleteAsync(key);
        }

        public void FlushCache(CacheType type)
        {
            _services.FirstOrDefault(x => x.Type == type)!.FlushCache();
        }

        public async Task FlushCacheAsync(CacheType type)
        {
            await _services.FirstOrDefault(x => x.Type == type)!.FlushCacheAsync();
        }

        public StandardCacheResponse<T> Read<T>(CacheType type, string key)
        {
            return _services.FirstOrDefault(x => x.Type == type)!.Read<T>(key);
        }

        public async Task<StandardCacheResponse<T>> ReadAsync<T>(CacheType type, string key)
        {
            return await _services.FirstOrDefault(x => x.Type == type)!.ReadAsync<T>(key);
        }

        /// <summary>
        /// Takes a response that already holds key, value and expiry; the overload below builds one
        /// from the separate parts.
        /// </summary>
        public StandardCacheResponse<T> Write<T>(CacheType type, StandardCacheResponse<T> data)
        {
            return _services.FirstOrDefault(x => x.Type == type)!.Write(data);
        }

        public StandardCacheResponse<T> Write<T>(CacheType type, string key, T value, TimeSpan expiry)
        {
            return _services.FirstOrDefault(x => x.Type == type)!.Write(key, value, expiry);
        }

        public async Task<StandardCacheResponse<T>> WriteAsync<T>(CacheType type, StandardCacheResponse<T> data)
        {
            return await _services.FirstOrDefault(x => x.Type == type)!.WriteAsync(data);
        }

        public async Task<StandardCacheResponse<T>> WriteAsync<T>(CacheType type, string key, T value, TimeSpan expiry)
        {
            return await _services.FirstOrDefault(x => x.Type == type)!.WriteAsync(key, value, expiry);
        }

        public List<string> GetKeys(CacheType type, string keyPattern)
        {
            return _services.FirstOrDefault(x => x.Type == type)!.GetKeys(keyPattern);
        }
    }
}
