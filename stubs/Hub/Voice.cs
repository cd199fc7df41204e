// Stands in for the hub, the product's backend: voice calls, i.e. peers and the signals between them.
using System.Text.Json.Nodes;
using static Dordetix.Hub.HubServer;

namespace Dordetix.Hub;

static class Voice
{
    const string Gone = "Ya no estás en la llamada. Podés volver a entrar.";

    /// <summary>The caller's own live peer, or null.</summary>
    static Peer? Mine(HubState s, Player me, string? id) =>
        id != null && s.Peers.TryGetValue(id, out var p) && p.UserId == me.Id ? p : null;

    public static void Map(WebApplication app, HubState s)
    {
        Signed(app, s, "POST", "social/voice/join", (me, body, _) =>
        {
            var room = s.Rooms.GetValueOrDefault(Str(body, "lobby") ?? "");
            if (room == null || !room.Members.Contains(me.Id)) return Err(403, "Para entrar a la llamada tenés que estar en el lobby.");
            var live = s.Peers.Values.Where(p => p.UserId == me.Id).ToList();
            if (live.Count > 0 && !Bool(body, "replace"))
                return Err(409, "Ya estás en la llamada desde otro dispositivo. Pasala a este para seguir acá.");
            foreach (var old in live) s.Peers.Remove(old.Id);
            var peer = new Peer(HubState.Secret(), me.Id, room.Id);
            s.Peers[peer.Id] = peer;
            return Results.Json(new { peer = peer.Id, lobby = s.RoomJson(me, room) });
        });

        // The stand-in for WebRTC needs no ICE servers.
        Signed(app, s, "GET", "social/voice/ice", (me, _, r) =>
            Mine(s, me, r.Query["peer"]) == null ? Err(409, Gone) : Results.Json(new { iceServers = Array.Empty<object>() }));

        Signed(app, s, "POST", "social/voice/heartbeat", (me, body, _) =>
        {
            var peer = Mine(s, me, Str(body, "peer"));
            if (peer == null) return Err(409, Gone);
            peer.Beat = DateTime.UtcNow;
            peer.Muted = Bool(body, "muted");
            return Results.Json(new { ok = true });
        });

        // Signals up to `after` were received, so they're dropped; the rest are handed over.
        Signed(app, s, "GET", "social/voice/poll", (me, _, r) =>
        {
            var peer = Mine(s, me, r.Query["peer"]);
            if (peer == null) return Err(409, Gone);
            long.TryParse(r.Query["after"], out var after);
            peer.Queue.RemoveAll(x => x.Id <= after);
            var signals = peer.Queue.Select(x => new { sender = x.Sender, kind = x.Kind, data = x.Data }).ToList();
            var cursor = peer.Queue.Count > 0 ? peer.Queue[^1].Id : after;
            return Results.Json(new { cursor, lobby = s.RoomJson(me, s.Rooms[peer.LobbyId]), signals });
        });

        Signed(app, s, "POST", "social/voice/signal", (me, body, _) =>
        {
            var from = Mine(s, me, Str(body, "from"));
            if (from == null) return Err(409, Gone);
            var kind = Str(body, "kind");
            if (string.IsNullOrEmpty(kind) || kind.Length > 20) return Err(400, "No entendimos el pedido. Probá de nuevo.");
            if (!s.Peers.TryGetValue(Str(body, "to") ?? "", out var to) || to.LobbyId != from.LobbyId)
                return Err(404, "Esa persona ya no está en la llamada.");
            // A peer that stopped reading keeps only its latest signals.
            if (to.Queue.Count >= 500) to.Queue.RemoveAt(0);
            to.Queue.Add(new Signal(s.NextId(), from.Id, kind, body["data"]?.DeepClone()));
            return Results.Json(new { ok = true });
        });

        Signed(app, s, "POST", "social/voice/leave", (me, body, _) =>
        {
            if (Mine(s, me, Str(body, "peer")) is { } peer) s.Peers.Remove(peer.Id);
            return Results.Json(new { ok = true });
        });
    }
}
