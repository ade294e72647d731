// Stand-in placeholder: SqlServerStandIn (to be filled).
namespace StandIns;

public class SqlServerStandIn : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
