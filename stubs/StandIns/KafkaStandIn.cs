// Stand-in placeholder: KafkaStandIn (to be filled).
namespace StandIns;

public class KafkaStandIn : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
