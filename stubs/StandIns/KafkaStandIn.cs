// Stands in for a Kafka broker. The broker's work is done by librdkafka's mock cluster (served in
// Confluent.Kafka's librdkafka.redist), started by a client with "test.mock.num.brokers"=1 and kept
// alive while the program runs. The mock listens on a random loopback port; this forwards the fixed
// port "Ports:Kafka" to it over plain TCP. Clients then follow the mock's advertised (random) port.
using System.Net;
using System.Net.Sockets;
using Confluent.Kafka;

namespace StandIns;

public class KafkaStandIn : BackgroundService
{
    private readonly int _port;
    private readonly ILogger<KafkaStandIn> _logger;

    public KafkaStandIn(IConfiguration configuration, ILogger<KafkaStandIn> logger)
    {
        _port = configuration.GetValue<int>("Ports:Kafka");
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = new AdminClientConfig();
        config.Set("test.mock.num.brokers", "1");
        using var cluster = new AdminClientBuilder(config).Build();
        var broker = cluster.GetMetadata(TimeSpan.FromSeconds(30)).Brokers[0];
        var listener = new TcpListener(IPAddress.Loopback, _port);
        listener.Start();
        _logger.LogInformation("Kafka mock broker {Host}:{Port} forwarded from port {Forward}", broker.Host, broker.Port, _port);
        using var stop = stoppingToken.Register(listener.Stop);
        while (!stoppingToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stoppingToken);
            }
            catch (Exception) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            _ = ForwardAsync(client, broker.Host, broker.Port, stoppingToken);
        }
    }

    private static async Task ForwardAsync(TcpClient client, string host, int port, CancellationToken token)
    {
        using (client)
        using (var upstream = new TcpClient())
        {
            try
            {
                await upstream.ConnectAsync(host, port, token);
                var a = client.GetStream();
                var b = upstream.GetStream();
                await Task.WhenAny(a.CopyToAsync(b, token), b.CopyToAsync(a, token));
            }
            catch (Exception)
            {
                // A closed connection on either side ends the forward.
            }
        }
    }
}
