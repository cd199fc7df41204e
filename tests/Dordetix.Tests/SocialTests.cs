/*
 * Tests the social service against a running hub through HubFixture: two signed-in users find each
 * other by code, become friends, unfriend and block, then chat directly and in a lobby. Each
 * service sees the other user's changes only after RefreshAsync, so the tests refresh between one
 * user's action and the other user's checks. The "hub" collection keeps these tests from running
 * in parallel with the other tests in that collection.
 */
using Dordetix.Social;
using Xunit;

namespace Dordetix.Tests;

[Collection("hub")]
public sealed class SocialTests
{
    /// <summary>
    /// Returns null when the id is not in the friend list.
    /// </summary>
    static Friend? Find(SocialService s, string id) => s.State.Friends.FirstOrDefault(f => f.Id == id);

    [Fact]
    public async Task FriendsSearchRequestAcceptRemoveAndBlock()
    {
        var (hubA, ana) = await HubFixture.SignInAsync("Ana");
        var (hubB, beto) = await HubFixture.SignInAsync("Beto");
        var a = new SocialService(hubA);
        var b = new SocialService(hubB);
        // Refreshing before subscribing leaves the notices list with only what later refreshes
        // report.
        await b.RefreshAsync();
        var notices = new List<SocialNotice>();
        b.Notice += notices.Add;

        // Searching by Beto's code must return exactly one user.
        var found = Assert.Single(await a.SearchAsync(beto.User!.Code));
        await a.RequestFriendAsync(found.Id);
        Assert.Equal("outgoing", Assert.Single(a.State.Requests).Direction);
        await b.RefreshAsync();
        // On refresh, the request reaches Beto as a "solicitud" notice naming Ana.
        Assert.Equal(ana.User!.Id, Assert.Single(notices, n => n.Kind == "solicitud").FriendId);
        Assert.Equal(1, b.State.Pending);

        await b.RespondFriendAsync(ana.User.Id, accept: true);
        await a.RefreshAsync();
        Assert.True(Find(a, beto.User.Id)?.Online);
        Assert.NotNull(Find(b, ana.User.Id));

        await a.RemoveFriendAsync(beto.User.Id);
        Assert.Null(Find(a, beto.User.Id));

        await a.BlockAsync(beto.User.Id, blocked: true);
        Assert.Equal(beto.User.Id, Assert.Single(a.State.Blocked).Id);
        // Once Ana blocks Beto, his search for her code returns nothing.
        Assert.Empty(await b.SearchAsync(ana.User.Code));
    }

    [Fact]
    public async Task ChatWithAFriendAndInALobby()
    {
        var (_, a, ana, _, b, beto) = await HubFixture.FriendsAsync();

        // The body is sent with spaces around it, and the check below expects it trimmed.
        await a.SendAsync(beto.Id, " Hola ");
        await b.RefreshAsync();
        Assert.Equal(1, Find(b, ana.Id)!.Unread);
        var message = Assert.Single(await b.MessagesAsync(ana.Id));
        Assert.Equal(("Hola", ana.Id), (message.Body, message.Sender));
        await b.MarkReadAsync(ana.Id, message.Id);
        await b.RefreshAsync();
        Assert.Equal(0, Find(b, ana.Id)!.Unread);

        await a.CreateLobbyAsync("Noche", "argenverso", [beto.Id]);
        var lobby = a.State.Lobby!;
        // The new lobby's id must pass Text.IsSecret.
        Assert.True(Text.IsSecret(lobby.Id));
        await b.RefreshAsync();
        Assert.Equal(lobby.Id, Assert.Single(b.State.Invites).LobbyId);
        await b.RespondInviteAsync(lobby.Id, accept: true);
        // Accepting the invite puts Beto in the lobby, giving it two members.
        Assert.Equal(2, b.State.Lobby!.Members.Count);

        await b.SendLobbyAsync(lobby.Id, "Vamos");
        Assert.Equal("Vamos", Assert.Single(await a.LobbyMessagesAsync(lobby.Id)).Body);

        await b.LeaveLobbyAsync(lobby.Id);
        Assert.Null(b.State.Lobby);
        await a.RefreshAsync();
        // After Beto leaves and Ana refreshes, her lobby has one member left.
        Assert.Single(a.State.Lobby!.Members);
    }
}
