/*
 * Signs in as Ana through the test hub and checks that a fresh Account on a new HubClient restores
 * the same user. It then signs out from that copy and expects the first client's next request to
 * fail with 401, which leaves it signed out too.
 */
using Dordetix.Api;
using Xunit;

namespace Dordetix.Tests;

[Collection("hub")]
public sealed class AccountTests
{
    [Fact]
    public async Task SignInRestoreAndSignOut()
    {
        var (hub, account) = await HubFixture.SignInAsync("Ana");
        Assert.True(account.SignedIn);
        Assert.Equal("Ana", account.User!.Name);
        Assert.Matches("^CG-[0-9]{6}$", account.User.Code);

        var restored = new Account(new HubClient());
        await restored.RestoreAsync();
        Assert.Equal(account.User.Id, restored.User?.Id);

        await restored.LogoutAsync();
        Assert.False(restored.SignedIn);
        var again = new Account(new HubClient());
        await again.RestoreAsync();
        Assert.Null(again.User);

        // La sesión terminó también para la primera copia: el 401 la cierra.
        var error = await Assert.ThrowsAsync<HubException>(() => hub.GetAsync("me"));
        Assert.Equal(401, error.Status);
        Assert.False(account.SignedIn);
    }
}
