/*
 * Tests the remaining common pieces: startup initializers, JWT generation, string encryption,
 * RestEase query flattening, the per-process service id, base entity and paging types, and routing
 * of external logins to OAuth validators. Most run in memory; the query test starts a loopback web
 * app that echoes the received query string, and the OAuth test resolves the strategy from a
 * service container.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using EvreTix.Core.Common.Authentication;
using EvreTix.Core.Common.Entities;
using EvreTix.Core.Common.Enums;
using EvreTix.Core.Common.HashHelper;
using EvreTix.Core.Common.Mvc;
using EvreTix.Core.Common.OAuth;
using EvreTix.Core.Common.Options;
using EvreTix.Core.Common.RestEase;
using EvreTix.Core.Common.Types;
using Google.Apis.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RestEase;
using Xunit;

namespace EvreTix.Core.Common.Tests;

public class CoreTests
{
    /// <summary>
    /// Counts InitializeAsync calls so the test can see how often each initializer ran.
    /// </summary>
    private class CountingInitializer : IInitializer
    {
        public int Runs;
        public Task InitializeAsync() { Runs++; return Task.CompletedTask; }
    }

    [Fact]
    public async Task StartupInitializer_RunsEachAddedInitializerOnce()
    {
        var first = new CountingInitializer();
        var second = new CountingInitializer();
        var startup = new StartupInitializer();
        startup.AddInitializer(first);
        startup.AddInitializer(second);
        // Adding first a second time must not make it run twice; the assertions expect exactly one
        // run each.
        startup.AddInitializer(first);

        await startup.InitializeAsync();

        Assert.Equal(1, first.Runs);
        Assert.Equal(1, second.Runs);
    }

    [Fact]
    public void Jwt_GenerateToken_SignsWithTheJwtSettings()
    {
        // Jwt is given the test configuration through the static MethodExtensions.Configuration
        // before GenerateToken is called, and the same configuration's Jwt:SecretKey is then used
        // to verify the signature.
        MethodExtensions.Configuration = TestSettings.Configuration;
        var secret = TestSettings.Configuration["Jwt:SecretKey"];

        var token = Jwt.GenerateToken("user-1", new Dictionary<string, string> { { "role", "Admin" } });

        // Issuer and audience checks are off, so validation here covers the signature and lifetime
        // only.
        var principal = new JwtSecurityTokenHandler().ValidateToken(token, new Microsoft.IdentityModel.Tokens.TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            IssuerSigningKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(System.Text.Encoding.ASCII.GetBytes(secret))
        }, out var validated);
        Assert.Equal("user-1", principal.FindFirst(ClaimTypes.NameIdentifier)?.Value);
        Assert.Equal("Admin", ((JwtSecurityToken)validated).Claims.First(c => c.Type == "role").Value);
        // Expiry is expected at about seven days; the 0.1-day margin on each side allows for the
        // time between issuing and checking.
        Assert.InRange(validated.ValidTo, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7.1));
    }

    [Fact]
    public void HashHelper_RoundTripsAndRefusesAnotherKey()
    {
        Assert.Equal("secret text", "secret text".EncryptString().DecryptString());
        var encrypted = "secret text".EncryptString("key-1");
        Assert.NotEqual("secret text", encrypted);
        Assert.Equal("secret text", encrypted.DecryptString("key-1"));

        // Decrypting with the wrong key may throw CryptographicException or return other text;
        // either passes, but getting the original plaintext back fails the test.
        string decrypted = null;
        var error = Record.Exception(() => decrypted = encrypted.DecryptString("key-2"));
        Assert.True(error is CryptographicException || decrypted != "secret text");
    }

    public class Inner
    {
        public string Name { get; set; }
    }

    public class Search
    {
        public int Page { get; set; }
        public List<string> Tags { get; set; }
        public DateTime From { get; set; }
        public Inner Inner { get; set; }
        public List<Inner> Items { get; set; }
        public decimal Price { get; set; }
    }

    public interface IEchoApi
    {
        [Get("echo")]
        Task<string> EchoAsync([Query(QuerySerializationMethod.Serialized)] Search search);
    }

    [Fact]
    public async Task QueryParamSerializer_FlattensObjectsThroughRestEase()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        // The endpoint echoes the query sorted by key as key=value pairs joined by |, so the
        // result can be compared with one fixed string.
        app.MapGet("/echo", (HttpRequest request) =>
            string.Join("|", request.Query.OrderBy(q => q.Key).Select(q => $"{q.Key}={q.Value}")));
        await app.StartAsync();

        var api = new RestClient(app.Urls.First()) { RequestQueryParamSerializer = new QueryParamSerializer() }.For<IEchoApi>();
        // Nested objects and collection items that share a property name keep their own keys, and a
        // decimal is written with a point under a culture that uses a comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        string echoed;
        try
        {
            echoed = await api.EchoAsync(new Search
            {
                Page = 2,
                Tags = new List<string> { "a", "b" },
                From = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                Inner = new Inner(),
                Items = new List<Inner> { new Inner { Name = "x" }, new Inner { Name = "y" } },
                Price = 1.5m
            });
        }
        finally
        {
            // The culture is restored even if the call throws, so later code on this thread does
            // not run under de-DE.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        // The DateTime appears in round-trip format with Z for its Utc kind, the inner object with
        // a null Name gives an empty value, list items get indexed keys, and the price keeps its
        // point.
        Assert.Equal("From=2026-01-02T03:04:05.0000000Z|Inner.Name=|Items[0].Name=x|Items[1].Name=y|Page=2|Price=1.5|Tags[0]=a|Tags[1]=b", echoed);
    }

    [Fact]
    public void ServiceId_IsOneIdPerProcess()
    {
        // Two separate instances must yield the same 32-character lowercase hex id, which is the
        // per-process rule under test.
        var id = new ServiceId().Id;
        Assert.Equal(id, new ServiceId().Id);
        Assert.Matches("^[0-9a-f]{32}$", id);
    }

    private class Ticket : BaseEntity
    {
        public string Title { get; }
        public Ticket(string title) : base(Guid.NewGuid()) { Title = title; }
    }

    private class TicketQuery : IPagedQuery
    {
        public int Page { get; set; }
        public int Results { get; set; }
        public string OrderBy { get; set; }
        public string SortOrder { get; set; }
    }

    private class TicketFilter : IPagedFilter<Ticket, TicketQuery>
    {
        public PagedResult<Ticket> Filter(IEnumerable<Ticket> values, TicketQuery query)
        {
            var all = values.OrderBy(t => t.Title).ToList();
            // Ceiling division: with 3 tickets and Results 2, (3 + 2 - 1) / 2 gives 2 pages.
            var pages = (all.Count + query.Results - 1) / query.Results;
            // Page is 1-based: Page 2 with Results 2 skips the first two of the sorted a, b, c and
            // takes c.
            return new PagedResult<Ticket>(all.Skip((query.Page - 1) * query.Results).Take(query.Results), query.Page, query.Results, pages, all.Count);
        }
    }

    [Fact]
    public void BaseTypes_CarryACallersEntityAndPagedFilter()
    {
        var tickets = new[] { new Ticket("c"), new Ticket("a"), new Ticket("b") };

        var page = new TicketFilter().Filter(tickets, new TicketQuery { Page = 2, Results = 2 });

        Assert.Equal(new[] { "c" }, page.Items.Select(t => t.Title));
        Assert.Equal(2, page.TotalPages);
        Assert.Equal(3, page.TotalResults);
        Assert.NotEqual(Guid.Empty, tickets[0].Id);
        // Only the order of the two dates is checked, not their values.
        Assert.True(tickets[0].UpdatedDate >= tickets[0].CreatedDate);
    }

    /// <summary>
    /// Registers both validators under IOAuthValidator and resolves OAuthStrategy from the
    /// container, so the strategy receives whatever validators the container supplies.
    /// </summary>
    private static IOAuthStrategy OAuthStrategyAsTheExampleRegistersIt(IConfiguration configuration)
    {
        var services = new ServiceCollection();
        services.AddHttpClient();
        services.Configure<OAuthOptions>(configuration.GetSection("OAuth"));
        services.AddHttpContextAccessor();
        services.AddTransient<IOAuthValidator, GoogleOAuthValidator>();
        services.AddTransient<IOAuthValidator, AppleOAuthValidator>();
        services.AddTransient<IOAuthStrategy, OAuthStrategy>();
        return services.BuildServiceProvider().GetRequiredService<IOAuthStrategy>();
    }

    [Fact]
    public async Task OAuthStrategy_SendsEachLoginTypeToItsValidator()
    {
        var strategy = OAuthStrategyAsTheExampleRegistersIt(new ConfigurationBuilder().Build());
        // A token that is not a JWT makes each validator fail, so the exception type shows which
        // validator handled each login type.
        var request = new ExternalLoginRequest { Token = "not-a-jwt" };

        // NONE is rejected with a plain Exception whose message is checked exactly; the Google
        // path raises InvalidJwtException from Google.Apis.Auth, and the Apple path an
        // ArgumentNullException.
        var none = await Assert.ThrowsAsync<Exception>(() => strategy.ValidateAsync(ExternalLogin.NONE, request));
        Assert.Equal("Invalid Login Type", none.Message);
        await Assert.ThrowsAsync<InvalidJwtException>(() => strategy.ValidateAsync(ExternalLogin.GOOGLE, request));
        await Assert.ThrowsAsync<ArgumentNullException>(() => strategy.ValidateAsync(ExternalLogin.APPLE, request));
    }
}
