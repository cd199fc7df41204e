// Stands in for the hub, the product's backend: friends, chat, blocks, presence and lobbies.
using System.Text.Json.Nodes;
using static Dordetix.Hub.HubServer;

namespace Dordetix.Hub;

static class Social
{
    const string NoPlayer = "No encontramos a ese jugador.";

    public static void Map(WebApplication app, HubState s)
    {
        Signed(app, s, "POST", "social/presence", (me, body, _) =>
        {
            var game = Str(body, "game");
            me.Game = string.IsNullOrWhiteSpace(game) ? null : game.Trim();
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "GET", "social/state", (me, _, _) =>
        {
            var room = s.RoomOf(me.Id);
            return Results.Json(new
            {
                me = s.FriendJson(me, me),
                friends = s.Friendships.Where(f => f.A == me.Id).Select(f => s.FriendJson(me, s.Players[f.B])).ToList(),
                requests = s.Requests.Where(q => q.To == me.Id).Select(q => s.FriendJson(me, s.Players[q.From], "incoming"))
                    .Concat(s.Requests.Where(q => q.From == me.Id).Select(q => s.FriendJson(me, s.Players[q.To], "outgoing"))).ToList(),
                lobby = room == null ? null : s.RoomJson(me, room),
                blocks = s.Blocks.Where(b => b.By == me.Id).Select(b => s.FriendJson(me, s.Players[b.Whom])).ToList(),
                invites = s.Rooms.Values.Where(r => r.Invites.ContainsKey(me.Id)).Select(r => new
                {
                    id = r.Id,
                    name = r.Name,
                    game = r.Game,
                    from = s.FriendJson(me, s.Players[r.Invites[me.Id]])
                }).ToList()
            });
        });

        Signed(app, s, "GET", "social/search", (me, _, r) =>
        {
            var q = r.Query["q"].ToString().Trim();
            var players = q.Length == 0 ? [] : s.Players.Values
                .Where(p => p.Id != me.Id && !s.Blocked(me.Id, p.Id)
                    && (p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || s.FindPlayer(q) == p))
                .Take(20)
                .Select(p => s.FriendJson(me, p, s.Requests.Contains((p.Id, me.Id)) ? "incoming" : s.Requests.Contains((me.Id, p.Id)) ? "outgoing" : ""))
                .ToList();
            return Results.Json(new { players });
        });

        Signed(app, s, "POST", "social/friends/request", (me, body, _) =>
        {
            var to = s.FindPlayer(Str(body, "to"));
            if (to == null || s.Blocked(me.Id, to.Id)) return Err(404, NoPlayer);
            if (to.Id == me.Id) return Err(400, "No podés agregarte a vos mismo.");
            if (s.Friends(me.Id, to.Id)) return Err(409, "Ya son amigos.");
            // Both asked for it: that's a friendship.
            if (s.Requests.Remove((to.Id, me.Id))) s.Friendships.UnionWith([(me.Id, to.Id), (to.Id, me.Id)]);
            else s.Requests.Add((me.Id, to.Id));
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "POST", "social/friends/respond", (me, body, _) =>
        {
            var from = Str(body, "from") ?? "";
            if (!s.Requests.Remove((from, me.Id))) return Err(404, "Esa solicitud ya no está.");
            if (Bool(body, "accept")) s.Friendships.UnionWith([(me.Id, from), (from, me.Id)]);
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "POST", "social/friends/remove", (me, body, _) =>
        {
            s.Unfriend(me.Id, Str(body, "to") ?? "");
            return Results.Json(new { ok = true });
        });

        // Blocking ends the friendship, the requests and the lobby invites between the two.
        Signed(app, s, "POST", "social/block", (me, body, _) =>
        {
            var other = s.FindPlayer(Str(body, "to"));
            if (other == null || other.Id == me.Id) return Err(404, NoPlayer);
            if (!Bool(body, "blocked")) s.Blocks.Remove((me.Id, other.Id));
            else
            {
                s.Blocks.Add((me.Id, other.Id));
                s.Unfriend(me.Id, other.Id);
                foreach (var room in s.Rooms.Values)
                {
                    if (room.Invites.GetValueOrDefault(me.Id) == other.Id) room.Invites.Remove(me.Id);
                    if (room.Invites.GetValueOrDefault(other.Id) == me.Id) room.Invites.Remove(other.Id);
                }
            }
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "GET", "social/messages", (me, _, r) =>
        {
            var friend = r.Query["friend"].ToString();
            long.TryParse(r.Query["after"], out var after);
            var messages = s.Direct
                .Where(m => m.Id > after && ((m.Sender == me.Id && m.To == friend) || (m.Sender == friend && m.To == me.Id)))
                .Select(s.MessageJson).ToList();
            return Results.Json(new { messages });
        });

        Signed(app, s, "POST", "social/messages", (me, body, _) =>
        {
            var to = s.FindPlayer(Str(body, "to"));
            if (to == null) return Err(404, NoPlayer);
            if (s.Blocked(me.Id, to.Id)) return Err(403, "No podés escribirle a este jugador.");
            if (!s.Friends(me.Id, to.Id)) return Err(403, "Solo podés escribirles a tus amigos.");
            return Send(s, me, to.Id, body, s.Direct);
        });

        Signed(app, s, "POST", "social/read", (me, body, _) =>
        {
            var friend = Str(body, "friend") ?? "";
            s.ReadUpTo[(me.Id, friend)] = Math.Max(s.ReadUpTo.GetValueOrDefault((me.Id, friend)), Long(body, "upto"));
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "GET", "social/lobbies/messages", (me, _, r) =>
        {
            var room = s.Rooms.GetValueOrDefault(r.Query["lobby"].ToString());
            if (room == null || !room.Members.Contains(me.Id)) return Err(403, "No estás en ese lobby.");
            long.TryParse(r.Query["after"], out var after);
            return Results.Json(new { messages = room.Messages.Where(m => m.Id > after).Select(s.MessageJson).ToList() });
        });

        Signed(app, s, "POST", "social/lobbies/messages", (me, body, _) =>
        {
            var room = s.Rooms.GetValueOrDefault(Str(body, "lobby") ?? "");
            if (room == null || !room.Members.Contains(me.Id)) return Err(403, "No estás en ese lobby.");
            return Send(s, me, room.Id, body, room.Messages);
        });

        Signed(app, s, "POST", "social/lobbies/create", (me, body, _) =>
        {
            var name = (Str(body, "name") ?? "").Trim();
            if (name.Length == 0) name = "Lobby de " + me.Name;
            if (name.Length > 40) return Err(400, "El nombre del lobby puede tener hasta 40 letras.");
            var game = Str(body, "game");
            s.LeaveRoom(me.Id);
            var room = new Room(HubState.Secret(), name, me.Id, string.IsNullOrWhiteSpace(game) ? null : game);
            s.Rooms[room.Id] = room;
            // Only friends who aren't blocked get the invite; anyone else in the list is skipped.
            if (body["invite"] is JsonArray invite)
                foreach (var id in invite.Select(x => x is JsonValue v && v.TryGetValue<string>(out var t) ? t : null))
                    if (id != null && s.Friends(me.Id, id) && !s.Blocked(me.Id, id)) room.Invites[id] = me.Id;
            return Results.Json(new { lobby = s.RoomJson(me, room) });
        });

        Signed(app, s, "POST", "social/lobbies/invite", (me, body, _) =>
        {
            var room = s.Rooms.GetValueOrDefault(Str(body, "lobby") ?? "");
            var to = Str(body, "to") ?? "";
            if (room == null || !room.Members.Contains(me.Id)) return Err(403, "No estás en ese lobby.");
            if (!s.Friends(me.Id, to) || s.Blocked(me.Id, to)) return Err(403, "Solo podés invitar a tus amigos.");
            if (room.Members.Contains(to)) return Err(409, "Ya está en el lobby.");
            if (room.Members.Count >= HubState.MaxMembers) return Err(409, "El lobby está lleno: entran hasta 8 personas.");
            room.Invites[to] = me.Id;
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "POST", "social/lobbies/respond", (me, body, _) =>
        {
            var room = s.Rooms.GetValueOrDefault(Str(body, "lobby") ?? "");
            if (room == null || !room.Invites.ContainsKey(me.Id)) return Err(404, "Esa invitación ya no está.");
            if (!Bool(body, "accept"))
            {
                room.Invites.Remove(me.Id);
                return Results.Json(new { ok = true });
            }
            if (room.Members.Count >= HubState.MaxMembers) return Err(409, "El lobby está lleno: entran hasta 8 personas.");
            room.Invites.Remove(me.Id);
            s.LeaveRoom(me.Id);
            room.Members.Add(me.Id);
            return Results.Json(new { lobby = s.RoomJson(me, room) });
        });

        Signed(app, s, "POST", "social/lobbies/leave", (me, body, _) =>
        {
            var room = s.Rooms.GetValueOrDefault(Str(body, "lobby") ?? "");
            if (room == null || !room.Members.Contains(me.Id)) return Err(404, "No estás en ese lobby.");
            s.LeaveRoom(me.Id);
            return Results.Json(new { ok = true });
        });
    }

    /// <summary>Adds a message; a repeat of the same sender and nonce gives back the first one.</summary>
    static IResult Send(HubState s, Player me, string to, JsonObject body, List<Message> list)
    {
        var text = (Str(body, "body") ?? "").Trim();
        if (text.Length == 0) return Err(400, "Escribí algo antes de mandar.");
        if (text.Length > 2000) return Err(400, "El mensaje es muy largo: hasta 2000 letras.");
        var nonce = Str(body, "nonce");
        if (nonce != null && s.Sent.TryGetValue((me.Id, nonce), out var first)) return Results.Json(new { message = s.MessageJson(first) });
        var message = new Message(s.NextId(), me.Id, to, text);
        list.Add(message);
        if (nonce != null) s.Sent[(me.Id, nonce)] = message;
        return Results.Json(new { message = s.MessageJson(message) });
    }
}
