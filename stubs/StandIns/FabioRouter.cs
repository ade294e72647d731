// Stand-in placeholder: FabioRouter (to be filled).
namespace StandIns;

public static class FabioRouter
{
    public static void Map(RouteGroupBuilder group, int consulPort)
    {
    }
}
