/*
 * Redis cache service that stores values as JSON strings. Reads and key scans use the reader
 * connection, while writes, deletes and flushes use the primary connection. The async methods do
 * the work, and the sync ones block on them with GetAwaiter().GetResult(). A write returns the
 * same response object it was given, with IsCached set from the Redis reply.
 */
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace EvreTix.Core.Common.Cache
{
    public class RedisService : ICacheService
    {
        private readonly IConnectionMultiplexer _redisPrimary;
        private readonly IConnectionMultiplexer _redisReader;
        private readonly ILogger<RedisService> _logger;

        public CacheType Type => CacheType.Redis;

        public RedisService(IConnectionMultiplexer redisPrimary, IConnectionMultiplexer redisReader, ILogger<RedisService> logger)
        {
            _redisPrimary = redisPrimary ?? throw new ArgumentNullException(nameof(redisPrimary));
            _redisReader = redisReader ?? throw new ArgumentNullException(nameof(redisReader));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<StandardCacheResponse<T>> ReadAsync<T>(string key)
        {
            var value = await _redisReader.GetDatabase().StringGetWithExpiryAsync(key);
            // A missing key returns null rather than a response with IsCached false, so callers
            // must check for null.
            if (!value.Value.HasValue)
            {
                return null;
            }

            // Expiry is the key's remaining time to live, or null when the key has no expiry.
            return new StandardCacheResponse<T>(key, JsonConvert.DeserializeObject<T>(value.Value)) { Expiry = value.Expiry, IsCached = true };
        }

        public List<string> GetKeys(string keyPattern = "*")
        {
            var db = _redisReader.GetDatabase();
            var redisKeys = new List<RedisKey>();
            // Keys are gathered from every server of the reader connection for the default
            // database's index and joined without removing duplicates.
            foreach (var server in _redisReader.GetServers())
            {
                redisKeys.AddRange(server.Keys(pattern: keyPattern, database: db.Database));
            }

            return redisKeys.Select(x => (string)x).ToList();
        }

        public async Task<StandardCacheResponse<T>> WriteAsync<T>(StandardCacheResponse<T> data)
        {
            // Only the key is required; a null Value is serialized as the JSON text null.
            if (data.Key == null) throw new ArgumentException("Key is required to store the cache");
            var db = _redisPrimary.GetDatabase();
            var valueToCache = string.Empty;
            try
            {
                valueToCache = JsonConvert.SerializeObject(data.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError("{Service}: {Method} - {Message}", "RedisService", "WriteAsync", ex);
                throw;
            }

            // A null Expiry stores the key with no expiry; the false argument is keepTtl, so
            // overwriting a key drops its previous time to live.
            var saved = await db.StringSetAsync(data.Key, valueToCache, data.Expiry, false);
            data.IsCached = saved;

            return data;
        }

        public async Task<StandardCacheResponse<T>> WriteAsync<T>(string key, T value, TimeSpan expiry)
        {
            return await WriteAsync(new StandardCacheResponse<T>(key, value, expiry));
        }

        public async Task DeleteAsync(string key)
        {
            var db = _redisPrimary.GetDatabase();
            // Tries GETDEL first; if that command throws for any reason, it falls back to a plain
            // DEL. The removed value is discarded.
            try
            {
                await db.StringGetDeleteAsync(key);
            }
            catch
            {
                await db.KeyDeleteAsync(key);
            }
        }

        public async Task FlushCacheAsync()
        {
            // Flushes all databases on every endpoint of the primary connection; FlushAllDatabases
            // is an admin command, so the connection must allow admin operations.
            var endpoints = _redisPrimary.GetEndPoints();
            foreach (var endpoint in endpoints)
            {
                await _redisPrimary.GetServer(endpoint).FlushAllDatabasesAsync();
            }
        }

        public StandardCacheResponse<T> Write<T>(string key, T value, TimeSpan expiry)
        {
            return this.WriteAsync(key, value, expiry).GetAwaiter().GetResult();
        }

        public StandardCacheResponse<T> Write<T>(StandardCacheResponse<T> data)
        {
            return this.WriteAsync(data).GetAwaiter().GetResult();
        }

        public StandardCacheResponse<T> Read<T>(string key)
        {
            return this.ReadAsync<T>(key).GetAwaiter().GetResult();
        }

        public void Delete(string key)
        {
            this.DeleteAsync(key).GetAwaiter().GetResult();
        }

        public void FlushCache()
        {
            this.FlushCacheAsync().GetAwaiter().GetResult();
        }
    }
}
