// Stand-in servers for what can't be had on this machine: a Consul agent, Fabio, the error-tracing
// service, the mail gateway, the push gateway (HTTP, one loopback port each), SQL Server over TDS
// and a Kafka broker. Ports come from appsettings.json "Ports".
using StandIns;

var builder = WebApplication.CreateBuilder(args);
var ports = builder.Configuration.GetSection("Ports");
string[] httpServers = { "Consul", "Fabio", "ErrorTracing", "MailGateway", "Push" };
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var name in httpServers)
    {
        kestrel.Listen(System.Net.IPAddress.Loopback, ports.GetValue<int>(name));
    }
});
builder.Services.AddHttpClient();
builder.Services.AddHostedService<SqlServerStandIn>();
builder.Services.AddHostedService<KafkaStandIn>();

var app = builder.Build();
RouteGroupBuilder Server(string name) => app.MapGroup("").RequireHost($"*:{ports.GetValue<int>(name)}");
ConsulAgent.Map(Server("Consul"));
FabioRouter.Map(Server("Fabio"), ports.GetValue<int>("Consul"));
ErrorTracingServer.Map(Server("ErrorTracing"));
MailGateway.Map(Server("MailGateway"));
PushGateway.Map(Server("Push"));
app.Run();
