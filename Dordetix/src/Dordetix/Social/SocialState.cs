/*
 * Plain snapshot of social data filled by the social service on each refresh, with two counts
 * derived from it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dordetix.Social
{
    public sealed class SocialState
    {
        public Friend Me { get; set; } = new Friend();
        public List<Friend> Friends { get; set; } = new List<Friend>();
        public List<Friend> Requests { get; set; } = new List<Friend>();
        public Lobby Lobby { get; set; }
        public List<LobbyInvite> Invites { get; set; } = new List<LobbyInvite>();
        public List<Friend> Blocked { get; set; } = new List<Friend>();

        /// <summary>
        /// Counted on every read, never stored.
        /// </summary>
        public int OnlineCount { get { return Friends.Count(f => f.Online); } }
        public int Pending
        {
            // Only incoming requests count, not outgoing ones. Example: 1 incoming request, 2
            // invites and friends with 3 and 1 unread give 7.
            get { return Requests.Count(r => r.Direction == "incoming") + Invites.Count + Friends.Sum(f => f.Unread); }
        }
    }

    /// <summary>Lo que hay que hacerle saber a una persona sin abrir la app.</summary>
    public sealed class SocialNotice
    {
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string FriendId { get; set; }
    }
}
