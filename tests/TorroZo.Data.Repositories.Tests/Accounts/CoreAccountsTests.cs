/*
 * Integration tests for the account repositories. Each test creates entities through a repository,
 * then checks lookups, filtered, sorted and paged searches, counts, deletion scoped to a merchant,
 * lockout after failed logins, token expiry and deactivation of social links. Assertions compare
 * ids and names with what the test itself created.
 */
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Core.Accounts;

namespace TorroZo.Data.Repositories.Tests.Accounts;

public class CoreAccountsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own core and its own
    /// merchant id.
    /// </summary>
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchantId = DbObjectId.NewId();

    [Fact]
    public async Task MerchantSearchFiltersSortsPagesAndCountsTheSameFilters()
    {
        var merchants = new MerchantRepository(_core);
        var created = new List<Merchant>();
        // There are three active merchants and one disabled one. A case-insensitive "ACM" matches
        // the first by name and the third only through its company name.
        foreach (var (name, company, tier, status) in new[]
                 {
                     ("Acme", "Acme Ltd", MerchantTier.Enterprise, EntityStatus.Active), ("acorn", null, MerchantTier.Free, EntityStatus.Active),
                     ("Bolt", "ACME Holdings", MerchantTier.Free, EntityStatus.Active), ("Acme Old", null, MerchantTier.Free, EntityStatus.Disabled)
                 })
            created.Add(await merchants.CreateMerchantAsync(new Merchant
            {
                Name = name, CompanyName = company, Tier = tier, Status = status, CreatedOnUtc = DateTime.UtcNow
            }));

        Assert.Equal("Acme", (await merchants.GetMerchantAccountAsync(created[0].Id)).Name);
        // The disabled merchant is not returned even when it is looked up by its own id.
        Assert.Null(await merchants.GetMerchantAccountAsync(created[3].Id));
        Assert.Equal(3, (await merchants.GetAllActiveMerchantsAsync()).Count);

        // The free-text search ignores case and also looks at the company name.
        var query = new MerchantQuery { Search = "ACM", Status = EntityStatus.Active, Sort = "name desc", PageSize = 1 };
        // Both active matches count, and sorting by name descending puts the third merchant first
        // on the one-item page. The total is 2.
        var page = await merchants.SearchMerchantsAsync(query);
        Assert.Equal("Bolt", Assert.Single(page).Name);
        Assert.Equal(2, page.TotalRecordsCount);

        // Every filter narrows the total as well as the page.
        page = await merchants.SearchMerchantsAsync(new MerchantQuery { Name = "Acme", Tier = MerchantTier.Free });
        // The name filter matches part of a name. With no status given, the disabled fourth
        // merchant is included; the first is dropped by its Enterprise tier.
        Assert.Equal(["Acme Old"], page.Select(m => m.Name));
        Assert.Equal(1, page.TotalRecordsCount);
    }

    [Fact]
    public async Task CustomersAreFoundByEmailWithinTheirMerchantAndSearched()
    {
        var customers = new CustomerRepository(_core);
        // Two customers share a city and two are of the business type. Scoping by merchant is
        // tested by a same-email customer of another merchant.
        foreach (var (name, email, city, type) in new[]
                 {
                     ("Ann", "ann@example.com", "Leeds", CustomerBusinessType.Individual), ("Bob", "bob@example.com", null, CustomerBusinessType.Business),
                     ("Cat", null, "Leeds", CustomerBusinessType.Business)
                 })
            await customers.CreateAsync(new Customer
            {
                OwnerMerchantId = _merchantId, Name = name, PrimaryEmail = email, City = city, BusinessType = type, CreatedOnUtc = DateTime.UtcNow
            });
        await customers.CreateAsync(new Customer { OwnerMerchantId = DbObjectId.NewId(), Name = "Ann", PrimaryEmail = "ann@example.com" });

        // The other merchant's customer has the same email, so a match here shows the lookup is
        // scoped by merchant.
        var ann = await customers.GetByEmailAsync("ann@example.com", _merchantId);
        Assert.Equal(_merchantId, ann!.OwnerMerchantId);

        // The city text matches the first and third customers, in ascending name order.
        Assert.Equal(["Ann", "Cat"], (await customers.SearchAsync(_merchantId, "Leeds", sortBy: "Name", ascending: true)).Select(c => c.Name));
        // Adding the business type leaves only the third customer.
        Assert.Equal(["Cat"], (await customers.SearchAsync(_merchantId, "Leeds", CustomerBusinessType.Business)).Select(c => c.Name));
        // The second and third customers are businesses.
        Assert.Equal(2, await customers.CountAsync(_merchantId, businessType: CustomerBusinessType.Business));

        Assert.True(await customers.DeleteAsync(ann.Id));
        // The other merchant's customer is not counted here.
        Assert.Equal(2, (await customers.GetByMerchantAsync(_merchantId)).Count);
    }

    [Fact]
    public async Task CustomerGroupsBelongToOneMerchant()
    {
        var groups = new CustomerGroupRepository(_core);
        // Tag<CustomerGroupData> is stored by the generic naming rule in tag_customergroupdata.
        var vip = await groups.CreateAsync(new Tag<CustomerGroupData> { OwnerMerchantId = _merchantId, Name = "VIP", Description = "Best buyers" });
        await groups.CreateAsync(new Tag<CustomerGroupData> { OwnerMerchantId = _merchantId, Name = "Trade" });

        Assert.Equal(vip.Id, (await groups.GetByNameAsync("VIP", _merchantId)).Id);
        // With ascending false, the names come in reverse alphabetical order.
        Assert.Equal(["VIP", "Trade"], (await groups.SearchAsync(_merchantId, ascending: false)).Select(g => g.Name));
        // Only one group's description contains "buyers".
        Assert.Equal(1, await groups.CountAsync(_merchantId, "buyers"));
        await groups.CreateAsync(new Tag<CustomerGroupData> { OwnerMerchantId = _merchantId, Name = "Old", Status = ObjectStatus.Inactive });
        // Only the two groups without Inactive status are returned, sorted by name ascending.
        Assert.Equal(["Trade", "VIP"], (await groups.SearchAsync(_merchantId, isActive: true)).Select(g => g.Name));
        Assert.Equal(["Old"], (await groups.SearchAsync(_merchantId, isActive: false)).Select(g => g.Name));
        Assert.Equal(2, await groups.CountAsync(_merchantId, isActive: true));

        // A delete with a different merchant id returns false, and the group survives.
        Assert.False(await groups.DeleteAsync(vip.Id, DbObjectId.NewId()));
        Assert.True(await groups.DeleteAsync(vip.Id, _merchantId));
        // Here the remaining groups come back in creation order, not sorted by name.
        Assert.Equal(["Trade", "Old"], (await groups.GetByMerchantAsync(_merchantId)).Select(g => g.Name));
    }

    [Fact]
    public async Task ContactsAreCreatedAndFoundById()
    {
        var contacts = new ContactRepository(_core);
        // An empty contact is accepted, and its id is assigned on creation.
        var contact = await contacts.CreateContactAsync(new Contact());

        Assert.Equal(contact.Id, (await contacts.GetContactAsync(new ContactQuery { ContactIdQuery = contact.Id })).Id);
        Assert.Null(await contacts.GetContactAsync(new ContactQuery { ContactIdQuery = DbObjectId.NewId() }));
    }

    [Fact]
    public async Task FailedLoginsLockTheAccountUntilASuccessfulLogin()
    {
        var credentials = new AuthCredentialsRepository(_core);
        var contactId = DbObjectId.NewId();
        // Starts with 3 failures, a live reset token and a verification token that expired an hour
        // ago.
        var saved = await credentials.CreateAsync(new AuthCredentials
        {
            ContactId = contactId, AccessFailedCount = 3, PasswordResetToken = "reset-hash", PasswordResetExpiresUtc = DateTime.UtcNow.AddHours(1),
            EmailVerificationToken = "old-hash", EmailVerificationExpiresUtc = DateTime.UtcNow.AddHours(-1)
        });

        // Two failures processed with the same earlier read of 3 both count.
        Assert.True(await credentials.RecordFailedLoginAttemptAsync(saved.Id, 3));
        // Both calls pass the same earlier count of 3, yet the stored count reaches 5. So each
        // call increments the stored value rather than writing 3 + 1.
        Assert.True(await credentials.RecordFailedLoginAttemptAsync(saved.Id, 3));
        var locked = await credentials.GetByContactIdAsync(contactId);
        // Five failures lock the account, with a lockout end in the future.
        Assert.True(locked.LockoutEnabled && locked.AccessFailedCount == 5 && locked.LockoutEndUtc > DateTime.UtcNow);

        Assert.True(await credentials.RecordSuccessfulLoginAsync(saved.Id));
        var unlocked = await credentials.GetByContactIdAsync(contactId);
        // A success clears the lockout and the failure count and raises LoginCount to 1.
        Assert.True(!unlocked.LockoutEnabled && unlocked.AccessFailedCount == 0 && unlocked.LockoutEndUtc == null && unlocked.LoginCount == 1);

        // Expired tokens do not match and are cleared by the cleanup; live ones are kept.
        Assert.Equal(saved.Id, (await credentials.GetByPasswordResetTokenAsync("reset-hash")).Id);
        Assert.Null(await credentials.GetByEmailVerificationTokenAsync("old-hash"));
        // Only the expired verification token counts, so exactly one record is returned.
        Assert.Single(await credentials.GetExpiredTokensAsync());
        await credentials.CleanupExpiredTokensAsync();
        Assert.Empty(await credentials.GetExpiredTokensAsync());

        Assert.True(await credentials.DeleteByContactIdAsync(contactId));
        // After the delete, the contact has no credentials left.
        Assert.False(await credentials.HasCredentialsAsync(contactId));
    }

    [Fact]
    public async Task SocialIdentitiesAreLinkedFoundAndDeactivated()
    {
        var identities = new SocialIdentityRepository(_core);
        var contactId = DbObjectId.NewId();
        var google = await identities.CreateAsync(new SocialIdentity
        {
            ContactId = contactId, Provider = SocialProvider.Google, ProviderUserId = "g-1", Email = "ann@example.com"
        });

        // The identity is found by provider and provider user id.
        Assert.Equal(google.Id, (await identities.GetByProviderUserIdAsync(SocialProvider.Google, "g-1"))!.Id);
        Assert.True(await identities.IsEmailLinkedAsync("ann@example.com"));

        // An access token that expired a minute ago makes this identity show up among the expired
        // tokens.
        await identities.UpdateTokensAsync(google.Id, "access", null, DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal("access", Assert.Single(await identities.GetExpiredTokensAsync()).AccessToken);

        Assert.True(await identities.DeactivateByContactAndProviderAsync(contactId, SocialProvider.Google));
        // A deactivated identity is no longer found by contact and provider.
        Assert.Null(await identities.GetByContactAndProviderAsync(contactId, SocialProvider.Google));

        // A newer link beside the older inactive one is the one deactivated.
        await identities.CreateAsync(new SocialIdentity { ContactId = contactId, Provider = SocialProvider.Google, ProviderUserId = "g-2" });
        Assert.True(await identities.DeactivateByContactAndProviderAsync(contactId, SocialProvider.Google));
        // After the second deactivation, no active Google link remains for the contact.
        Assert.Null(await identities.GetByContactAndProviderAsync(contactId, SocialProvider.Google));
    }
}
