// Stands in for the hub, the product's backend: everything it remembers, kept in memory.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Dordetix.Hub;

sealed class Player(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Code => "CG-" + Id[3..];
    public string? Game { get; set; }
    public DateTime Seen { get; set; }
}

sealed class Message(long id, string sender, string to, string body)
{
    public long Id { get; } = id;
    public string Sender { get; } = sender;
    /// <summary>The friend's id for a direct message, the lobby's id in a lobby.</summary>
    public string To { get; } = to;
    public string Body { get; } = body;
    public long Created { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

sealed class Room(string id, string name, string owner, string? game)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Owner { get; set; } = owner;
    public string? Game { get; } = game;
    public List<string> Members { get; } = [owner];
    /// <summary>Invited player → who invited them.</summary>
    public Dictionary<string, string> Invites { get; } = new();
    public List<Message> Messages { get; } = new();
}

sealed record Signal(long Id, string Sender, string Kind, JsonNode? Data);

sealed class Peer(string id, string userId, string lobbyId)
{
    public string Id { get; } = id;
    public string UserId { get; } = userId;
    public string LobbyId { get; } = lobbyId;
    public bool Muted { get; set; }
    public DateTime Beat { get; set; } = DateTime.UtcNow;
    public List<Signal> Queue { get; } = new();
}

sealed class SignIn(DateTime expires)
{
    public DateTime Expires { get; } = expires;
    public string? PlayerId { get; set; }
}

/// <summary>All of the hub's memory. Callers hold <see cref="Gate"/> while they touch it.</summary>
sealed class HubState
{
    public const int MaxMembers = 8;
    public static readonly TimeSpan OnlineFor = TimeSpan.FromSeconds(60), PeerFor = TimeSpan.FromSeconds(30);

    public object Gate { get; } = new();
    public Dictionary<string, Player> Players { get; } = new();
    public Dictionary<string, string> Sessions { get; } = new();      // token → player id
    public Dictionary<string, SignIn> SignIns { get; } = new();       // device code → sign-in
    public Dictionary<string, (string Game, DateTime Expires)> Launches { get; } = new();
    public HashSet<(string A, string B)> Friendships { get; } = new(); // both orders are stored
    public HashSet<(string From, string To)> Requests { get; } = new();
    public HashSet<(string By, string Whom)> Blocks { get; } = new();
    public List<Message> Direct { get; } = new();
    public Dictionary<(string Sender, string Nonce), Message> Sent { get; } = new();
    public Dictionary<(string Reader, string Friend), long> ReadUpTo { get; } = new();
    public Dictionary<string, Room> Rooms { get; } = new();
    public Dictionary<string, Peer> Peers { get; } = new();
    long _ids;

    public long NextId() => ++_ids;

    /// <summary>32 characters of base64url, the shape the client accepts for lobby and peer ids.</summary>
    public static string Secret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    public Player NewPlayer(string name)
    {
        var p = new Player("cg_" + (Players.Count + 1).ToString("D6"), name);
        Players[p.Id] = p;
        return p;
    }

    public Player? FindPlayer(string? idOrCode)
    {
        if (string.IsNullOrWhiteSpace(idOrCode)) return null;
        var key = idOrCode.Trim();
        if (key.StartsWith("CG-", StringComparison.OrdinalIgnoreCase)) key = "cg_" + key[3..];
        return Players.GetValueOrDefault(key);
    }

    public bool Online(Player p) => DateTime.UtcNow - p.Seen < OnlineFor;
    public bool Friends(string a, string b) => Friendships.Contains((a, b));
    public bool Blocked(string a, string b) => Blocks.Contains((a, b)) || Blocks.Contains((b, a));

    public void Unfriend(string a, string b)
    {
        Friendships.Remove((a, b));
        Friendships.Remove((b, a));
        Requests.Remove((a, b));
        Requests.Remove((b, a));
    }

    public int Unread(string reader, string friend)
    {
        var upto = ReadUpTo.GetValueOrDefault((reader, friend));
        return Direct.Count(m => m.Sender == friend && m.To == reader && m.Id > upto);
    }

    public object FriendJson(Player viewer, Player p, string direction = "") => new
    {
        id = p.Id,
        name = p.Name,
        code = p.Code,
        online = Online(p),
        game = Online(p) ? p.Game : null,
        unread = viewer.Id == p.Id ? 0 : Unread(viewer.Id, p.Id),
        direction
    };

    public object MessageJson(Message m) => new
    {
        id = m.Id,
        sender = m.Sender,
        name = Players.GetValueOrDefault(m.Sender)?.Name ?? "Jugador",
        body = m.Body,
        created = m.Created
    };

    public Room? RoomOf(string playerId) => Rooms.Values.FirstOrDefault(r => r.Members.Contains(playerId));

    public object RoomJson(Player viewer, Room r) => new
    {
        id = r.Id,
        name = r.Name,
        owner = r.Owner,
        game = r.Game,
        members = r.Members.Select(m => FriendJson(viewer, Players[m])).ToList(),
        peers = Peers.Values.Where(p => p.LobbyId == r.Id).Select(p => new
        {
            id = p.Id,
            user_id = p.UserId,
            name = Players[p.UserId].Name,
            muted = p.Muted
        }).ToList()
    };

    /// <summary>Takes the player out of their lobby and its call; the last one out closes the lobby.</summary>
    public void LeaveRoom(string playerId)
    {
        var room = RoomOf(playerId);
        if (room == null) return;
        room.Members.Remove(playerId);
        foreach (var peer in Peers.Values.Where(p => p.UserId == playerId && p.LobbyId == room.Id).ToList())
            Peers.Remove(peer.Id);
        if (room.Members.Count == 0) Rooms.Remove(room.Id);
        else if (room.Owner == playerId) room.Owner = room.Members[0];
    }

    /// <summary>Drops the voice peers that stopped sending heartbeats.</summary>
    public void Sweep()
    {
        var now = DateTime.UtcNow;
        foreach (var peer in Peers.Values.Where(p => now - p.Beat > PeerFor).ToList())
            Peers.Remove(peer.Id);
    }
}
