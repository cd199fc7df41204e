/*
 * Builds the Social tab as a bordered side panel. It rebuilds a list of cards from
 * Svc.Social.State and Svc.Voice.Snapshot: sign-in prompt, lobby and call, invites, incoming
 * friend requests, friends grouped by presence, and sent requests. Refresh and RefreshVoice each
 * build a string fingerprint of the fields they show and skip rebuilding when it matches the
 * previous one, so callers can invoke them freely. A chat view shares the same root grid and
 * covers the list while open. OpenChat starts a polling timer that fetches messages newer than the
 * last id shown, and CloseChat stops it and forces a full Refresh.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Dordetix.Social;

namespace Dordetix.App;

/// <summary>La pestaña Social: amigos, presencia, lobbies, chat y la llamada encima del juego.</summary>
internal sealed class SocialPanel : Border
{
    /// <summary>
    /// Casts Application.Current.MainWindow on every access, so it throws InvalidCastException
    /// whenever the main window is not a MainWindow.
    /// </summary>
    private MainWindow Window => (MainWindow)Application.Current.MainWindow;

    /// <summary>
    /// Root grid of the panel; the list sits in it directly, and the chat grid is added later with
    /// a row span of 3 so that, when visible, it covers the whole panel.
    /// </summary>
    private readonly Grid _layout = Ui.GridOf("*", "auto,*,auto");
    private readonly StackPanel _list = new() { Margin = new Thickness(14, 0, 8, 16) };
    private readonly ScrollViewer _listScroll;

    // Ficha de chat que se abre dentro del panel, encima de la lista.
    private readonly Grid _chat = Ui.GridOf("*", "auto,*,auto");
    private readonly StackPanel _messages = new() { Margin = new Thickness(14, 6, 8, 6) };
    private readonly ScrollViewer _messageScroll;
    private readonly TextBox _input = new() { Style = Ui.Style("Input"), Tag = "Escribí un mensaje", MaxLength = 2000 };
    private readonly StackPanel _chatHead = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 10, 8, 8) };
    /// <summary>
    /// Polls LoadChatAsync while a conversation is open; it runs only between OpenChat and
    /// CloseChat, and only while the panel is visible.
    /// </summary>
    private readonly DispatcherTimer _chatTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// Together with _chatLobby this identifies the open conversation: a friend id for a direct
    /// chat, or _chatLobby true for the lobby chat. Null and false together mean no chat is open.
    /// </summary>
    private string? _chatFriend;
    private bool _chatLobby;
    /// <summary>
    /// Re-entry guard for LoadChatAsync, so a timer tick and a send never run two fetches at once.
    /// </summary>
    private bool _loadingChat;
    /// <summary>
    /// Highest message id already rendered; 0 means nothing loaded yet and is sent to the service
    /// as a null "since".
    /// </summary>
    private long _lastMessage;

    /// <summary>
    /// These three voice widgets are created once and moved into each freshly built lobby card;
    /// Refresh detaches them first, because a WPF element can have only one parent.
    /// </summary>
    private readonly WrapPanel _voicePeople = new();
    private readonly TextBlock _voiceStatus = Ui.Text("", 12.5, "TextSoft", null, true);
    private readonly StackPanel _voiceButtons = new() { Orientation = Orientation.Horizontal };

    /// <summary>
    /// Fingerprints of the last rendered state; an empty string never matches a built key, so
    /// setting one to "" forces the next rebuild.
    /// </summary>
    private string _key = "", _voiceKey = "";

    public SocialPanel()
    {
        Background = Ui.Brush("Surface");
        BorderBrush = Ui.Brush("Stroke");
        BorderThickness = new Thickness(1, 0, 0, 0);

        _listScroll = Ui.Scroll(_list, false);
        _layout.Children.Add(Ui.At(_listScroll, 0, 1, 1, 1));

        _messageScroll = Ui.Scroll(_messages, false);
        _chat.Children.Add(Ui.At(_chatHead, 0, 0, 1, 1));
        _chat.Children.Add(Ui.At(_messageScroll, 0, 1, 1, 1));

        // Both the send button and the Return key route through Ui.Run(SendAsync).
        var send = Ui.IconButton("\uE724", "Enviar", () => _ = Ui.Run(SendAsync), 38, "Btn.Primary");
        var compose = Ui.GridOf("*,auto", "");
        compose.Margin = new Thickness(12, 6, 12, 14);
        compose.Children.Add(Ui.At(_input, 0, 0, 1, 1));
        compose.Children.Add(Ui.At(Ui.M(send, 8, 0, 0, 0), 1, 0, 1, 1));
        _input.KeyDown += (_, e) =>
        {
            // Marking Return handled stops the key from reaching the TextBox's own handling after
            // the send starts.
            if (e.Key == Key.Return) { e.Handled = true; _ = Ui.Run(SendAsync); }
        };
        _chat.Children.Add(Ui.At(compose, 0, 2, 1, 1));
        _chat.Visibility = Visibility.Collapsed;
        // Spanning all three rows lets the chat overlay the list area instead of sitting beside
        // it.
        Grid.SetRowSpan(_chat, 3);
        _layout.Children.Add(_chat);

        Child = _layout;

        // The tick discards the Task through Ui.Run, so a slow fetch is not awaited; overlap is
        // instead prevented by _loadingChat.
        _chatTimer.Tick += (_, _) => _ = Ui.Run(LoadChatAsync);
        IsVisibleChanged += (_, _) =>
        {
            // Hiding the panel pauses polling; showing it resumes polling only if a direct or
            // lobby chat is still open.
            if (!IsVisible)
            {
                _chatTimer.Stop();
            }
            else if (_chatFriend is not null || _chatLobby)
            {
                _chatTimer.Start();
            }
        };
    }

    /// <summary>
    /// Wraps any content in the rounded, padded card used for every block of the list; the brush
    /// name defaults to the raised surface.
    /// </summary>
    private Border Card(UIElement child, string brush = "SurfaceHi") => new()
    {
        Background = Ui.Brush(brush),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(14, 12, 14, 14),
        Margin = new Thickness(0, 0, 0, 10),
        Child = child
    };

    /// <summary>
    /// Mutates and returns the same button so it can be used inline inside Ui.Row calls.
    /// </summary>
    private static Button Small(Button b)
    {
        b.Height = 32;
        b.FontSize = 12.5;
        b.Padding = new Thickness(12, 0, 12, 0);
        return b;
    }

    public void Refresh()
    {
        // The key concatenates every displayed value, for example "TrueFalseTrueFalseFalseFalse|"
        // for signed in, not pending, service available and no active voice, then the lobby
        // fields, invite ids, requests and friends. With no lobby, the member join falls back to
        // an empty collection and yields "".
        var st = Svc.Social.State;
        var voice = Svc.Voice.Snapshot();
        var key = new StringBuilder()
            .Append(Svc.Account.SignedIn).Append(Svc.LoginPending).Append(Svc.Social.Available).Append(voice.Active).Append(voice.Muted).Append(voice.Deafened).Append('|')
            .Append(st.Lobby?.Id).Append(st.Lobby?.Name).Append(st.Lobby?.Game).Append(string.Join(",", st.Lobby?.Members.Select(m => m.Id) ?? [])).Append(string.Join(",", st.Lobby?.InVoice ?? [])).Append('|');
        foreach (var i in st.Invites)
        {
            key.Append(i.LobbyId);
        }
        foreach (var r in st.Requests)
        {
            key.Append(r.Id).Append(r.Direction);
        }
        foreach (var f in st.Friends)
        {
            key.Append(f.Id).Append(f.Online).Append(f.Game).Append(f.Unread).Append(f.Name);
        }
        // Unchanged state leaves the existing UI untouched, which keeps scroll position and avoids
        // recreating buttons on every call.
        if (key.ToString() == _key)
        {
            return;
        }
        _key = key.ToString();
        // Clearing the voice key makes the RefreshVoice call below rebuild the voice widgets
        // inside the new card.
        _voiceKey = "";

        _list.Children.Clear();
        // Detaches the reused voice widgets from the previous lobby card before that card is
        // discarded, so they can be added to a new parent.
        foreach (var widget in new FrameworkElement[] { _voicePeople, _voiceStatus, _voiceButtons })
        {
            (widget.Parent as Panel)?.Children.Remove(widget);
        }

        var head = Ui.GridOf("*,auto", "");
        head.Margin = new Thickness(4, 12, 0, 12);
        // Subtitle is "1 en línea" for exactly one online friend, the count otherwise, or "Sin
        // conectar" when signed out.
        head.Children.Add(Ui.At(Ui.Col(
            Ui.Text("Amigos", 21, "Text", FontWeights.Black),
            Ui.Text(Svc.Account.SignedIn
                ? st.OnlineCount == 1 ? "1 en línea" : $"{st.OnlineCount} en línea"
                : "Sin conectar", 12.5, "TextSoft")), 0, 0, 1, 1));
        if (Svc.Account.SignedIn)
        {
            head.Children.Add(Ui.At(Ui.IconButton("\uE8FA", "Agregar un amigo", AddFriendDialog, 36, "Btn.Quiet"), 1, 0, 1, 1));
        }
        _list.Children.Add(head);

        // Signed-out state shows only the header and a login card, then returns before any lobby
        // or friend content is built.
        if (!Svc.Account.SignedIn)
        {
            var login = Ui.Button(
                Svc.LoginPending ? "Esperando al navegador…" : "Entrar con Dordetix ID",
                "Btn.Primary", () => _ = Ui.Run(Svc.LoginAsync));
            // The login button is disabled while a browser sign-in is pending, so a second login
            // cannot start.
            login.IsEnabled = !Svc.LoginPending;
            _list.Children.Add(Card(Ui.Col(
                Ui.Text("Jugá acompañado", 16, "Text", FontWeights.Bold),
                Ui.M(Ui.Text(Svc.LoginPending
                        ? "Se abrió tu navegador. Confirmá la conexión ahí y volvé: esto se actualiza solo."
                        : "Entrá con tu Dordetix ID para ver quién está conectado, chatear y armar llamadas de hasta 8 que siguen encima del juego.",
                    13, "TextSoft", null, true), 0, 6, 0, 14),
                login), "SurfaceHi"));
            return;
        }

        // Lobby / llamada
        var lobby = st.Lobby;
        // Without a lobby, the card offers to create one; otherwise it hosts the call widgets and
        // the lobby actions.
        if (lobby is null)
        {
            _list.Children.Add(Card(Ui.Col(
                Ui.Text("Llamadas de hasta 8", 16, "Text", FontWeights.Bold),
                Ui.M(Ui.Text("Armá un lobby, invitá a tus amigos y hablen mientras juegan. La llamada sigue encima del juego.",
                    13, "TextSoft", null, true), 0, 6, 0, 14),
                Ui.Button("Armar un lobby", "Btn.Primary", CreateLobbyDialog, "\uE717")), "SurfaceHi"));
        }
        else
        {
            var lobbyHead = Ui.GridOf("*,auto", "");
            lobbyHead.Children.Add(Ui.At(Ui.Col(
                Ui.Text(lobby.Name, 16, "Text", FontWeights.Bold),
                Ui.Text(Ui.GameName(lobby.Game).Length > 0 ? $"Para jugar {Ui.GameName(lobby.Game)}" : $"{lobby.Members.Count} de 8 en el lobby",
                    12.5, "TextSoft")), 0, 0, 1, 1));
            lobbyHead.Children.Add(Ui.At(Ui.IconButton("\uE8BD", "Chat del lobby",
                () => OpenChat(null, true), 34, "Btn.Quiet"), 1, 0, 1, 1));

            var lobbyButtons = Ui.Row(
                Small(Ui.Button("Invitar", "Btn.Ghost", InviteDialog, "\uE8FA")),
                Ui.M(Small(Ui.Button("Salir del lobby", "Btn.Quiet", () => _ = Ui.Run(async () =>
                {
                    // Leaving stops an active call first, then leaves the lobby by the id captured
                    // when this card was built.
                    if (Svc.Voice.Active)
                    {
                        await Svc.Voice.StopAsync(null);
                    }
                    await Svc.Social.LeaveLobbyAsync(lobby.Id);
                }))), 6, 0, 0, 0));
            _list.Children.Add(Card(Ui.Col(lobbyHead, Ui.M(_voicePeople, 0, 12, 0, 4),
                Ui.M(_voiceStatus, 0, 0, 0, 10), _voiceButtons, Ui.M(lobbyButtons, 0, 10, 0, 0)), "SurfaceHi"));
            // Fills the voice widgets just placed in the card; it returns early while the chat
            // view is visible.
            RefreshVoice();
        }

        // Invitaciones y solicitudes
        foreach (var invite in st.Invites)
        {
            _list.Children.Add(Card(Ui.Col(
                Ui.Text($"{invite.From.Name} te invitó a {invite.Name}", 14, "Text", FontWeights.SemiBold, true),
                Ui.M(Ui.Row(
                    Small(Ui.Button("Entrar al lobby", "Btn.Primary", () => _ = Ui.Run(async () =>
                    {
                        // Accepting while already in a lobby stops any active call and leaves that
                        // lobby before answering the invite, so the user ends up in only the new
                        // one.
                        if (st.Lobby is not null)
                        {
                            if (Svc.Voice.Active)
                            {
                                await Svc.Voice.StopAsync(null);
                            }
                            await Svc.Social.LeaveLobbyAsync(st.Lobby.Id);
                        }
                        await Svc.Social.RespondInviteAsync(invite.LobbyId, true);
                    }))),
                    Ui.M(Small(Ui.Button("Ahora no", "Btn.Quiet", () => _ = Ui.Run(() => Svc.Social.RespondInviteAsync(invite.LobbyId, false)))), 6, 0, 0, 0)), 0, 10, 0, 0)), "SurfaceHi"));
        }
        // Only incoming requests get Accept/Reject cards; outgoing ones are summarised as a single
        // text line at the end.
        foreach (var request in st.Requests.Where(r => r.Direction == "incoming"))
        {
            _list.Children.Add(Card(Ui.Col(
                Ui.Row(Ui.Avatar(request.Name, 34), Ui.M(Ui.Text($"{request.Name} quiere ser tu amigo", 14, "Text", FontWeights.SemiBold, true), 10, 0, 0, 0)),
                Ui.M(Ui.Row(
                    Small(Ui.Button("Aceptar", "Btn.Primary", () => _ = Ui.Run(() => Svc.Social.RespondFriendAsync(request.Id, true)))),
                    Ui.M(Small(Ui.Button("Rechazar", "Btn.Quiet", () => _ = Ui.Run(() => Svc.Social.RespondFriendAsync(request.Id, false)))), 6, 0, 0, 0)), 0, 10, 0, 0)), "SurfaceHi"));
        }

        // Amigos
        var online = st.Friends.Where(f => f.Online).ToList();
        var offline = st.Friends.Where(f => !f.Online).ToList();
        // The empty-friends hint appears only when the social service reports itself available.
        if (st.Friends.Count == 0 && Svc.Social.Available)
        {
            _list.Children.Add(Ui.M(Ui.Text("Todavía no tenés amigos agregados. Pediles su código (CG-000000) o buscalos por nombre con el botón de arriba.",
                13, "TextSoft", null, true), 4, 8, 8, 0));
        }
        if (online.Count > 0)
        {
            _list.Children.Add(Ui.M(Ui.Text("En línea", 12.5, "TextFaint", FontWeights.SemiBold), 6, 10, 0, 4));
        }
        // Online friends are listed before offline ones, and each group keeps the order of
        // State.Friends.
        foreach (var f in online)
        {
            _list.Children.Add(FriendRow(f, lobby));
        }
        if (offline.Count > 0)
        {
            _list.Children.Add(Ui.M(Ui.Text("Desconectados", 12.5, "TextFaint", FontWeights.SemiBold), 6, 14, 0, 4));
        }
        foreach (var f in offline)
        {
            _list.Children.Add(FriendRow(f, lobby));
        }

        // Sent requests are joined by name, for example two requests give "Solicitudes enviadas:
        // A, B".
        var sent = st.Requests.Where(r => r.Direction == "outgoing").ToList();
        if (sent.Count > 0)
        {
            _list.Children.Add(Ui.M(Ui.Text("Solicitudes enviadas: " + string.Join(", ", sent.Select(s => s.Name)), 12.5, "TextFaint", null, true), 6, 16, 8, 0));
        }
    }

    /// <summary>
    /// Builds one clickable friend row: avatar, name and status, plus an unread badge in the third
    /// column when Unread is above 0. Left click opens the direct chat and right click opens the
    /// context menu. The status reads "Jugando &lt;game&gt;" when online with a known game name,
    /// "En línea" otherwise, and "Desconectado" when offline.
    /// </summary>
    private FrameworkElement FriendRow(Friend friend, Lobby? lobby)
    {
        var status = friend.Online
            ? (Ui.GameName(friend.Game).Length > 0 ? $"Jugando {Ui.GameName(friend.Game)}" : "En línea")
            : "Desconectado";
        var row = Ui.GridOf("auto,*,auto", "");
        row.Children.Add(Ui.At(Ui.Avatar(friend.Name, 38, friend.Online), 0, 0, 1, 1));
        row.Children.Add(Ui.At(Ui.M(Ui.Col(
            Ui.Text(friend.Name, 14, friend.Online ? "Text" : "TextSoft", FontWeights.SemiBold),
            Ui.Text(status, 12, friend.Online && friend.Game is not null ? "Gold" : "TextFaint")), 11, 0, 6, 0), 1, 0, 1, 1));
        if (friend.Unread > 0)
        {
            row.Children.Add(Ui.At(new Border
            {
                Background = Ui.Brush("Gold"), CornerRadius = new CornerRadius(10), MinWidth = 20, Height = 20,
                Padding = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = friend.Unread.ToString(), FontSize = 11.5, FontWeight = FontWeights.Bold,
                    Foreground = Ui.Brush("GoldInk"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }, 2, 0, 1, 1));
        }

        var button = new Button
        {
            Style = Ui.Style("Btn.Row"),
            Content = row,
            ToolTip = $"Chatear con {friend.Name}"
        };
        // The accessible name combines name, status and unread count, for example "name, En línea,
        // 3 sin leer", because the visual row alone carries no text for screen readers.
        AutomationProperties.SetName(button, $"{friend.Name}, {status}{(friend.Unread > 0 ? $", {friend.Unread} sin leer" : "")}");
        button.Click += (_, _) => OpenChat(friend.Id, false);
        button.MouseRightButtonUp += (_, _) => FriendMenu(button, friend, lobby);
        return button;
    }

    /// <summary>
    /// Builds the right-click menu as a flyout anchored below the friend row.
    /// </summary>
    private void FriendMenu(Button anchor, Friend friend, Lobby? lobby)
    {
        var panel = new StackPanel { MinWidth = 220 };
        // Declared before Item so each item's click closure can close the flyout; it is assigned
        // at the end, before any item can be clicked.
        Popup? popup = null;
        void Item(string text, string icon, Action act)
        {
            var b = Ui.Button(text, "Btn.Row", () => { popup!.IsOpen = false; act(); }, icon);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            panel.Children.Add(b);
        }

        Item("Chatear", "\uE8BD", () => OpenChat(friend.Id, false));
        // Invite is offered only when the user is in a lobby and the friend is not among its
        // members.
        if (lobby is not null && lobby.Members.All(m => m.Id != friend.Id))
        {
            Item("Invitar al lobby", "\uE8FA", () => _ = Ui.Run(async () =>
            {
                await Svc.Social.InviteAsync(lobby.Id, friend.Id);
                Svc.Toast($"Invitaste a {friend.Name}.", false);
            }));
        }
        // Removing and blocking both go through the main window's confirmation dialog before
        // calling the service.
        Item("Quitar de amigos", "\uE74D", () => Window.Confirm(
            $"¿Quitar a {friend.Name}?", "Deja de figurar entre tus amigos. Podés volver a agregarlo cuando quieras.",
            "Quitar", () => _ = Ui.Run(() => Svc.Social.RemoveFriendAsync(friend.Id))));
        Item("Bloquear", "\uE8F8", () => Window.Confirm(
            $"¿Bloquear a {friend.Name}?", "No va a poder escribirte, invitarte ni encontrarte.",
            "Bloquear", () => _ = Ui.Run(() => Svc.Social.BlockAsync(friend.Id, true))));

        popup = Ui.Flyout(anchor, panel, PlacementMode.Bottom);
    }

    /// <summary>
    /// Rebuilds the avatars, status line and buttons of the call section inside the lobby card.
    /// </summary>
    public void RefreshVoice()
    {
        var lobby = Svc.Social.State.Lobby;
        // Returns with no lobby, or while the chat covers the list; CloseChat's forced Refresh
        // redraws the section afterwards.
        if (lobby is null || _chat.Visibility == Visibility.Visible)
        {
            return;
        }
        var v = Svc.Voice.Snapshot();
        // While a call is active the key tracks each peer's speaking, mute and connection flags,
        // so every speaking change causes a redraw. Otherwise it tracks the member ids and who is
        // in the call.
        var key = new StringBuilder().Append(v.Active).Append(v.Muted).Append(v.Deafened).Append(v.Message).Append(v.Problem);
        if (v.Active)
        {
            foreach (var p in v.Peers)
            {
                key.Append(p.PeerId).Append(p.Speaking).Append(p.Muted).Append(p.Connected);
            }
        }
        else
        {
            key.Append(string.Join(",", lobby.Members.Select(m => m.Id))).Append(string.Join(",", lobby.InVoice));
        }
        if (key.ToString() == _voiceKey)
        {
            return;
        }
        _voiceKey = key.ToString();

        _voicePeople.Children.Clear();
        if (v.Active)
        {
            foreach (var p in v.Peers)
            {
                // The own peer is labelled "Vos" but its avatar uses the account name. Remote
                // peers get a tooltip noting "conectando" before "micrófono apagado".
                _voicePeople.Children.Add(Person(p.IsSelf ? "Vos" : p.Name, p.Speaking, p.Muted, !p.Connected,
                    p.IsSelf ? "Vos" + (p.Muted ? ", con el micrófono apagado" : "") : p.Name + (!p.Connected ? ", conectando" : p.Muted ? ", con el micrófono apagado" : ""),
                    p.IsSelf ? Svc.Account.User?.Name : null));
            }
            // Lobby members whose id matches no peer's UserId are shown dimmed as present in the
            // lobby but outside the call.
            foreach (var f in lobby.Members.Where(m => v.Peers.All(p => p.UserId != m.Id)))
            {
                _voicePeople.Children.Add(Person(f.Name, false, false, true, $"{f.Name} está en el lobby, fuera de la llamada"));
            }
        }
        else
        {
            foreach (var m in lobby.Members)
            {
                // Outside a call, each member is dimmed unless listed in InVoice. The current user
                // is recognised by comparing with State.Me.Id.
                _voicePeople.Children.Add(Person(m.Id == Svc.Social.State.Me.Id ? "Vos" : m.Name, false, false,
                    !lobby.InVoice.Contains(m.Id), m.Name + (lobby.InVoice.Contains(m.Id) ? " está en la llamada" : " está en el lobby"), m.Name));
            }
        }

        // A voice Problem always takes precedence. Otherwise an inactive call shows a count, for
        // example InVoice with 2 ids gives "Hay 2 personas en la llamada.", and an active call
        // shows the voice service message.
        _voiceStatus.Text = v.Problem ?? (!v.Active
            ? lobby.InVoice.Count == 0 ? "Nadie en la llamada todavía." : lobby.InVoice.Count == 1 ? "Hay 1 persona en la llamada." : $"Hay {lobby.InVoice.Count} personas en la llamada."
            : v.Message);
        _voiceStatus.Foreground = Ui.Brush(v.Problem is not null ? "Danger" : "TextSoft");

        _voiceButtons.Children.Clear();
        if (v.Active)
        {
            _voiceButtons.Children.Add(Ui.IconButton(v.Muted ? "\uEC54" : "\uE720",
                v.Muted ? "Activar el micrófono" : "Silenciar el micrófono",
                () => Svc.Voice.SetMuted(!Svc.Voice.Muted), 40, v.Muted ? "Btn.Danger" : "Btn.Ghost"));
            _voiceButtons.Children.Add(Ui.M(Ui.IconButton(v.Deafened ? "\uE74F" : "\uE767",
                v.Deafened ? "Volver a escuchar" : "Dejar de escuchar",
                () => Svc.Voice.SetDeafened(!Svc.Voice.Deafened), 40, v.Deafened ? "Btn.Danger" : "Btn.Ghost"), 6, 0, 0, 0));
            _voiceButtons.Children.Add(Ui.M(Small(Ui.Button("Salir de la llamada", "Btn.Danger", () => _ = Ui.Run(() => Svc.Voice.StopAsync(null)), "\uE778")), 6, 0, 0, 0));
            ((Button)_voiceButtons.Children[2]).Height = 40;
        }
        else
        {
            var join = Ui.Button("Entrar a la llamada", "Btn.Primary", () => _ = Ui.Run(Svc.JoinCallAsync), "\uE717");
            join.Height = 40;
            _voiceButtons.Children.Add(join);
        }
    }

    /// <summary>Avatar con el nombre debajo.</summary>
    internal static FrameworkElement Person(string name, bool speaking, bool micOff, bool dim, string tip, string? avatarName = null)
    {
        var label = Ui.Text(name, 11.5, speaking ? "Text" : "TextSoft", speaking ? FontWeights.SemiBold : FontWeights.Normal);
        label.MaxWidth = 62;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        var person = Ui.Col(Ui.Avatar(avatarName ?? name, 44, null, speaking, micOff), Ui.M(label, 0, 5, 0, 0));
        person.Width = 66;
        person.Margin = new Thickness(0, 4, 4, 6);
        person.Opacity = dim ? 0.5 : 1;
        person.ToolTip = tip;
        return person;
    }

    // ---------- Chat

    internal void OpenChat(string? friendId, bool lobby)
    {
        _chatFriend = friendId;
        _chatLobby = lobby;
        _lastMessage = 0;
        _messages.Children.Clear();
        _chatHead.Children.Clear();
        _chatHead.Children.Add(Ui.IconButton("\uE72B", "Volver a amigos", CloseChat, 36, "Btn.Quiet"));
        if (lobby)
        {
            var l = Svc.Social.State.Lobby;
            _chatHead.Children.Add(Ui.M(Ui.Col(
                Ui.Text(l?.Name ?? "Lobby", 15, "Text", FontWeights.Bold),
                Ui.Text("Chat del lobby", 12, "TextSoft")), 8, 0, 0, 0));
        }
        else
        {
            var friend = Svc.Social.State.Friends.FirstOrDefault(f => f.Id == friendId);
            // If the friend is no longer in State.Friends, this returns before the list is hidden
            // or the timer starts, so the chat view never appears.
            if (friend is null)
            {
                return;
            }
            _chatHead.Children.Add(Ui.M(Ui.Avatar(friend.Name, 34, friend.Online), 6, 0, 0, 0));
            _chatHead.Children.Add(Ui.M(Ui.Col(
                Ui.Text(friend.Name, 15, "Text", FontWeights.Bold),
                Ui.Text(friend.Online ? "En línea" : "Desconectado: lo va a leer cuando vuelva", 12, "TextSoft")), 10, 0, 0, 0));
        }
        _listScroll.Visibility = Visibility.Collapsed;
        _chat.Visibility = Visibility.Visible;
        // The timer handles later polls, while the immediate load fills the view without waiting
        // 2.5 seconds.
        _chatTimer.Start();
        _ = Ui.Run(LoadChatAsync);
        _input.Focus();
    }

    private void CloseChat()
    {
        _chatTimer.Stop();
        _chatFriend = null;
        _chatLobby = false;
        _chat.Visibility = Visibility.Collapsed;
        _listScroll.Visibility = Visibility.Visible;
        // Clearing the key forces Refresh to rebuild even if the social state is unchanged. This
        // also redraws the call section that RefreshVoice skipped while the chat was open.
        _key = "";
        Refresh();
    }

    /// <summary>
    /// Fetches messages newer than _lastMessage for the open conversation and appends them as
    /// bubbles.
    /// </summary>
    private async Task LoadChatAsync()
    {
        if (_loadingChat || (_chatFriend is null && !_chatLobby))
        {
            return;
        }
        _loadingChat = true;
        try
        {
            // The conversation is captured before the await; if OpenChat or CloseChat switches it
            // meanwhile, the result is dropped at the check below instead of landing in the wrong
            // chat.
            var friend = _chatFriend;
            var lobby = _chatLobby;
            var lobbyId = Svc.Social.State.Lobby?.Id;
            // A lobby chat whose lobby has disappeared closes itself and returns the panel to the
            // list.
            if (lobby && lobbyId is null)
            {
                CloseChat();
                return;
            }
            var since = _lastMessage > 0 ? (long?)_lastMessage : null;
            var messages = lobby
                ? await Svc.Social.LobbyMessagesAsync(lobbyId!, since)
                : await Svc.Social.MessagesAsync(friend!, since);
            if (friend != _chatFriend || lobby != _chatLobby)
            {
                return;
            }
            // The placeholder is added only when nothing was ever loaded and the fetch is empty,
            // so repeated empty polls do not stack it.
            if (_lastMessage == 0 && messages.Count == 0 && _messages.Children.Count == 0)
            {
                _messages.Children.Add(Ui.M(Ui.Text(lobby
                    ? "Todavía nadie escribió en este lobby."
                    : "Todavía no se escribieron. Mandale el primer mensaje.", 13, "TextFaint", null, true), 4, 12, 4, 0));
            }
            // Where is evaluated lazily against the updated _lastMessage. With last 40 and
            // incoming 39, 41, 42, only 41 and 42 are added and the last id becomes 42. An
            // out-of-order 42 then 41 adds only 42.
            foreach (var m in messages.Where(m => m.Id > _lastMessage))
            {
                // When the first real message arrives, the placeholder is the sole TextBlock child
                // and is removed.
                if (_lastMessage == 0 && _messages.Children.Count == 1 && _messages.Children[0] is TextBlock)
                {
                    _messages.Children.Clear();
                }
                AddBubble(m, lobby);
                _lastMessage = Math.Max(_lastMessage, m.Id);
            }
            if (messages.Count > 0)
            {
                _messageScroll.ScrollToEnd();
                // Only direct chats are marked read, up to the highest id now shown; lobby chats
                // have no read marker here.
                if (!lobby)
                {
                    await Svc.Social.MarkReadAsync(friend!, _lastMessage);
                }
            }
        }
        finally
        {
            // Released in finally so a failed fetch does not block all later polls.
            _loadingChat = false;
        }
    }

    /// <summary>
    /// Own messages, matched by Sender against State.Me.Id, are gold and right-aligned with a tight
    /// bottom-right corner. Others are left-aligned with a tight bottom-left corner and, in
    /// lobbies, a sender name line.
    /// </summary>
    private void AddBubble(ChatMessage m, bool lobby)
    {
        var mine = m.Sender == Svc.Social.State.Me.Id;
        var text = new TextBlock
        {
            Text = m.Body, FontFamily = Ui.Font, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
            Foreground = mine ? Ui.Brush("GoldInk") : Ui.Brush("Text")
        };
        var content = new StackPanel();
        if (lobby && !mine)
        {
            content.Children.Add(Ui.M(Ui.Text(m.SenderName, 11.5, "Gold", FontWeights.SemiBold), 0, 0, 0, 2));
        }
        content.Children.Add(text);
        _messages.Children.Add(new Border
        {
            Background = mine ? Ui.Brush("Gold") : Ui.Brush("SurfaceHi"),
            CornerRadius = new CornerRadius(13, 13, mine ? 3 : 13, mine ? 13 : 3),
            Padding = new Thickness(12, 8, 12, 9), MaxWidth = 232,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 6, 3), Child = content, ToolTip = m.When.ToString("dd/MM HH:mm")
        });
    }

    /// <summary>
    /// Sends the trimmed input to the friend or lobby, then refreshes the conversation.
    /// </summary>
    private async Task SendAsync()
    {
        var body = _input.Text.Trim();
        if (body.Length == 0)
        {
            return;
        }
        // The box is cleared before the await so a second Return cannot send the same text again.
        _input.Text = "";
        try
        {
            if (_chatLobby)
            {
                var lobbyId = Svc.Social.State.Lobby?.Id;
                if (lobbyId is not null)
                {
                    await Svc.Social.SendLobbyAsync(lobbyId, body);
                }
                else
                {
                    // Leaving the lobby mid-chat becomes an exception so it follows the same
                    // restore-and-rethrow path as a service failure.
                    throw new InvalidOperationException("Ya no estás en el lobby.");
                }
            }
            else if (_chatFriend is not null)
            {
                await Svc.Social.SendAsync(_chatFriend, body);
            }
        }
        catch
        {
            // The typed text is restored and the exception rethrown, so the message is not lost
            // and the failure reaches Ui.Run.
            _input.Text = body;
            throw;
        }
        // If a poll is already running, this call returns at once and the new message shows up on
        // the next tick.
        await LoadChatAsync();
    }

    // ---------- Diálogos

    private void AddFriendDialog()
    {
        var query = new TextBox { Style = Ui.Style("Input"), Tag = "Nombre o código (CG-000123)", MaxLength = 40 };
        var results = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Each search clears the results. It requires at least 3 characters after trimming and
        // lists at most 8 players.
        void Search()
        {
            _ = Ui.Run(async () =>
            {
                var q = query.Text.Trim();
                results.Children.Clear();
                if (q.Length < 3)
                {
                    results.Children.Add(Ui.Text("Escribí al menos 3 letras.", 13, "TextSoft"));
                    return;
                }
                var found = await Svc.Social.SearchAsync(q);
                if (found.Count == 0)
                {
                    results.Children.Add(Ui.Text("No encontramos a nadie con ese nombre o código.", 13, "TextSoft", null, true));
                }
                foreach (var player in found.Take(8))
                {
                    // A player counts as known when they are already a friend or appear in any
                    // request, incoming or outgoing, and their button is disabled.
                    var known = Svc.Social.State.Friends.Any(f => f.Id == player.Id) || Svc.Social.State.Requests.Any(r => r.Id == player.Id);
                    var add = Small(Ui.Button(known ? "Ya está" : "Agregar", known ? "Btn.Quiet" : "Btn.Primary", null));
                    add.IsEnabled = !known;
                    // The button disables itself before the request so repeated clicks send only
                    // one.
                    add.Click += (_, _) => _ = Ui.Run(async () => { add.IsEnabled = false; await Svc.Social.RequestFriendAsync(player.Id); add.Content = "Solicitud enviada"; });
                    var row = Ui.GridOf("auto,*,auto", "");
                    row.Margin = new Thickness(0, 5, 0, 5);
                    row.Children.Add(Ui.At(Ui.Avatar(player.Name, 36), 0, 0, 1, 1));
                    row.Children.Add(Ui.At(Ui.M(Ui.Col(Ui.Text(player.Name, 14, "Text", FontWeights.SemiBold), Ui.Text(player.Code, 12, "TextFaint")), 10, 0, 0, 0), 1, 0, 1, 1));
                    row.Children.Add(Ui.At(add, 2, 0, 1, 1));
                    results.Children.Add(row);
                }
            });
        }
        // Search runs from Return in the query box or from the Buscar button.
        query.KeyDown += (_, e) => { if (e.Key == Key.Return) { Search(); } };
        var bar = Ui.GridOf("*,auto", "");
        bar.Children.Add(Ui.At(query, 0, 0, 1, 1));
        bar.Children.Add(Ui.At(Ui.M(Ui.Button("Buscar", "Btn.Primary", Search), 8, 0, 0, 0), 1, 0, 1, 1));
        Window.ShowModal("Agregar un amigo", Ui.Col(bar, results), 440);
        query.Focus();
    }

    private void CreateLobbyDialog()
    {
        var me = Svc.Account.User;
        // The default name uses the account's display name, or "jugador" when there is no user.
        var name = new TextBox { Style = Ui.Style("Input"), Text = $"Lobby de {me?.Name ?? "jugador"}", MaxLength = 40 };
        var picked = new System.Collections.Generic.HashSet<string>();
        var chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Offers at most 20 friends, online first, because ordering a bool descending puts true
        // before false.
        foreach (var friend in Svc.Social.State.Friends.OrderByDescending(f => f.Online).Take(20))
        {
            var toggle = new ToggleButton
            {
                Style = Ui.Style("Btn.Ghost"), Height = 34, Margin = new Thickness(0, 0, 8, 8),
                Content = friend.Name + (friend.Online ? "" : " (desconectado)")
            };
            toggle.Click += (_, _) =>
            {
                // Selection is capped at 7 invitees, so a lobby of 8 includes the creator. An
                // eighth click is reverted to unchecked with the default colours.
                if (toggle.IsChecked == true && picked.Count < 7)
                {
                    picked.Add(friend.Id);
                    toggle.Background = Ui.Brush("Gold");
                    toggle.Foreground = Ui.Brush("GoldInk");
                }
                else
                {
                    toggle.IsChecked = false;
                    picked.Remove(friend.Id);
                    toggle.ClearValue(Control.BackgroundProperty);
                    toggle.ClearValue(Control.ForegroundProperty);
                }
            };
            chips.Children.Add(toggle);
        }
        // The selected game is read when the dialog opens, not when the lobby is created.
        var selectedGame = Svc.Selected?.Game.Id;
        var create = Ui.Button("Crear lobby", "Btn.Primary", () => _ = Ui.Run(async () =>
        {
            // The name must have at least 3 characters after trimming. On failure a toast appears
            // and the dialog stays open.
            if (name.Text.Trim().Length < 3)
            {
                Svc.Toast("Ponele un nombre de al menos 3 letras.", true);
                return;
            }
            await Svc.Social.CreateLobbyAsync(name.Text.Trim(), selectedGame, picked);
            Window.CloseModal();
            Svc.Toast(picked.Count > 0 ? "Lobby creado. Tus amigos ya recibieron la invitación." : "Lobby creado. Invitá a tus amigos cuando quieras.", false);
        }));
        Window.ShowModal("Armar un lobby", Ui.Col(
            Ui.M(Ui.Text("Nombre", 13, "TextSoft"), 0, 0, 0, 6), name,
            Ui.M(Ui.Text(chips.Children.Count > 0 ? "Invitar ahora (hasta 7)" : "Cuando tengas amigos agregados vas a poder invitarlos desde acá.", 13, "TextSoft", null, true), 0, 16, 0, 0),
            chips, Ui.M(create, 0, 14, 0, 0)), 480);
    }

    /// <summary>
    /// Lists friends who are not yet lobby members, each with a one-shot invite button, in a
    /// scrollable modal capped at 380 pixels high.
    /// </summary>
    private void InviteDialog()
    {
        var lobby = Svc.Social.State.Lobby;
        if (lobby is null)
        {
            // Without a current lobby there is nothing to invite to, so no dialog opens.
            return;
        }
        var box = new StackPanel();
        var candidates = Svc.Social.State.Friends.Where(f => lobby.Members.All(m => m.Id != f.Id)).ToList();
        if (candidates.Count == 0)
        {
            box.Children.Add(Ui.Text("Todos tus amigos ya están en el lobby.", 13, "TextSoft"));
        }
        foreach (var friend in candidates)
        {
            var invite = Small(Ui.Button("Invitar", "Btn.Primary", null));
            // The button disables itself before the call, then shows "Invitado" once the invite
            // succeeds.
            invite.Click += (_, _) => _ = Ui.Run(async () => { invite.IsEnabled = false; await Svc.Social.InviteAsync(lobby.Id, friend.Id); invite.Content = "Invitado"; });
            var row = Ui.GridOf("auto,*,auto", "");
            row.Margin = new Thickness(0, 5, 0, 5);
            row.Children.Add(Ui.At(Ui.Avatar(friend.Name, 36, friend.Online), 0, 0, 1, 1));
            row.Children.Add(Ui.At(Ui.M(Ui.Text(friend.Name, 14, "Text", FontWeights.SemiBold), 10, 0, 0, 0), 1, 0, 1, 1));
            row.Children.Add(Ui.At(invite, 2, 0, 1, 1));
            box.Children.Add(row);
        }
        Window.ShowModal($"Invitar a {lobby.Name}", new ScrollViewer { Content = box, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 440);
    }
}
