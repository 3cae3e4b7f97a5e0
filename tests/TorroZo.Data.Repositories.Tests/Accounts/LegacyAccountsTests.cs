/*
 * Seeds the legacy account, token and merchant collections, then checks how each legacy repository
 * filters, orders and purges what it reads back. Users, merchants and legacy users are inserted
 * straight through DbCentre collections. App tokens go through the repository's own create call.
 * Each test then asserts only on what the repository under test returns or leaves in the store.
 */
using TorroZo.Common.Accounts;
using TorroZo.Common.Old.Accounts;
using TorroZo.Data.Repositories.Accounts;
using TorroZo.Data.Repositories.Old.Accounts;

namespace TorroZo.Data.Repositories.Tests.Accounts;

/// <summary>The older account model: long ids, dictionary filters, tokens written in transactions.</summary>
public class LegacyAccountsTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own NewCore call.
    /// </summary>
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task UsersAreFoundByEveryGivenFilterTogether()
    {
        await new DbCentre(_core).GetCollection<User>().InsertManyAsync(
        [
            new User { Id = 1, Email = "ann@example.com", OwnerAccountId = 7, AssociatedSalesChannelId = 70 },
            new User { Id = 2, Email = "ann@example.com", OwnerAccountId = 8 }
        ]);
        var users = new UserRepository(_core);

        // Both seeded users share the email, so owner id 8 is what picks user 2; the zero id and
        // zero channel leave those filters off.
        Assert.Equal(2, (await users.GetUserAsync(0, "ann@example.com", 8, 0)).Id);
        Assert.Equal(1, (await users.GetUserAsync(1, null, 0, 0)).Id);
        // Email and owner 7 match user 1, but its channel is 70, not 71, so nothing comes back:
        // every non-zero filter must hold at once.
        Assert.Null(await users.GetUserAsync(0, "ann@example.com", 7, 71));
    }

    [Fact]
    public async Task TokensOfAClientAreListedNewestFirstAfterExpiredOnesArePurged()
    {
        var tokens = new AppTokenRepository(_core);
        var now = DateTime.UtcNow;
        // Each tuple is client, creation offset and expiry offset in hours from now; the third
        // token of client 5 expired an hour ago.
        foreach (var (client, created, expires) in new[] { (5L, -3, 1), (5L, -1, 1), (5L, -2, -1), (6L, 0, 1) })
            await tokens.CreateAppTokenAsync(new AppToken
            {
                AppClientId = client, CreatedOnUtc = now.AddHours(created), ExpiresOnUtc = now.AddHours(expires)
            });

        var listed = await tokens.GetAppTokensByClientAsync(5);

        // Only the two live tokens of client 5 remain, created 1 and 3 hours ago, listed newest
        // first; rounding to whole hours turns each timestamp back into its offset.
        Assert.Equal([-1, -3], listed.Select(t => (int)Math.Round((t.CreatedOnUtc - now).TotalHours)));
        // Four tokens were written and three are left, so the listing call removed the expired
        // token from the store, not just from its result.
        Assert.Equal(3, await new DbCentre(_core).AppTokens.CountAsync());
        // A token with no fields set is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tokens.CreateAppTokenAsync(new AppToken()));
    }

    [Fact]
    public async Task OnlyActiveMerchantAccountsAreReturned()
    {
        await new DbCentre(_core).GetCollection<MerchantAccount>().InsertManyAsync(
            [new MerchantAccount { Id = 3, Status = 10 }, new MerchantAccount { Id = 4, Status = 20 }]);
        var merchants = new MerchantRepository(_core);

        Assert.Equal(3, (await merchants.GetMerchantAccountAsync(3)).Id);
        // Only the status 10 account is returned; the one with status 20 reads as null.
        Assert.Null(await merchants.GetMerchantAccountAsync(4));
    }

    [Fact]
    public async Task LegacyUsersAreFoundByEmailOrUsername()
    {
        await new DbCentre(_core).GetCollection<LegacyUser>().InsertManyAsync(
            [new LegacyUser { Email = "bob@example.com", Username = "bob" }, new LegacyUser { Email = "eve@example.com", Username = "eve" }]);
        var users = new LegacyUserRepository(_core);

        Assert.Equal("bob", (await users.GetLegacyUserByEmailAsync("bob@example.com")).Username);
        // The email lookup is case-sensitive: a change of case finds nothing.
        Assert.Null(await users.GetLegacyUserByEmailAsync("BOB@example.com"));
        Assert.Equal("eve@example.com", (await users.GetLegacyUserByUsernameAsync("eve")).Email);
        // The combined lookup takes either form, an email here and a username on the next line.
        Assert.Equal("eve", (await users.GetLegacyUserByEmailOrUsernameAsync("eve@example.com")).Username);
        Assert.Equal("bob", (await users.GetLegacyUserByEmailOrUsernameAsync("bob")).Username);
    }
}
