// Stand-in placeholder: ConsulAgent (to be filled).
namespace StandIns;

public static class ConsulAgent
{
    public static void Map(RouteGroupBuilder group)
    {
    }
}
