// A short ASP.NET Core host doing the host's part for the library's hosted pieces.
using System.Net;
using System.Security.Claims;
using System.Text;
using EvreTix.Core.Common;
using EvreTix.Core.Common.Authentication;
using EvreTix.Core.Common.ErrorTracing;
using EvreTix.Core.Common.Exceptions;
using EvreTix.Core.Common.HostedService;
using EvreTix.Core.Common.MessageBroker.Producer;
using EvreTix.Core.Common.OAuth;
using EvreTix.Core.Common.Options;
using EvreTix.Core.Common.PDFEngine;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
// Assigned before Build, so library code that reads the static MethodExtensions.Configuration sees
// this host's settings rather than null.
MethodExtensions.Configuration = builder.Configuration;

// AddApplicationPart lets MVC find controllers in the library assembly that holds
// StandardResponse, so MapControllers maps them too.
builder.Services.AddControllersWithViews()
    .AddApplicationPart(typeof(StandardResponse).Assembly)
    .AddNewtonsoftJson();
builder.Services.AddApiVersioning(options => options.AssumeDefaultVersionWhenUnspecified = true).AddMvc();
// Only the signature is checked, against a symmetric key made from the ASCII bytes of
// Jwt:SecretKey; issuer and audience are not validated.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    var jwt = builder.Configuration.GetOptions<JwtOptions>("Jwt");
    // Claim names stay as written in the token, so the short "role" claim is not remapped and
    // RoleClaimType "role" finds it.
    options.MapInboundClaims = false;
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        RoleClaimType = "role",
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwt.SecretKey))
    };
});
builder.Services.AddAuthorization();
builder.Services.AddHttpClient();
builder.Services.AddScoped<IPDFService, PDFService>();
builder.Services.Configure<ErrorTracingOptions>(builder.Configuration.GetSection("ErrorTracing"));
builder.Services.AddSingleton<IErrorTracingService, ErrorTracingService>();
builder.Services.Configure<OAuthOptions>(builder.Configuration.GetSection("OAuth"));
builder.Services.AddHttpContextAccessor();
// Both validators share one interface: asking for IEnumerable<IOAuthValidator> yields both, while
// asking for a single IOAuthValidator yields the Apple one, the last registered.
builder.Services.AddTransient<IOAuthValidator, GoogleOAuthValidator>();
builder.Services.AddTransient<IOAuthValidator, AppleOAuthValidator>();
builder.Services.AddTransient<IOAuthStrategy, OAuthStrategy>();
builder.Services.Configure<KafkaOptions>(builder.Configuration.GetSection("Kafka"));
builder.Services.AddSingleton<IMessageProducer, MessageProducer>();
builder.Services.AddHostedService<KafkaHostedService<SampleHandler, SampleMessage>>();

var app = builder.Build();
// Placed first so it wraps all later middleware; an unhandled exception re-executes the request at
// /error-local-development.
app.UseExceptionHandler("/error-local-development");
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

// Anyone can get a token here; for example, /token?user=a&role=admin passes "admin" as its "role"
// entry.
app.MapGet("/token", (string user, string role) =>
    Jwt.GenerateToken(user, new Dictionary<string, string> { { "role", role } }));
app.MapGet("/admin", [AdminAuth] () => "admin");
app.MapGet("/user", [UserAuth] () => "user");
// Renders Report.cshtml with Customer taken from the query, then converts that HTML into PDF
// bytes.
app.MapGet("/report", async (IPDFService pdf, string customer) => Results.File(await pdf.ConvertHtmlToByte(
    await pdf.GenerateHTMLByView("Report.cshtml", new Dictionary<string, string> { { "Customer", customer } })), "application/pdf"));
app.MapPost("/messages", async (IMessageProducer producer, string text) =>
    (await producer.Publish(new SampleMessage { Text = text })).Message.Key);
app.MapGet("/fail/{status:int}", (int status) =>
{
    // /fail/0 throws InvalidOperationException; any other number, such as /fail/404, throws
    // HttpResponseException with that status.
    if (status == 0)
    {
        throw new InvalidOperationException("A status is required");
    }
    throw new HttpResponseException(new HttpResponseMessage((HttpStatusCode)status) { ReasonPhrase = "Failed on purpose" });
});

app.Run();

public partial class Program { }
