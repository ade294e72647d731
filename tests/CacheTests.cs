/*
 * Exercises CacheStrategy against a live Redis through one RedisService with separate primary and
 * reader connections: writes with and without expiry, reads, pattern key listing, deletes and
 * flushes, each through both sync and async calls, plus the failure when no service is registered
 * for the requested type.
 */
using EvreTix.Core.Common.Cache;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using StackExchange.Redis;
using Xunit;

namespace EvreTix.Core.Common.Tests;

// Job 8: CacheStrategy over RedisService on the Debian redis-server (port 16379, stubs/up).
// One class, so FlushCache never runs beside another Redis test.
public class CacheTests
{
    public record Item(string Name, int Count);

    /// <summary>
    /// Lazy builds the strategy and both connections only when a test first reads Value, and the
    /// class's tests then share them.
    /// </summary>
    private static readonly Lazy<ICacheStrategy> Strategy = new(() => new CacheStrategy(new ICacheService[]
    {
        new RedisService(ConnectionMultiplexer.Connect(TestSettings.Configuration["Redis:Primary"]),
            ConnectionMultiplexer.Connect(TestSettings.Configuration["Redis:Reader"]), NullLogger<RedisService>.Instance)
    }));

    [Fact]
    public async Task Redis_WritesReadsListsAndDeletes()
    {
        var cache = Strategy.Value;
        // A fresh GUID prefix keeps these keys apart from any others, so the pattern match later
        // sees only this test's two keys.
        var prefix = $"cache-{Guid.NewGuid():N}:";

        var written = cache.Write(CacheType.Redis, prefix + "a", new Item("a", 1), TimeSpan.FromMinutes(5));
        Assert.True(written.IsCached);
        Assert.True((await cache.WriteAsync(CacheType.Redis, new StandardCacheResponse<Item>(prefix + "b", new Item("b", 2)))).IsCached);

        var a = await cache.ReadAsync<Item>(CacheType.Redis, prefix + "a");
        Assert.Equal(new Item("a", 1), a.Value);
        Assert.True(a.IsCached);
        // The key written with a five-minute expiry reports a remaining time inside that range,
        // while the one written through StandardCacheResponse without an expiry reports null.
        Assert.InRange(a.Expiry.Value, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(5));
        var b = cache.Read<Item>(CacheType.Redis, prefix + "b");
        Assert.Equal(new Item("b", 2), b.Value);
        Assert.Null(b.Expiry);
        // A missing key reads as null, not as a response with IsCached false.
        Assert.Null(cache.Read<Item>(CacheType.Redis, prefix + "missing"));

        Assert.Equal(new[] { prefix + "a", prefix + "b" }, cache.GetKeys(CacheType.Redis, prefix + "*").OrderBy(x => x));

        cache.Delete(CacheType.Redis, prefix + "a");
        await cache.DeleteAsync(CacheType.Redis, prefix + "b");
        Assert.Null(cache.Read<Item>(CacheType.Redis, prefix + "a"));
        Assert.Empty(cache.GetKeys(CacheType.Redis, prefix + "*"));
    }

    [Fact]
    public async Task Redis_FlushCacheClearsEveryKey()
    {
        var cache = Strategy.Value;
        var key = $"cache-{Guid.NewGuid():N}";

        await cache.WriteAsync(CacheType.Redis, key, "one", TimeSpan.FromMinutes(5));
        // The sync flush is checked against the single key; the async flush below is checked
        // against the whole keyspace through the * pattern.
        cache.FlushCache(CacheType.Redis);
        Assert.Null(cache.Read<string>(CacheType.Redis, key));

        cache.Write(CacheType.Redis, new StandardCacheResponse<string>(key, "two"));
        await cache.FlushCacheAsync(CacheType.Redis);
        Assert.Empty(cache.GetKeys(CacheType.Redis, "*"));
    }

    [Fact]
    public void NoServiceForType_Throws()
    {
        // With no service for the requested type, Read fails with NullReferenceException rather
        // than a dedicated exception, and this test holds to that.
        Assert.Throws<NullReferenceException>(() => new CacheStrategy(Array.Empty<ICacheService>()).Read<string>(CacheType.Redis, "any"));
    }
}
