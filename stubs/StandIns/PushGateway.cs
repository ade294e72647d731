// Stand-in placeholder: PushGateway (to be filled).
namespace StandIns;

public static class PushGateway
{
    public static void Map(RouteGroupBuilder group)
    {
    }
}
