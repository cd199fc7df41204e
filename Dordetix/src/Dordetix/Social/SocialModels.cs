/*
 * Turns hub JSON nodes into plain social records: friends, lobbies with their members and voice
 * peers, lobby invitations and chat messages. Each From factory reads fields through the Json
 * helpers and puts a default in place of a missing value, so most string fields never end up null;
 * Game is the exception and stays null when absent. Lobby.From reuses Friend.From for each member
 * and is the only factory here that can return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dordetix.Social;

// The friend/group model.

public sealed class Friend
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Online { get; set; }
    public string Game { get; set; }            // what they're playing, if anything
    public int Unread { get; set; }             // messages you haven't seen from them
    public string Direction { get; set; } = ""; // "incoming"/"outgoing" while the request is pending

    /// <summary>
    /// Name falls back to "Jugador" and Unread to 0, so a sparse node still yields a usable row.
    /// </summary>
    public static Friend From(JsonNode n) => new()
    {
        Id = Json.Str(n, "id") ?? "",
        Name = Json.Str(n, "name") ?? "Jugador",
        Code = Json.Str(n, "code") ?? "",
        Online = Json.Bool(n, "online"),
        Game = Json.Str(n, "game"),
        Unread = Json.Int(n, "unread") ?? 0,
        Direction = Json.Str(n, "direction") ?? ""
    };
}

public sealed class Lobby
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Game { get; set; } // the group's game
    public List<Friend> Members { get; set; } = new();
    public List<string> InVoice { get; set; } = new(); // user ids in the voice call

    public static Lobby From(JsonNode n)
    {
        // A node without an id yields null rather than a Lobby, so callers must check the result
        // before using it.
        string id = Json.Str(n, "id");
        if (id == null) return null;
        // InVoice keeps only peer entries with a non-empty user_id; a peer lacking one maps to ""
        // and is filtered out, so the list holds user ids, not peer ids.
        return new Lobby
        {
            Id = id,
            Name = Json.Str(n, "name") ?? "Lobby",
            Owner = Json.Str(n, "owner") ?? "",
            Game = Json.Str(n, "game"),
            Members = Json.Items(n, "members").Select(Friend.From).ToList(),
            InVoice = Json.Items(n, "peers").Select(p => Json.Str(p, "user_id") ?? "").Where(s => s.Length > 0).ToList()
        };
    }
}

public sealed class LobbyInvite
{
    public string LobbyId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Game { get; set; }
    public Friend From { get; set; } = new();
}

public sealed class ChatMessage
{
    public long Id { get; set; }
    public string Sender { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime When { get; set; }

    /// <summary>
    /// When reads created as Unix milliseconds and converts it to local time; a missing value
    /// becomes 0, the Unix epoch shown in the local zone.
    /// </summary>
    public static ChatMessage From(JsonNode n) => new()
    {
        Id = Json.Long(n, "id") ?? 0,
        Sender = Json.Str(n, "sender") ?? "",
        SenderName = Json.Str(n, "name") ?? "",
        Body = Json.Str(n, "body") ?? "",
        When = DateTimeOffset.FromUnixTimeMilliseconds(Json.Long(n, "created") ?? 0).LocalDateTime
    };
}
