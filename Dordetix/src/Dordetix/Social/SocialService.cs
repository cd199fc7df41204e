/*
 * Keeps a snapshot of the signed-in user's social data (friends, requests, lobby, invites and
 * blocks) read from the hub's "social/state" route, and raises Changed whenever that snapshot is
 * replaced or edited locally. Start runs a background loop. While signed in, it republishes
 * presence when PlayingGame changes or every 30 seconds, then refreshes. Each refresh goes through
 * a one-slot semaphore and is compared with the previous one to raise Notice events, except for
 * the first refresh after Start or Clear. Friend and lobby actions post to a social route and then
 * refresh. Chat calls go straight to the hub and leave the snapshot alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dordetix.Api;

namespace Dordetix.Social
{
    /// <summary>
    /// La parte social de Dordetix: amistades, mensajes, bloqueos y lobbies.
    /// El estado se refresca solo mientras la app está abierta y avisa por evento cada vez
    /// que algo cambia.
    /// </summary>
    public sealed class SocialService : IDisposable
    {
        private readonly HubClient _hub;
        /// <summary>
        /// Replaced on each Start; cancelling its token ends the loop that Start launched.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// One slot, so only one refresh at a time fetches, announces and publishes a snapshot.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Ids of incoming requests in the last snapshot; an id not in here counts as a new
        /// request.
        /// </summary>
        private HashSet<string> _seenRequests = new HashSet<string>();
        /// <summary>
        /// Lobby ids of invites in the last snapshot, used the same way for invite notices.
        /// </summary>
        private HashSet<string> _seenInvites = new HashSet<string>();
        /// <summary>
        /// Unread count per friend id from the last snapshot; a higher count later raises a message
        /// notice.
        /// </summary>
        private Dictionary<string, int> _unread = new Dictionary<string, int>();
        /// <summary>
        /// True until the first Announce after Start or Clear, so the initial load sets the
        /// baseline without raising a notice for everything already pending.
        /// </summary>
        private bool _first = true;

        /// <summary>
        /// Replaced as a whole by RefreshAsync and Clear, so it is never null, though MarkReadAsync
        /// edits a friend inside it in place.
        /// </summary>
        public SocialState State { get; private set; } = new SocialState();
        /// <summary>
        /// False until a refresh completes, and false again after Clear.
        /// </summary>
        public bool Available { get; private set; }

        public event Action Changed;
        /// <summary>Algo que la persona se está perdiendo mientras mira la app.</summary>
        public event Action<SocialNotice> Notice;

        /// <summary>Lo que se está jugando ahora mismo — lo ve quien mire al dueño.</summary>
        public string PlayingGame { get; set; }

        /// <summary>Mientras está activo, el estado se consulta más seguido.</summary>
        public bool Attentive { get; set; } = true;

        public SocialService(HubClient hub)
        {
            _hub = hub;
        }

        public void Start()
        {
            // Stopping first means a second Start cancels the earlier loop instead of running two
            // side by side.
            Stop();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _first = true;
            Task.Run(async () =>
            {
                var lastPresence = 0L;
                // "?" differs from any game name except "?" itself, so the first pass posts
                // presence.
                var published = "?";
                while (!ct.IsCancellationRequested)
                {
                    if (_hub.SignedIn)
                    {
                        try
                        {
                            // Example: the game is unchanged and the last post was 31000 ms ago,
                            // so presence is posted again; a changed game posts at once.
                            if (published != PlayingGame || Environment.TickCount64 - lastPresence > 30000)
                            {
                                published = PlayingGame;
                                lastPresence = Environment.TickCount64;
                                await _hub.PostAsync("social/presence", new { game = PlayingGame }, auth: true, ct: ct).ConfigureAwait(false);
                            }
                            // A HubException skips this pass quietly, cancellation ends the loop,
                            // and any other error is logged and the loop carries on.
                            await RefreshAsync(ct).ConfigureAwait(false);
                        }
                        catch (HubException) { }
                        catch (OperationCanceledException) { break; }
                        catch (Exception ex) { Log.Warn("Social: " + ex.Message); }
                    }
                    // Attentive is read on every pass, so a change takes effect after the current
                    // sleep; cancelling the token during the sleep ends the loop.
                    try { await Task.Delay(Attentive ? 4000 : 15000, ct).ConfigureAwait(false); }
                    catch { break; }
                }
            });
        }

        public void Stop()
        {
            // Only cancels the token; the loop notices at its next check, and a later Stop with
            // _cts null does nothing.
            try { _cts?.Cancel(); }
            catch { }
            _cts = null;
        }

        /// <summary>
        /// Does not stop the loop; if still signed in, the next refresh fills the state again
        /// without notices because _first is reset.
        /// </summary>
        public void Clear()
        {
            State = new SocialState();
            Available = false;
            _first = true;
            Changed?.Invoke();
        }

        public async Task RefreshAsync(CancellationToken ct = default(CancellationToken))
        {
            // Returns without raising Changed when signed out.
            if (!_hub.SignedIn) return;
            await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
            SocialState next;
            try
            {
                // If the fetch or parsing throws, the gate is released, State stays as it was, and
                // the exception reaches the caller.
                var reply = await _hub.GetAsync("social/state", auth: true, ct: ct).ConfigureAwait(false);
                next = new SocialState
                {
                    Me = Friend.From(Json.Get(reply, "me") ?? new JsonObject()),
                    Friends = Json.Items(reply, "friends").Select(Friend.From)
                        .OrderByDescending(f => f.Online).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
                    Requests = Json.Items(reply, "requests").Select(Friend.From).ToList(),
                    Lobby = Lobby.From(Json.Get(reply, "lobby")),
                    Blocked = Json.Items(reply, "blocks").Select(Friend.From).ToList(),
                    Invites = Json.Items(reply, "invites").Select(i => new LobbyInvite
                    {
                        LobbyId = Json.Str(i, "id") ?? "",
                        Name = Json.Str(i, "name") ?? "Lobby",
                        Game = Json.Str(i, "game"),
                        From = Friend.From(Json.Get(i, "from") ?? new JsonObject())
                    }).Where(i => i.LobbyId.Length > 0).ToList()
                };
                // Announce runs before State is replaced so it compares against the previous
                // snapshot's sets; friends are ordered online first, then by name ignoring case,
                // and invites with no id are dropped.
                Announce(next);
                State = next;
                Available = true;
            }
            finally { _refreshGate.Release(); }
            // Raised after the gate is released, so a handler that starts another refresh is not
            // blocked by this one.
            Changed?.Invoke();
        }

        private void Announce(SocialState s)
        {
            var requests = new HashSet<string>(s.Requests.Where(r => r.Direction == "incoming").Select(r => r.Id));
            var invites = new HashSet<string>(s.Invites.Select(i => i.LobbyId));
            // Duplicate friend ids make ToDictionary throw, so that refresh fails and the old
            // state is kept.
            var unread = s.Friends.ToDictionary(f => f.Id, f => f.Unread);
            if (!_first)
            {
                foreach (var r in s.Requests.Where(r => r.Direction == "incoming" && !_seenRequests.Contains(r.Id)))
                    Raise(new SocialNotice { Kind = "solicitud", Title = r.Name + " quiere ser tu amigo", Text = "Respondé desde Amigos.", FriendId = r.Id });
                foreach (var i in s.Invites.Where(i => !_seenInvites.Contains(i.LobbyId)))
                    Raise(new SocialNotice { Kind = "invitacion", Title = i.From.Name + " te invitó a " + i.Name, Text = "Entrá al lobby para sumarte a la llamada.", FriendId = i.From.Id });
                foreach (var f in s.Friends)
                {
                    int before;
                    if (f.Unread <= 0) continue;
                    // Example: 2 unread last time and 3 now raises a notice; 3 and then 3 again
                    // does not; a friend missing from the last snapshot with any unread count
                    // raises one.
                    if (!_unread.TryGetValue(f.Id, out before) || f.Unread > before)
                        Raise(new SocialNotice { Kind = "mensaje", Title = f.Name + " te escribió", Text = f.Unread == 1 ? "Tenés un mensaje sin leer." : "Tenés " + f.Unread + " mensajes sin leer.", FriendId = f.Id });
                }
            }
            // The seen sets are replaced, not merged, so a request or invite that disappears and
            // comes back is announced again.
            _first = false;
            _seenRequests = requests;
            _seenInvites = invites;
            _unread = unread;
        }

        private void Raise(SocialNotice notice)
        {
            // A failing handler is swallowed so it cannot stop the remaining notices or the
            // refresh.
            try { Notice?.Invoke(notice); }
            catch { }
        }

        /// <summary>
        /// Errors from the post reach the caller; a HubException from the follow-up refresh is
        /// dropped because the action itself already went through.
        /// </summary>
        private async Task PostAndRefreshAsync(string route, object body)
        {
            await _hub.PostAsync("social/" + route, body, auth: true).ConfigureAwait(false);
            try { await RefreshAsync().ConfigureAwait(false); }
            catch (HubException) { }
        }

        public async Task<List<Friend>> SearchAsync(string text)
        {
            // The search text is trimmed and escaped before it goes into the query string; null
            // text throws.
            var reply = await _hub.GetAsync("social/search?q=" + Uri.EscapeDataString(text.Trim()), auth: true).ConfigureAwait(false);
            return Json.Items(reply, "players").Select(Friend.From).ToList();
        }

        public Task RequestFriendAsync(string id) { return PostAndRefreshAsync("friends/request", new { to = id }); }
        public Task RespondFriendAsync(string id, bool accept) { return PostAndRefreshAsync("friends/respond", new { from = id, accept }); }
        public Task RemoveFriendAsync(string id) { return PostAndRefreshAsync("friends/remove", new { to = id }); }
        public Task BlockAsync(string id, bool blocked) { return PostAndRefreshAsync("block", new { to = id, blocked }); }

        public async Task<List<ChatMessage>> MessagesAsync(string friendId, long? after = null)
        {
            // The after parameter is added only when a value is given.
            var reply = await _hub.GetAsync("social/messages?friend=" + Uri.EscapeDataString(friendId) +
                (after.HasValue ? "&after=" + after.Value : ""), auth: true).ConfigureAwait(false);
            return Json.Items(reply, "messages").Select(ChatMessage.From).ToList();
        }

        public async Task<ChatMessage> SendAsync(string friendId, string body)
        {
            var reply = await _hub.PostAsync("social/messages", new
            {
                to = friendId,
                body = body.Trim(),
                nonce = Text.RandomSecret()
            }, auth: true).ConfigureAwait(false);
            // A reply without "message" still yields a ChatMessage built from an empty object.
            return ChatMessage.From(Json.Get(reply, "message") ?? new JsonObject());
        }

        public async Task MarkReadAsync(string friendId, long upto)
        {
            // Server errors are ignored, and the local unread count is cleared anyway.
            try { await _hub.PostAsync("social/read", new { friend = friendId, upto }, auth: true).ConfigureAwait(false); }
            catch (HubException) { }
            var f = State.Friends.FirstOrDefault(x => x.Id == friendId);
            if (f != null && f.Unread > 0)
            {
                f.Unread = 0;
                // Setting the baseline to 0 means any nonzero count for this friend in a later
                // refresh raises a message notice.
                _unread[friendId] = 0;
                Changed?.Invoke();
            }
        }

        public async Task<List<ChatMessage>> LobbyMessagesAsync(string lobbyId, long? after = null)
        {
            var reply = await _hub.GetAsync("social/lobbies/messages?lobby=" + Uri.EscapeDataString(lobbyId) +
                (after.HasValue ? "&after=" + after.Value : ""), auth: true).ConfigureAwait(false);
            return Json.Items(reply, "messages").Select(ChatMessage.From).ToList();
        }

        public async Task<ChatMessage> SendLobbyAsync(string lobbyId, string body)
        {
            var reply = await _hub.PostAsync("social/lobbies/messages", new
            {
                lobby = lobbyId,
                body = body.Trim(),
                nonce = Text.RandomSecret()
            }, auth: true).ConfigureAwait(false);
            return ChatMessage.From(Json.Get(reply, "message") ?? new JsonObject());
        }

        public Task CreateLobbyAsync(string name, string game, IEnumerable<string> invite)
        {
            // The invite sequence is read once, into an array, when the request body is built.
            return PostAndRefreshAsync("lobbies/create", new { name, game, invite = invite.ToArray() });
        }

        public Task InviteAsync(string lobbyId, string friendId) { return PostAndRefreshAsync("lobbies/invite", new { lobby = lobbyId, to = friendId }); }
        public Task RespondInviteAsync(string lobbyId, bool accept) { return PostAndRefreshAsync("lobbies/respond", new { lobby = lobbyId, accept }); }
        public Task LeaveLobbyAsync(string lobbyId) { return PostAndRefreshAsync("lobbies/leave", new { lobby = lobbyId }); }

        public void Dispose()
        {
            Stop();
        }
    }
}
