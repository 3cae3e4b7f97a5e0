/*
 * Tests app-client creation and credential checks, including parallel deactivation, both
 * health-check repositories, payment-solution paging, and saving, reading and deleting system
 * settings. Several tests seed collections directly through DbCentre and read them back through
 * the repository under test. Each test gets its own core.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Payments;
using TorroZo.Common.Platform;
using TorroZo.Common.System;
using TorroZo.Data.Repositories.Payments;
using TorroZo.Data.Repositories.Platform;
using TorroZo.Data.Repositories.System;

namespace TorroZo.Data.Repositories.Tests.Platform;

public class PlatformTests
{
    private readonly OeCore _core = TestDatabase.NewCore();

    [Fact]
    public async Task ANewAppClientIsValidatedWithItsSecretOnlyWhileActive()
    {
        var clients = new AppClientRepository(_core);
        var merchantId = DbObjectId.NewId();
        var created = await clients.CreateAppClientAsync(new CreateAppClientRequest
        {
            Name = "Shop app", ClientType = AppClientType.Merchant, OwnerMerchantId = merchantId, Scopes = ["orders"]
        });

        // The Merchant client type gives the "merchant-" ClientId prefix, and only a hash of the
        // secret is stored; the plain secret appears only in the creation result.
        Assert.StartsWith("merchant-", created.AppClient.ClientId);
        Assert.NotEqual(created.ClientSecret, created.AppClient.ClientSecretHash);
        var verified = await clients.VerifyClientCredentialsAsync(created.AppClient.ClientId, created.ClientSecret);
        // A successful check stamps LastUsedOnUtc on the returned client.
        Assert.NotNull(verified!.LastUsedOnUtc);
        Assert.Null(await clients.VerifyClientCredentialsAsync(created.AppClient.ClientId, "wrong secret"));
        Assert.Equal(["orders"], Assert.Single(await clients.GetByOwnerMerchantAsync(merchantId)).Scopes);

        // Once deactivated, the correct secret no longer verifies and the owner lookup no longer
        // lists the client.
        Assert.True(await clients.DeactivateAsync(created.AppClient.Id));
        Assert.Null(await clients.VerifyClientCredentialsAsync(created.AppClient.ClientId, created.ClientSecret));
        Assert.Empty(await clients.GetByOwnerMerchantAsync(merchantId));

        // A deactivation beside credential checks in flight stays in place.
        for (var round = 0; round < 20; round++)
        {
            var client = await clients.CreateAppClientAsync(new CreateAppClientRequest { Name = "Race", ClientType = AppClientType.ThirdParty });
            await Task.WhenAll(clients.VerifyClientCredentialsAsync(client.AppClient.ClientId, client.ClientSecret),
                clients.DeactivateAsync(client.AppClient.Id), clients.VerifyClientCredentialsAsync(client.AppClient.ClientId, client.ClientSecret));
            Assert.False((await clients.GetByIdAsync(client.AppClient.Id))!.IsActive);
        }
    }

    [Fact]
    public async Task HealthChecksCountMerchantsAndReadRecentActiveProducts()
    {
        var db = new DbCentre(_core);
        await db.GetCollection<Merchant>().InsertOneAsync(new Merchant { Name = "Acme" });
        // Only "new" is both Active and recent: "old" is 40 days old and "draft" is not Active.
        await db.GetCollection<Product>().InsertManyAsync(
        [
            new Product { Name = "new", Status = WorkflowStatus.Active, CreatedOnUtc = DateTime.UtcNow },
            new Product { Name = "old", Status = WorkflowStatus.Active, CreatedOnUtc = DateTime.UtcNow.AddDays(-40) },
            new Product { Name = "draft", Status = WorkflowStatus.Draft, CreatedOnUtc = DateTime.UtcNow }
        ]);
        var health = new Repositories.Platform.HealthChecks.HealthCheckRepository(_core);

        Assert.True(await health.SelectQueryCheckAsync());
        // Exactly "new" comes back, so the query filters by Active status and by a creation-date
        // cutoff less than 40 days back.
        Assert.Equal("new", Assert.Single(await health.ComplexQueryCheckAsync()).Name);

        // The older health check runs the same queries through dictionaries and a sort string.
        var older = new Repositories.Platform.HealthCheckRepository(_core);
        Assert.True(await older.SelectQueryCheckAsync());
        Assert.Equal("new", Assert.Single(await older.ComplexQueryCheckAsync()).Name);
    }

    [Fact]
    public async Task PaymentSolutionsArePagedInIdOrderForTheirOwner()
    {
        var collection = new DbCentre(_core).GetCollection<PaymentSolution>();
        // The paging assertions rely on these ids sorting in the order they were generated. The
        // first four belong to m1 and the last to m2.
        var ids = Enumerable.Range(0, 5).Select(_ => DbObjectId.NewId()).ToList();
        await collection.InsertManyAsync(ids.Select((id, i) => new PaymentSolution { Id = id, OwnerMerchantId = i < 4 ? "m1" : "m2" }));
        var solutions = new PaymentSolutionRepository(_core);

        // m1 owns ids[0] to ids[3]. With pages of 3 counted from 0, page 1 holds only ids[3].
        var page = await solutions.GetPaymentSolutionsAsync(new PaymentSolutionQuery { OwnerMerchantId = "m1", PageIndex = 1, PageSize = 3 });
        Assert.Equal([ids[3]], page.Select(p => p.Id));
        // No owner filter is given, so all five are sorted descending by id and the first page of
        // 2 is ids[4], ids[3].
        page = await solutions.GetPaymentSolutionsAsync(new PaymentSolutionQuery { Sort = "id desc", PageSize = 2 });
        Assert.Equal([ids[4], ids[3]], page.Select(p => p.Id));
    }

    [Fact]
    public async Task SettingsAreSavedAndReadBackByKey()
    {
        var settings = new SystemSettingRepository(new DbCentre(_core));
        // SaveAsync returns the saved setting, which is changed and saved again below.
        var smtp = await settings.SaveAsync(new SystemSetting { Id = DbObjectId.NewId(), Key = "mail.smtp", Category = "mail" });
        await settings.SaveAsync(new SystemSetting { Id = DbObjectId.NewId(), Key = "mail.from", Category = "mail" });
        await settings.SaveAsync(new SystemSetting { Id = DbObjectId.NewId(), Key = "site.name", Category = "site" });

        Assert.Equal("mail", (await settings.GetSettingByKeyAsync("mail.smtp")).Category);
        // Settings come back sorted by key, so "mail.from" comes before "mail.smtp".
        Assert.Equal(["mail.from", "mail.smtp"], (await settings.GetSettingsByCategoryAsync("mail")).Select(s => s.Key));
        Assert.Equal(["mail.from", "mail.smtp", "site.name"], (await settings.GetAllSettingsAsync()).Select(s => s.Key));

        smtp.Category = "smtp";
        // Saving with an existing Id updates that record instead of adding one.
        await settings.SaveAsync(smtp);
        Assert.Equal("smtp", (await settings.GetSettingByKeyAsync("mail.smtp")).Category);
        Assert.True(await settings.DeleteAsync(smtp.Id));
        // A second delete of the same id finds nothing and returns false.
        Assert.False(await settings.DeleteAsync(smtp.Id));
        Assert.Null(await settings.GetSettingByKeyAsync("mail.smtp"));
    }
}
