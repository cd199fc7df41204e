// Stands in for the hub, the product's backend: its QA mode (--qa), for the launcher's runs with nobody at the browser.
using System.Text.Json.Nodes;
using static Dordetix.Hub.HubServer;

namespace Dordetix.Hub;

static class Qa
{
    // No spaces: the launcher passes each name to voz-bot unquoted.
    static readonly string[] FriendNames = ["Lucía", "Tomás", "Bruno"];

    /// <summary>
    /// Who signs in, confirmed by the hub itself. A voz-bot names a member and their lobby (null if
    /// there's no such member); anyone else is a new player with three friends, an unread message
    /// from one of them and an invite to their lobby for afterhorde.
    /// </summary>
    public static Player? Confirm(HubState s, JsonObject body)
    {
        var name = Str(body, "nombre");
        var lobby = Str(body, "lobby");
        if (name != null || lobby != null)
            return s.Rooms.Values.Where(r => r.Name == lobby).SelectMany(r => r.Members).Select(id => s.Players[id]).LastOrDefault(p => p.Name == name);

        var me = s.NewPlayer("Prueba " + (s.Players.Count + 1));
        var friends = FriendNames.Select(s.NewPlayer).ToList();
        foreach (var f in friends) s.Friendships.UnionWith([(me.Id, f.Id), (f.Id, me.Id)]);
        s.Direct.Add(new Message(s.NextId(), friends[0].Id, me.Id, "¿Entrás a la llamada? Te invité al lobby."));
        var room = new Room(HubState.Secret(), "Afterhorde con " + me.Name, friends[0].Id, "afterhorde");
        room.Members.AddRange(friends.Skip(1).Select(f => f.Id));
        room.Invites[me.Id] = friends[0].Id;
        s.Rooms[room.Id] = room;
        return me;
    }
}
