/*
 * Runs one voice call inside a lobby. StartAsync joins through the hub, fetches ICE servers,
 * starts the audio engine and launches LoopAsync, which sends heartbeats, polls for lobby changes
 * and signals, and restarts stalled links until StopAsync or repeated failure ends it. ApplyLobby
 * turns each lobby snapshot into the roster and one PeerLink per other peer, and OnEncoded fans
 * every encoded audio packet out to those links. State shared by the UI thread, the loop and audio
 * callbacks is guarded by _gate. A generation counter lets a newer StartAsync or StopAsync make an
 * older in-flight join back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dordetix.Api;
using SIPSorcery.Net;

namespace Dordetix.Voice;

/// <summary>
/// One live voice call: audio plus signaling through the hub. The lobby is the room — joining puts you in its
/// call. Starting the call never waits on the other side: every connection is set up in the background by the
/// call loop.
/// </summary>
public sealed class VoiceCall : IDisposable
{
    /// <summary>
    /// Monotonic time source for heartbeat and credential-refresh timing; wall-clock changes
    /// can't stretch or shrink these intervals.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Process-wide flag set once with Interlocked.Exchange, so only the first VoiceCall installs
    /// the SIPSorcery log factory.
    /// </summary>
    static int _logReady;

    readonly HubClient _hub;
    readonly Settings _settings;
    readonly Func<AudioEngine> _audioFactory;
    /// <summary>
    /// Guards _links, _roster, _message and the active-call fields; joining, ApplyLobby, Snapshot
    /// and StopAsync all take it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Keyed by remote peer id and changed only under _gate; _linkArray is its copy for iteration
    /// without the lock.
    /// </summary>
    readonly Dictionary<string, PeerLink> _links = new();

    AudioEngine _audio;
    /// <summary>
    /// Rebuilt from _links after each change and swapped in whole, so OnEncoded, SetPeerVolume and
    /// the loop can enumerate it without locking.
    /// </summary>
    PeerLink[] _linkArray = { };
    CancellationTokenSource _cts;
    Task _loop;
    string _peer;
    /// <summary>
    /// Sent back to the hub as the poll's after value and replaced from each reply; reset to 0 on
    /// every join.
    /// </summary>
    long _cursor;
    /// <summary>
    /// Bumped by every StartAsync and StopAsync; a join that finds a different value after its
    /// awaits has been superseded.
    /// </summary>
    int _generation;
    /// <summary>
    /// Set by SetMuted so the loop sends the new mute state on its next pass instead of waiting out
    /// the 9 s heartbeat interval.
    /// </summary>
    volatile bool _heartbeatDue;
    bool _muted, _deafened;
    RTCConfiguration _config = new();
    List<VoicePeerState> _roster = new();
    string _lobbyId = "", _lobbyName = "";
    /// <summary>
    /// Status text; "" means none is set, and FillSnapshot then derives one from the peer counts.
    /// </summary>
    string _message = "Fuera de llamada";

    public bool Active { get; private set; }
    public bool Muted => _muted;
    public bool Deafened => _deafened;
    public string PeerId => _peer;
    public string LobbyId => _lobbyId;
    public event Action Changed;

    public VoiceCall(HubClient hub, Settings settings, Func<AudioEngine> audioFactory = null)
    {
        _hub = hub;
        _settings = settings;
        // The default factory builds an engine from settings.Voice; a caller may supply its own.
        _audioFactory = audioFactory ?? (() => new AudioEngine(settings.Voice));
        if (Interlocked.Exchange(ref _logReady, 1) == 0)
        {
            try { SIPSorcery.LogFactory.Set(new SipLogFactory()); }
            catch { /* logging is best-effort */ }
        }
    }

    /// <summary>Join a lobby's call. Returns fast — nothing here waits on the other side.</summary>
    public async Task StartAsync(string lobbyId, bool replace = false)
    {
        // One call per instance: a caller must StopAsync before joining another lobby.
        if (Active)
            throw new HubException(0, "Ya estás en una llamada. Salí antes de entrar a otra.");
        if (!Text.IsSecret(lobbyId))
            throw new HubException(0, "Lobby inválido.");
        // Captured before any await so the later check can tell whether another Start or Stop ran
        // in the meantime.
        int generation = Interlocked.Increment(ref _generation);
        SetMessage("Entrando a la llamada…");

        string mine = null;
        AudioEngine audio = null;
        try
        {
            // The reply must carry a peer id that passes Text.IsSecret, or the join is treated as
            // failed.
            JsonNode reply = await _hub.PostAsync("social/voice/join", new { lobby = lobbyId, replace }).ConfigureAwait(false);
            mine = Json.Str(reply, "peer");
            if (!Text.IsSecret(mine)) throw new HubException(0, "El servidor no abrió la llamada.");

            JsonNode ice = await _hub.GetAsync("social/voice/ice?peer=" + Uri.EscapeDataString(mine)).ConfigureAwait(false);

            if (generation != _generation)
            {
                // A newer call attempt won while this reply was in flight. Don't stomp it — just give back
                // the peer id this abandoned join opened.
                await LeaveQuietly(mine).ConfigureAwait(false);
                return;
            }

            // Reached only by the winning attempt; the ICE config is stored before any link is
            // built, so ApplyLobby hands these servers to the links.
            _config = ParseIce(ice);
            audio = _audioFactory();
            // Every call starts unmuted and undeafened, both here and in the new engine.
            _muted = _deafened = false;
            audio.Muted = false;
            audio.Deafened = false;
            audio.Encoded += OnEncoded;
            audio.ProblemChanged += RaiseChanged;
            audio.Start();

            // Published together under the lock so ApplyLobby, Snapshot and SignalAsync never see
            // Active without its peer and engine.
            lock (_gate)
            {
                _audio = audio;
                _peer = mine;
                _lobbyId = lobbyId;
                _cursor = 0;
                Active = true;
            }
            // Must follow the publish above, because ApplyLobby ignores any lobby while Active is
            // false or the engine is null.
            ApplyLobby(Json.Get(reply, "lobby")); // builds the links to the peers already in the lobby
            SetMessage(null);
            // The loop gets its own token; StopAsync cancels this source and clears _cts.
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            _loop = Task.Run(() => LoopAsync(token));
        }
        catch
        {
            // Once this join has published its peer, StopAsync tears that call down; before that,
            // it releases its own engine and peer, even while another join holds the active call.
            if (mine != null && _peer == mine) await StopAsync().ConfigureAwait(false);
            else
            {
                try { audio?.Dispose(); } catch { }
                if (mine != null) await LeaveQuietly(mine).ConfigureAwait(false);
            }
            // Only the newest attempt resets the status text, and only when no call became active
            // in the meantime.
            if (generation == _generation && !Active) SetMessage("Fuera de llamada");
            throw;
        }
    }

    /// <summary>
    /// Asks the hub to release a peer id and swallows any failure, so teardown paths never throw
    /// from here.
    /// </summary>
    async Task LeaveQuietly(string peer)
    {
        try { await _hub.PostAsync("social/voice/leave", new { peer }).ConfigureAwait(false); }
        catch { /* best effort */ }
    }

    /// <summary>Leave. Safe to call twice, and safe to call while another thread is joining (the newer call wins).</summary>
    public async Task StopAsync(string message = null)
    {
        // Incrementing first makes any StartAsync still awaiting the hub give up and leave with
        // its own peer.
        Interlocked.Increment(ref _generation);
        string peer;
        AudioEngine audio;
        PeerLink[] links;
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Already stopped: only the message changes, so a second call does nothing else.
            if (!Active && _peer == null)
            {
                if (message != null) _message = message;
                return;
            }
            // State is detached under the lock and torn down after it, so disposal and the hub
            // request run without holding _gate.
            peer = _peer;
            audio = _audio;
            links = _linkArray;
            cts = _cts;
            Active = false;
            _peer = null;
            _audio = null;
            _cts = null;
            _loop = null;
            _links.Clear();
            _linkArray = Array.Empty<PeerLink>();
            _roster = new List<VoicePeerState>();
            _message = message ?? "Fuera de llamada";
        }

        // Cancelling ends LoopAsync at its next await or loop check.
        try { cts?.Cancel(); } catch { }
        foreach (PeerLink link in links) { try { link.Dispose(); } catch { } }
        if (audio != null)
        {
            // Handlers come off before disposal so no later packet or problem event reaches this
            // call.
            audio.Encoded -= OnEncoded;
            audio.ProblemChanged -= RaiseChanged;
            try { audio.Dispose(); } catch { }
        }
        if (peer != null) await LeaveQuietly(peer).ConfigureAwait(false);
        RaiseChanged();
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        // Read once into a local because StopAsync can null _audio from another thread.
        AudioEngine audio = _audio;
        if (audio != null) audio.Muted = muted;
        _heartbeatDue = true;
        RaiseChanged();
    }

    public void SetDeafened(bool deafened)
    {
        // Unlike SetMuted, no heartbeat is scheduled, since the heartbeat carries only the muted
        // flag.
        _deafened = deafened;
        AudioEngine audio = _audio;
        if (audio != null) audio.Deafened = deafened;
        RaiseChanged();
    }

    public void SetPushToTalk(bool down)
    {
        AudioEngine audio = _audio;
        // With no active call the key state is simply dropped.
        if (audio != null) audio.PushToTalkDown = down;
    }

    public void SetPeerVolume(string userId, double volume)
    {
        // Clamped to 0–2 and stored per user id in settings, then applied to every current link
        // for that user; for example, 3.5 is stored and applied as 2.
        volume = Text.Clamp(volume, 0, 2);
        _settings.Voice.PeerVolumes[userId] = volume;
        foreach (PeerLink link in _linkArray)
            if (link.UserId == userId) link.Audio.Volume = (float)volume;
        RaiseChanged();
    }

    public VoiceSnapshot Snapshot()
    {
        // Taken under _gate so the flags, roster and links all come from one consistent state.
        lock (_gate)
        {
            AudioEngine audio = _audio;
            // Problem reports the microphone problem first and falls back to the speaker's;
            // PushToTalk is true only when the mode is exactly "pulsar".
            return FillSnapshot(new VoiceSnapshot
            {
                Active = Active,
                Muted = _muted,
                Deafened = _deafened,
                LobbyId = _lobbyId,
                LobbyName = _lobbyName,
                InputLevelDb = audio?.InputLevelDb ?? -100,
                Problem = audio?.MicProblem ?? audio?.SpeakerProblem,
                PushToTalk = _settings.Voice.Mode == "pulsar"
            }, audio);
        }
    }

    /// <summary>
    /// Runs with _gate held. Builds fresh rows so the UI never holds the live roster; the self row
    /// uses local mute and transmit state, and other rows take connection, speaking and volume from
    /// their link when one exists.
    /// </summary>
    VoiceSnapshot FillSnapshot(VoiceSnapshot snap, AudioEngine audio = null)
    {
        if (!Active)
        {
            snap.Message = _message;
            return snap;
        }

        int connected = 0, others = 0;
        foreach (VoicePeerState peer in _roster)
        {
            var row = new VoicePeerState { PeerId = peer.PeerId, UserId = peer.UserId, Name = peer.Name, IsSelf = peer.IsSelf, Muted = peer.Muted };
            if (peer.IsSelf)
            {
                row.Muted = _muted;
                row.Connected = true;
                row.Speaking = audio != null && !_muted && audio.Transmitting;
            }
            else
            {
                others++;
                if (_links.TryGetValue(peer.PeerId, out PeerLink link))
                {
                    row.Connected = link.Connected;
                    // A remote peer counts as speaking only while its link is connected and this
                    // side is not deafened.
                    row.Speaking = link.Connected && !_deafened && link.Audio.Speaking;
                    row.Volume = link.Audio.Volume;
                    if (link.Connected) connected++;
                }
            }
            snap.Peers.Add(row);
        }
        snap.Connected = connected;
        // Example: with no message set, two other peers and one connected link, the text is "En
        // llamada"; with the same two and none connected, it is "Conectando audio…".
        snap.Message = _message != ""
            ? _message
            : others == 0 ? "Solo en voz · invitá a un amigo"
            : connected > 0 ? "En llamada" : "Conectando audio…";
        return snap;
    }

    /// <summary>
    /// null is stored as "", which lets FillSnapshot pick the derived status.
    /// </summary>
    void SetMessage(string message) { lock (_gate) _message = message ?? ""; RaiseChanged(); }
    void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

    void OnEncoded(byte[] payload, uint skipped)
    {
        // The field is read once per packet, so an ApplyLobby swap in the middle of a send affects
        // only the next packet.
        foreach (PeerLink link in _linkArray) link.Send(payload, skipped);
    }

    /// <summary>
    /// Accepts urls as an array or a single string and keeps only stun:, turn: and turns: entries
    /// of at most 200 characters, each as its own server carrying the item's username and
    /// credential. A missing list yields a configuration with no ICE servers.
    /// </summary>
    static RTCConfiguration ParseIce(JsonNode node)
    {
        var servers = new List<RTCIceServer>();
        foreach (JsonNode item in Json.Items(node, "iceServers"))
        {
            // Json.Strings is called only for arrays; a string-valued urls is picked up by the
            // single lookup instead.
            var urls = Json.Get(item, "urls") is JsonArray ? Json.Strings(item, "urls") : new List<string>();
            string single = Json.Str(item, "urls");
            if (single != null) urls.Add(single);
            foreach (string url in urls)
            {
                if (url.Length > 200) continue;
                if (url.StartsWith("stun:") || url.StartsWith("turn:") || url.StartsWith("turns:"))
                    servers.Add(new RTCIceServer { urls = url, username = Json.Str(item, "username"), credential = Json.Str(item, "credential") });
            }
        }
        return new RTCConfiguration { iceServers = servers, X_UseRtpFeedbackProfile = true };
    }

    // --- the call loop -------------------------------------------------------------
    //
    // Everything slow lives here, where awaiting is free: polling for other people, opening links to
    // people, retrying links that failed. The UI only ever reads the snapshot this builds.

    async Task LoopAsync(CancellationToken ct)
    {
        // Counts consecutive failed passes; one successful poll resets it.
        int failures = 0;
        long lastHeartbeat = 0;
        long configuredAt = Clock.ElapsedMilliseconds;
        while (!ct.IsCancellationRequested)
        {
            // Reading _peer on every pass lets StopAsync end the loop even when no cancellation is
            // seen.
            string peer = _peer;
            if (peer == null) break;

            try
            {
                // A heartbeat goes out at most every 9 s, unless a mute change asks for one
                // sooner.
                if (_heartbeatDue || Clock.ElapsedMilliseconds - lastHeartbeat > 9000)
                {
                    _heartbeatDue = false;
                    await _hub.PostAsync("social/voice/heartbeat", new { peer, muted = _muted }, true, ct).ConfigureAwait(false);
                    lastHeartbeat = Clock.ElapsedMilliseconds;
                }

                // The previous reply's cursor is sent as after, and it is kept unchanged when a
                // reply omits it.
                JsonNode reply = await _hub.GetAsync("social/voice/poll?peer=" + Uri.EscapeDataString(peer) + "&after=" + _cursor, true, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;
                failures = 0;

                _cursor = Json.Long(reply, "cursor") ?? _cursor;
                ApplyLobby(Json.Get(reply, "lobby"));
                foreach (JsonNode signal in Json.Items(reply, "signals"))
                {
                    // A bad signal is logged and skipped so it can't fail the whole pass.
                    try { await ReceiveAsync(signal).ConfigureAwait(false); }
                    catch (Exception e) { Log.Warn("Voz: señal descartada: " + e.Message); }
                }

                await TendLinksAsync().ConfigureAwait(false);

                // ICE credentials are short-lived. Refresh them periodically and hand them to every
                // link, which uses them from its next (re)connection.
                if (Clock.ElapsedMilliseconds - configuredAt > 50 * 60 * 1000)
                {
                    JsonNode ice = await _hub.GetAsync("social/voice/ice?peer=" + Uri.EscapeDataString(peer), true, ct).ConfigureAwait(false);
                    _config = ParseIce(ice);
                    foreach (PeerLink link in _linkArray) link.UpdateConfiguration(_config);
                    configuredAt = Clock.ElapsedMilliseconds;
                }

                // A successful pass clears only the reconnect notice and leaves any other message
                // in place.
                lock (_gate)
                    if (_message == "Reconectando la llamada…") _message = "";
                RaiseChanged();
            }
            catch (OperationCanceledException) { break; }
            catch (HubException ex)
            {
                // Once the call is stopping, an error is neither counted nor reported.
                if (ct.IsCancellationRequested) break;
                // 401/403/409 mean we're no longer in the call (or never were): retrying won't help.
                if (ex.Status is 401 or 403 or 409 || ++failures >= 5)
                {
                    Log.Warn("Voz: la llamada terminó (" + ex.Status + "): " + ex.Message);
                    StopAsync("Se cortó la conexión. Podés volver a entrar.");
                    break;
                }
                // Below the limit the pass runs again after the usual 1.2 s delay, and the status
                // reads reconnecting until a pass succeeds.
                SetMessage("Reconectando la llamada…");
            }
            catch (Exception ex)
            {
                Log.Error("Voz: error en el ciclo de la llamada", ex);
                // Unexpected errors are logged and count toward the same limit of five, without
                // changing the status text.
                if (++failures >= 5)
                {
                    StopAsync("Se cortó la conexión. Podés volver a entrar.");
                    break;
                }
            }

            // Passes run 1.2 s apart; cancellation wakes the delay at once.
            try { await Task.Delay(1200, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // --- lobby → in-call state -----------------------------------------------------

    void ApplyLobby(JsonNode lobby)
    {
        // Takes the lobby snapshot from the join reply or from a poll and reconciles the roster
        // and links with it.
        if (lobby == null) return;
        var roster = new List<VoicePeerState>();
        var present = new HashSet<string>();
        var added = new List<PeerLink>();
        lock (_gate)
        {
            // Ignored before StartAsync publishes the call and after StopAsync clears it.
            if (!Active || _peer == null || _audio == null) return;
            // Keeps the previous name when this snapshot has none.
            _lobbyName = Json.Str(lobby, "name") ?? _lobbyName;
            foreach (JsonNode p in Json.Items(lobby, "peers"))
            {
                string id = Json.Str(p, "id");
                // Peers whose id fails Text.IsSecret are left out of both the roster and the
                // links.
                if (!Text.IsSecret(id)) continue;
                var entry = new VoicePeerState
                {
                    PeerId = id,
                    UserId = Json.Str(p, "user_id") ?? "",
                    Name = Json.Str(p, "name") ?? "Jugador",
                    Muted = Json.Bool(p, "muted"),
                    IsSelf = id == _peer
                };
                roster.Add(entry);
                // The own entry goes into the roster but never gets a link.
                if (entry.IsSelf) continue;
                present.Add(id);
                // Existing links are kept and only refreshed with the peer's mute state and name.
                if (_links.TryGetValue(id, out PeerLink link))
                {
                    link.RemoteMuted = entry.Muted;
                    link.Name = entry.Name;
                    continue;
                }
                // At most 7 links; further peers still appear in the roster but get no audio until
                // a later snapshot finds a free slot.
                if (_links.Count >= 7) continue;
                // Both sides run the same ordinal comparison, so exactly one of each pair offers:
                // peer "a" facing "b" offers, while "b" waits.
                bool offerer = string.CompareOrdinal(_peer, id) < 0;
                try
                {
                    // If construction throws, the peer is skipped and tried again on the next
                    // snapshot, since it never entered _links.
                    link = new PeerLink(id, entry.UserId, entry.Name, offerer, _config, _audio.AddPeer(id, entry.UserId), SignalAsync, RaiseChanged);
                }
                catch (Exception e)
                {
                    Log.Error("Voz: no se pudo crear la conexión con " + entry.Name, e);
                    continue;
                }
                _links[id] = link;
                added.Add(link);
            }
            // Links for peers missing from this snapshot are removed from the engine and disposed;
            // the keys are copied first because _links changes inside the loop.
            foreach (string id in _links.Keys.Where(k => !present.Contains(k)).ToList())
            {
                PeerLink link = _links[id];
                _links.Remove(id);
                _audio.RemovePeer(link.Audio);
                try { link.Dispose(); } catch { }
            }
            // The self row is sorted first, and OrderBy is stable, so the others keep the lobby's
            // order.
            _roster = roster.OrderBy(e => e.IsSelf ? 0 : 1).ToList();
            _linkArray = _links.Values.ToArray();
        }
        // Signal outside the lock.
        foreach (PeerLink link in added)
            if (link.Offerer) _ = OfferSafely(link);
    }

    /// <summary>
    /// Runs without being awaited; failures are only logged, and TendLinksAsync restarts a link
    /// that is left stalled.
    /// </summary>
    async Task OfferSafely(PeerLink link)
    {
        try { await link.OfferAsync().ConfigureAwait(false); }
        catch (Exception e) { Log.Warn("Voz: no se pudo ofrecer audio a " + link.Name + ": " + e.Message); }
    }

    /// <summary>
    /// Each PeerLink's outbound channel: signals are dropped once the call has stopped, and hub
    /// errors are logged rather than thrown.
    /// </summary>
    async Task SignalAsync(string to, string kind, object data)
    {
        string from = _peer;
        if (from == null || !Active) return;
        try
        {
            await _hub.PostAsync("social/voice/signal", new { from, to, kind, data }).ConfigureAwait(false);
        }
        catch (HubException ex)
        {
            Log.Warn("Voz: no se pudo enviar la señal «" + kind + "»: " + ex.Message);
        }
    }

    async Task ReceiveAsync(JsonNode signal)
    {
        // Signals are matched to links by the sender's peer id; a malformed signal, or one from a
        // peer with no link, is dropped.
        string sender = Json.Str(signal, "sender");
        string kind = Json.Str(signal, "kind");
        JsonNode data = Json.Get(signal, "data");
        if (sender == null || kind == null || data == null) return;
        PeerLink link;
        lock (_gate) _links.TryGetValue(sender, out link);
        if (link == null) return; // no longer in the lobby

        switch (kind)
        {
            case "offer":
                string sdp = Json.Str(data, "sdp");
                // An offer has to look like SDP, starting with "v=0", or it is ignored.
                if (sdp == null || !sdp.StartsWith("v=0", StringComparison.Ordinal)) return;
                // While our own offer is still unanswered, their offer is ignored so the two can't collide;
                // a failed link takes it.
                if (link.Offerer && !link.HasRemoteDescription && link.State != RTCPeerConnectionState.failed) return;
                await link.OnOfferAsync(sdp).ConfigureAwait(false);
                break;
            case "answer":
                string answer = Json.Str(data, "sdp");
                if (answer != null && answer.StartsWith("v=0", StringComparison.Ordinal)) link.OnAnswer(answer);
                break;
            case "ice":
                // The candidate data goes to the link as raw JSON.
                link.OnIce(data);
                break;
        }
    }

    async Task TendLinksAsync()
    {
        // Only the offering side restarts, so a pair never restarts from both ends; a failed link
        // restarts at once, a disconnected one after 8 s, a new or connecting one after 25 s, and
        // each allows three restarts at most.
        foreach (PeerLink link in _linkArray)
        {
            if (link.Offerer && link.Retries < 3)
            {
                // A dead link, or no answer after a while → try again. Bounded by PeerLink.Retries.
                bool stalled = link.State == RTCPeerConnectionState.failed
                    || (link.State == RTCPeerConnectionState.disconnected && link.MsInState > 8000)
                    || ((link.State is RTCPeerConnectionState.@new or RTCPeerConnectionState.connecting) && link.MsInState > 25000);
                if (stalled) try { await link.RestartAsync().ConfigureAwait(false); }
                             catch (Exception e) { Log.Warn("Voz: no se pudo reintentar con " + link.Name + ": " + e.Message); }
            }
        }
    }

    /// <summary>Restarts every link, for testing.</summary>
    internal async Task DebugRestartLinksAsync()
    {
        // Unlike TendLinksAsync, this ignores role, state and the retry limit.
        foreach (PeerLink link in _linkArray)
        {
            try { await link.RestartAsync().ConfigureAwait(false); }
            catch (Exception e) { Log.Warn("Voz: reinicio de prueba: " + e.Message); }
        }
    }

    public void Dispose()
    {
        // Blocks for at most 2 s; if StopAsync takes longer, the teardown goes on in the
        // background.
        try { StopAsync().Wait(2000); } catch { }
    }
}
