// Stand-in placeholder: ErrorTracingServer (to be filled).
namespace StandIns;

public static class ErrorTracingServer
{
    public static void Map(RouteGroupBuilder group)
    {
    }
}
