// Stand-in placeholder: MailGateway (to be filled).
namespace StandIns;

public static class MailGateway
{
    public static void Map(RouteGroupBuilder group)
    {
    }
}
